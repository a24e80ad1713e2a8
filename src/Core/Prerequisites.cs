using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace DorlaVel.Core;

/// <summary>What <see cref="Prerequisites.Check"/> found: the Microsoft Visual C++ runtime, the installer
/// bundled with the game and Windows' media components.</summary>
public sealed class PrereqStatus
{
    public VcState Vc { get; init; }
    public bool VcOk => Vc == VcState.Ok;
    public Version Required { get; init; } = Prerequisites.RequiredVc;
    /// <summary>The runtime version Windows records, null when none.</summary>
    public Version? Registry { get; init; }
    /// <summary>"x64" or "arm64".</summary>
    public string Arch { get; init; } = "x64";
    public bool Arm64 => Arch == "arm64";
    public bool InstallerPresent { get; init; }
    /// <summary>The bundled installer is at least the required version.</summary>
    public bool InstallerUsable { get; init; }
    public long InstallerBytes { get; init; }
    /// <summary>The runtime's DLLs are on disk at the required version or newer.</summary>
    public bool DllFilesOk { get; init; }
    /// <summary>Windows' media components are there (N and KN editions lack them).</summary>
    public bool MediaFeaturePack { get; init; }

    /// <summary>The telemetry tag of what is missing, e.g. <c>vc_x64_missing</c>; empty when nothing is.</summary>
    public string MissingTag => VcOk ? "" : $"vc_{Arch}_{Vc.ToString().ToLowerInvariant()}";

    public string Describe() =>
        $"vc {Vc} ({Arch}), registry {Prerequisites.Short(Registry)}, required {Prerequisites.Short(Required)}, "
        + $"dll files {(DllFilesOk ? "ok" : "missing or old")}, installer {(InstallerPresent ? InstallerBytes + " bytes" : "missing")}"
        + $"{(InstallerPresent && !InstallerUsable ? " (too old)" : "")}, media {(MediaFeaturePack ? "ok" : "missing")}";
}

/// <summary>How starting the bundled installer went, and its exit code when it ran.</summary>
public readonly record struct VcInstallResult(InstallLaunch Launch, int ExitCode);

/// <summary>
/// The Microsoft Visual C++ runtime the game needs: the check before a launch and after a failed start,
/// the bundled official installer, and the rules that turn exit codes into what the player is told.
/// </summary>
public static class Prerequisites
{
    public static readonly Version RequiredVc = new(14, 40, 33810, 0);

    // Exit codes of the installer (Windows Installer and its bootstrapper).
    private const int Success = 0, Cancelled = 1223, UserExit = 1602, AlreadyRunning = 1618,
        NewerInstalled = 1638, RebootInitiated = 1641, RebootRequired = 3010;

    private static readonly string[] VcDlls = { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };

    /// <summary>The loader could not bring the game up: a DLL not found, a bad image, a missing entry point.</summary>
    private static readonly HashSet<uint> LoaderFailures = new()
        { 0xC0000135, 0xC000007B, 0xC0000139, 0xC0000138, 0xC0000142, 0xC06D007E, 0xC06D007F };
    /// <summary>A file could not be read or mapped as it is on disk.</summary>
    private static readonly HashSet<uint> DamagedImage = new() { 0xC0000006, 0xC000012F, 0xC0000221, 0xC0000020 };
    /// <summary>A run shorter than this that ends with any non-zero code points at the runtime: an access
    /// violation (an older msvcp140 beside a newer vcruntime), the runtime's fail-fast, abort() and the like.</summary>
    private static readonly TimeSpan QuickExit = TimeSpan.FromSeconds(30);

    /// <summary>Looks at the runtime and the bundled installer. Windows only: it reads the registry.</summary>
    public static PrereqStatus Check(string gameExeDir)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("the runtime check reads the Windows registry");
        string arch = Arch;
        var registry = RegistryVersion(arch);
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var dlls = VcDlls.Select(d => Path.Combine(system, d)).ToList();
        var dllVersion = dlls.All(File.Exists) ? FileVersion(dlls[0]) : null;
        bool filesOk = dllVersion is not null && dllVersion >= RequiredVc;
        bool loads = filesOk && dlls.All(CanLoad);
        var have = registry ?? dllVersion;
        var installer = FindInstaller(gameExeDir, arch);
        return new PrereqStatus
        {
            Vc = have is null ? VcState.Missing
                : have < RequiredVc ? VcState.Outdated
                : loads ? VcState.Ok : VcState.Broken,
            Registry = registry,
            Arch = arch,
            InstallerPresent = installer is not null,
            InstallerUsable = installer is not null && RecentEnough(installer),
            InstallerBytes = installer is null ? 0 : new FileInfo(installer).Length,
            DllFilesOk = filesOk,
            MediaFeaturePack = File.Exists(Path.Combine(system, "mfplat.dll")),
        };
    }

    /// <summary>Runs the bundled installer (install or repair) behind one UAC prompt and waits for it. An
    /// installer that is not signed by Microsoft, or older than required, is never started.</summary>
    public static VcInstallResult InstallVcRedist(string dir, bool repair)
    {
        if (!OperatingSystem.IsWindows()) return new(InstallLaunch.StartFailed, 0);
        var installer = FindInstaller(dir, Arch);
        if (installer is null) return new(InstallLaunch.NoInstaller, 0);
        if (!SignedByMicrosoft(installer)) return new(InstallLaunch.BadSignature, 0);
        if (!RecentEnough(installer)) return new(InstallLaunch.InstallerTooOld, 0);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(installer, (repair ? "/repair" : "/install") + " /passive /norestart")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null) return new(InstallLaunch.StartFailed, 0);
            process.WaitForExit();
            return new(InstallLaunch.Ran, process.ExitCode);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == Cancelled)
        {
            return new(InstallLaunch.UacDenied, Cancelled);
        }
        catch (Exception ex)
        {
            Log.Write("vc_redist start: " + ex.GetType().Name + ": " + ex.Message);
            return new(InstallLaunch.StartFailed, 0);
        }
    }

    /// <summary>Whether an exit code claims success, so the system must be checked again to believe it.</summary>
    public static bool NeedsRecheck(int exitCode) => exitCode is Success or NewerInstalled;

    /// <summary>What one installer run comes to.</summary>
    public static InstallStep Decide(InstallLaunch launch, int exitCode, bool verified, bool repair) => launch switch
    {
        InstallLaunch.Ran => exitCode switch
        {
            RebootRequired or RebootInitiated => InstallStep.Reboot,
            AlreadyRunning => InstallStep.Busy,
            UserExit or Cancelled => InstallStep.Cancelled,
            _ when NeedsRecheck(exitCode) => verified ? InstallStep.Done : repair ? InstallStep.Failed : InstallStep.OfferRepair,
            _ => InstallStep.Failed,
        },
        InstallLaunch.NoInstaller => InstallStep.NoInstaller,
        InstallLaunch.InstallerTooOld => InstallStep.InstallerTooOld,
        InstallLaunch.BadSignature => InstallStep.BadSignature,
        InstallLaunch.UacDenied => InstallStep.UacDenied,
        _ => InstallStep.Failed,
    };

    /// <summary>The telemetry result of one run, e.g. <c>install_done</c> or <c>repair_failed</c>.</summary>
    public static string ResultTag(InstallStep step, bool repair) =>
        (repair ? "repair_" : "install_") + step.ToString().ToLowerInvariant();

    /// <summary>An exit code as people look it up: NTSTATUS and HRESULT values in hex, the rest in decimal.</summary>
    public static string CodeText(int code) =>
        code < 0 ? "0x" + unchecked((uint)code).ToString("X8", CultureInfo.InvariantCulture) : code.ToString(CultureInfo.InvariantCulture);

    /// <summary>A version as the texts show it: three parts, or a dash when there is none.</summary>
    public static string Short(Version? version) =>
        version is null ? "—" : version.Build >= 0 ? version.ToString(3) : version.ToString();

    /// <summary>Why the game ended, from its exit code and how long it ran.</summary>
    public static GameExitKind ClassifyGameExit(int exitCode, TimeSpan ran)
    {
        uint code = unchecked((uint)exitCode);
        if (LoaderFailures.Contains(code)) return GameExitKind.DllLoad;
        if (DamagedImage.Contains(code)) return GameExitKind.DamagedFiles;
        if (ran < QuickExit && code != 0) return GameExitKind.Prerequisite;
        return GameExitKind.None;
    }

    /// <summary>The runtime's architecture on this PC: "x64" or "arm64".</summary>
    private static string Arch => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>The bundled installer is at least the required version.</summary>
    private static bool RecentEnough(string installer) => FileVersion(installer) is { } v && v >= RequiredVc;

    /// <summary>The official installer bundled with the game: beside its executable, or where Unreal
    /// Engine packages put it.</summary>
    private static string? FindInstaller(string dir, string arch)
    {
        var name = $"vc_redist.{arch}.exe";
        return new[] { Path.Combine(dir, name), Path.Combine(dir, "Engine", "Extras", "Redist", "en-us", name) }
            .FirstOrDefault(File.Exists);
    }

    private static Version? FileVersion(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        return info.FileMajorPart == 0 && info.FileMinorPart == 0 ? null
            : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    [SupportedOSPlatform("windows")]
    private static Version? RegistryVersion(string arch)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey($@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\{arch}");
        if (key?.GetValue("Installed") is not int installed || installed != 1) return null;
        int Part(string name) => key.GetValue(name) is int v ? v : 0;
        return new Version(Part("Major"), Part("Minor"), Part("Bld"), Part("Rbld"));
    }

    private static bool CanLoad(string path)
    {
        if (!NativeLibrary.TryLoad(path, out var handle)) return false;
        NativeLibrary.Free(handle);
        return true;
    }

    // ---- Authenticode: the installer must carry a valid signature, and Microsoft's.

    [SupportedOSPlatform("windows")]
    private static bool SignedByMicrosoft(string path)
    {
        if (VerifyTrust(path) != 0) return false;
        try
        {
            // The only API that reads the signer of a signed file; loading certificates is not what it is used for here.
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            return signer.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            Log.Write("vc_redist signer: " + ex.GetType().Name);
            return false;
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>0 when the file's signature is valid and chains to a trusted root.</summary>
    private static int VerifyTrust(string path)
    {
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var filePtr = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,    // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                FileInfo = filePtr,
            };
            return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }
}
