/*
 * Enumerates the states of the launcher and game update flow.
 */
namespace DorlaVel.Core;

public enum UpdateState
{
    Starting, CheckingLauncher, LauncherUpdateAvailable, UpdatingLauncher,
    CheckingGame, NotInstalled, UpdateAvailable, Patching, Ready, Failed,
}
