namespace AlteTor.App.Admin;

/// <summary>Where a release has got to; drives issuing/cancelling/resuming the enforcement action.</summary>
public enum ReleasePhase
{
    /// <summary>Being assembled; nothing distributed yet.</summary>
    Pending,

    /// <summary>Live and being enforced.</summary>
    Enforced,

    /// <summary>Cancelled before it finished enforcing.</summary>
    Cancelled,
}
