using AlteTor.App.Entry;

namespace AlteTor.App.Admin;

/// <summary>What a desk remembers of the admin's typing while the workspace stays open.</summary>
/// <param name="User">The account last named in a filter.</param>
public sealed record AdminInput(Guid? User)
{
    /// <summary>Nothing remembered.</summary>
    public static AdminInput None { get; } = new((Guid?)null);
}

/// <summary>Opening and closing the admin workspace as the account and the entry flow change.</summary>
public sealed partial class AdminMode
{
    /// <summary>What the desks remembered last; emptied when the workspace closes.</summary>
    public AdminInput RememberedInput { get; private set; } = AdminInput.None;

    /// <summary>Keeps what a desk was given, so the next filter need not name it again.</summary>
    public void RememberInput(AdminInput input) =>
        RememberedInput = input ?? throw new ArgumentNullException(nameof(input));

    /// <summary>
    /// The workspace opens once a role holds and the entry flow has reached the signed-in page. A
    /// sign-in that proved the second factor in this run opens it at once; a restored session opens
    /// it locked, so entering takes a step-up code through <see cref="UnlockAsync"/>. Losing the role
    /// closes it and clears every desk.
    /// </summary>
    private void Follow()
    {
        bool open = Role.Value.HasValue && _options.Entry.Screen.Value == EntryScreen.SignedIn;
        if (open == _isOpen)
        {
            return;
        }

        _isOpen = open;
        _stepUpAt = null;
        LockedInUse = false;
        RememberedInput = AdminInput.None;
        _lastInput = _options.Time.GetTimestamp();
        SetLocked(open && !_options.Entry.TwoFactorProved);
        _open.Value = open;
        if (!open)
        {
            Cleared?.Invoke();
        }
    }
}
