using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using GameLauncherCore;

namespace DorlaVel.Core;

/// <summary>
/// Update flow stages: launcher self-update first, then the game files.
/// </summary>
public enum UpdateState
{
    Starting, CheckingLauncher, LauncherUpdateAvailable, UpdatingLauncher,
    CheckingGame, NotInstalled, UpdateAvailable, Patching, Ready, Failed,
}
