namespace JalteTia.Assistant.GallebexCode;

/// <summary>Where the Gallebex Code setup flow stopped — decides which confirmation comes next.</summary>
public enum SetupStage
{
    /// <summary>Not yet checked.</summary>
    Checking,

    /// <summary>The Gallebex CLI is missing.</summary>
    NotInstalled,

    /// <summary>Downloading and installing.</summary>
    Installing,

    /// <summary>The binary exists but its signature is not the publisher's.</summary>
    Untrusted,

    /// <summary>Installed but not signed in to the personal account.</summary>
    NotLoggedIn,

    /// <summary>Running the interactive login.</summary>
    LoggingIn,

    /// <summary>The account still has no active connection — the corporate distributor turns it
    /// into the time-limited premium connection on demand.</summary>
    NotConnected,

    /// <summary>Asking the corporate distributor for the premium connection.</summary>
    Connecting,

    /// <summary>Signed in with an active connection.</summary>
    Ready,

    /// <summary>A step ended with an error.</summary>
    Failed,

    /// <summary>Nothing checked yet (before the first refresh).</summary>
    Idle,

    /// <summary>The installer ended with an error.</summary>
    InstallFailed,

    /// <summary>The account reached its usage limit.</summary>
    LimitReached,

    /// <summary>Ready, but a check reported a warning.</summary>
    ReadyWithWarnings,

    /// <summary>The account signed out.</summary>
    SignedOut,

    /// <summary>Signing in.</summary>
    SigningIn
}
