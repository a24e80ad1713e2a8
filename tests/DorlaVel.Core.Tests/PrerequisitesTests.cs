/*
 * Pins down the pure decision helpers in Prerequisites and PcInfo: how a game exit code and its
 * run time are classified, which installer result leads to which next step, how codes and versions
 * are printed, and how video memory maps to a tier. Each test feeds fixed inputs and compares them
 * against the expected enum, string or number. A change to any of those tables therefore shows up
 * here first.
 */
namespace DorlaVel.Core.Tests;

public class PrerequisitesTests
{
    /// <summary>
    /// Run time matters as well as the code: 1 after 3 s is Prerequisite and a crash code after
    /// 7200 s is None, yet 0xC0000006 after 3600 s is still DamagedFiles.
    /// </summary>
    [Theory]
    [InlineData(0, 3, GameExitKind.None)]                            // closed right away, but cleanly
    [InlineData(unchecked((int)0xC0000135), 1, GameExitKind.DllLoad)] // DLL not found
    [InlineData(unchecked((int)0xC0000006), 3600, GameExitKind.DamagedFiles)]
    [InlineData(1, 3, GameExitKind.Prerequisite)]                    // any failure right after start
    [InlineData(unchecked((int)0xC0000005), 7200, GameExitKind.None)]  // a crash after a long session
    public void GameExitsAreClassified(int code, int seconds, GameExitKind kind) =>
        Assert.Equal(kind, Prerequisites.ClassifyGameExit(code, TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void InstallerOutcomesFollowTheirExitCodes()
    {
        // Only the success codes are worth checking the system again for.
        Assert.True(Prerequisites.NeedsRecheck(0));
        // 3010 maps to Reboot below, but it does not lead to a recheck.
        Assert.False(Prerequisites.NeedsRecheck(3010));

        // Local helper for the common case where the installer ran; verified and repair default to
        // false.
        InstallStep Ran(int code, bool verified = false, bool repair = false) =>
            Prerequisites.Decide(InstallLaunch.Ran, code, verified, repair);
        Assert.Equal(InstallStep.Reboot, Ran(3010));
        Assert.Equal(InstallStep.Busy, Ran(1618));
        Assert.Equal(InstallStep.Cancelled, Ran(1602));
        Assert.Equal(InstallStep.Done, Ran(0, verified: true));
        // A clean exit that could not be verified offers a repair the first time and fails when it
        // was already a repair.
        Assert.Equal(InstallStep.OfferRepair, Ran(0));
        Assert.Equal(InstallStep.Failed, Ran(0, repair: true));
        // A failing exit code gives Failed even when the check afterwards passes.
        Assert.Equal(InstallStep.Failed, Ran(1603, verified: true));

        // Any launch outcome other than Ran decides the step regardless of the code and flags
        // passed with it; StartFailed becomes Failed.
        Assert.Equal(InstallStep.UacDenied, Prerequisites.Decide(InstallLaunch.UacDenied, 1223, false, false));
        Assert.Equal(InstallStep.BadSignature, Prerequisites.Decide(InstallLaunch.BadSignature, 0, true, false));
        Assert.Equal(InstallStep.InstallerTooOld, Prerequisites.Decide(InstallLaunch.InstallerTooOld, 0, true, false));
        Assert.Equal(InstallStep.NoInstaller, Prerequisites.Decide(InstallLaunch.NoInstaller, 0, true, true));
        Assert.Equal(InstallStep.Failed, Prerequisites.Decide(InstallLaunch.StartFailed, 0, true, false));
        Assert.Equal("repair_offerrepair", Prerequisites.ResultTag(InstallStep.OfferRepair, true));
    }

    [Fact]
    public void ExitCodesAreWrittenAsPeopleLookThemUp()
    {
        // The negative value prints as uppercase hex and 1603 as decimal, matching how each kind
        // of code is usually written.
        Assert.Equal("0xC0000135", Prerequisites.CodeText(unchecked((int)0xC0000135)));
        Assert.Equal("1603", Prerequisites.CodeText(1603));
        // Short keeps the first three version fields and prints a dash for null.
        Assert.Equal("14.40.33810", Prerequisites.Short(new Version(14, 40, 33810, 0)));
        Assert.Equal("—", Prerequisites.Short(null));
    }

    /// <summary>
    /// VramBytes is built from megabytes with &lt;&lt; 20: 0 MB gives no tier, 4096 MB gives -1,
    /// and 6000 MB already counts as tier 0.
    /// </summary>
    [Theory]
    [InlineData(0, null)]
    [InlineData(4096, -1)]
    [InlineData(6000, 0)]    // a 6 GB card that reports a little less
    [InlineData(8192, 1)]
    [InlineData(10240, 2)]
    [InlineData(12288, 3)]
    public void TheTierFollowsTheVideoMemoryRow(long vramMb, int? tier) =>
        Assert.Equal(tier, new PcInfo { VramBytes = vramMb << 20 }.Tier());
}
