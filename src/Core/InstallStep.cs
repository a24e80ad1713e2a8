/*
 * Defines the result codes for an install attempt and for launching its installer.
 */
namespace DorlaVel.Core;

public enum InstallStep { Done, Reboot, OfferRepair, UacDenied, Busy, Cancelled, Failed,
    NoInstaller, InstallerTooOld, BadSignature }

public enum InstallLaunch { Ran, NoInstaller, InstallerTooOld, BadSignature, UacDenied, StartFailed }
