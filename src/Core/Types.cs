namespace DorlaVel.Core;

/// <summary>Outcome of one game session.</summary>
public enum GameExitKind
{
    /// <summary>
    /// Default when the session ended without a recognised failure.
    /// </summary>
    None,
    Prerequisite,
    DllLoad,
    DamagedFiles,
}

public enum VcState { Ok, Missing, Outdated, Broken }
