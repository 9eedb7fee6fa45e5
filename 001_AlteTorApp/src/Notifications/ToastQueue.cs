namespace AlteTor.App.Notifications;

/// <summary>
/// What a toast is posted with: its level and how much text it has to read.
/// </summary>
public sealed record ToastSpec(NoticeLevel Level, int Characters)
{
    /// <summary>
    /// How long it stays, counted down while nobody is over it (see
    /// <see cref="ToastQueue{T}.Tick"/>). Null derives it - longer when there is
    /// more to read, and never on errors, which are the ones that ask for an
    /// answer.
    /// </summary>
    public double? Seconds { get; init; }

    /// <summary>
    /// Same value again becomes one toast, bumped rather than repeated: the same
    /// as the Notices feed (RepeatKey).
    /// </summary>
    public string? RepeatKey { get; init; }
}

/// <summary>
/// One toast: what was posted, with a count the same way the Notices feed groups
/// repeats. Its remaining time is plain data, so the count-down can be tested
/// with synthetic frame times.
/// </summary>
public sealed class Toast<T>
{
    internal Toast(T content, ToastSpec spec)
    {
        Content = content;
        Spec = spec;
        Left = ToastQueue<T>.SecondsFor(spec);
    }

    public T Content { get; internal set; }
    public ToastSpec Spec { get; internal set; }
    public int Count { get; internal set; } = 1;

    /// <summary>Seconds left; null when it does not fade.</summary>
    public double? Left { get; internal set; }

    public bool Hovered { get; internal set; }
}

/// <summary>
/// What is on screen among the shell's toasts - kept apart from the view on
/// purpose, so it can be tested without one.
/// </summary>
public sealed class ToastQueue<T>
{
    public const int MaxShown = 3;

    private readonly List<Toast<T>> _shown = [];
    private readonly List<Toast<T>> _waiting = [];

    public event Action? Changed;

    public IReadOnlyList<Toast<T>> Shown => _shown;
    public int Waiting => _waiting.Count;

    /// <summary>How long a toast with this content stays; null never fades.</summary>
    public static double? SecondsFor(ToastSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (spec.Level == NoticeLevel.Error) return null;
        // Errors return null even when Seconds is set. An explicit Seconds skips the clamp.
        // Derived example: 60 chars gives 5, 90 gives 6, 150 gives 8, 200 gives 8 (clamped from
        // 10), 0 gives 5 (clamped from 3).
        return spec.Seconds
            ?? Math.Clamp(5 + Math.Ceiling((spec.Characters - 60) / 30d), 5, 8);
    }

    public Toast<T> Push(T content, ToastSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var repeat = spec.RepeatKey;
        // Shown toasts are searched before waiting ones. A bumped waiting toast keeps its place in
        // line.
        if (repeat is not null && Find(repeat) is { } existing)
        {
            existing.Content = content;
            existing.Spec = spec;
            existing.Count++;
            // Said again is still attention now - countdown restarts, the same
            // as a bumped row in the feed is marked unread again.
            existing.Left = SecondsFor(spec);
            // A waiting toast is not on screen, so bumping it raises nothing.
            if (_shown.Contains(existing)) Changed?.Invoke();
            return existing;
        }

        var toast = new Toast<T>(content, spec);
        // Beyond MaxShown, toasts wait in arrival order.
        if (_shown.Count < MaxShown)
        {
            _shown.Add(toast);
            Changed?.Invoke();
        }
        else _waiting.Add(toast);
        return toast;
    }

    public void Dismiss(Toast<T> toast)
    {
        // Removing a waiting toast raises no Changed. A toast in neither list is ignored.
        if (!_waiting.Remove(toast) && _shown.Remove(toast))
        {
            Fill();
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        if (_shown.Count == 0 && _waiting.Count == 0) return;
        _shown.Clear();
        _waiting.Clear();
        Changed?.Invoke();
    }

    public void Hover(Toast<T> toast, bool over)
    {
        ArgumentNullException.ThrowIfNull(toast);
        toast.Hovered = over;
    }

    /// <summary>
    /// Counts shown toasts down; returns true when something finished, so the
    /// caller knows a redraw is due.
    /// </summary>
    public bool Tick(double seconds)
    {
        var finished = false;
        // Walks backwards so RemoveAt does not skip the next toast.
        for (var i = _shown.Count - 1; i >= 0; i--)
        {
            var toast = _shown[i];
            // Hovered and non-fading toasts keep their time. A waiting toast's full time starts
            // only once it is shown.
            if (toast.Left is not { } left || toast.Hovered) continue;

            toast.Left = left - seconds;
            if (toast.Left <= 0)
            {
                _shown.RemoveAt(i);
                finished = true;
            }
        }

        if (finished)
        {
            // Fill runs before Changed so listeners see the promoted toasts.
            Fill();
            Changed?.Invoke();
        }
        return finished;
    }

    private Toast<T>? Find(string key) =>
        _shown.Find(toast => toast.Spec.RepeatKey == key)
        ?? _waiting.Find(toast => toast.Spec.RepeatKey == key);

    private void Fill()
    {
        while (_shown.Count < MaxShown && _waiting.Count > 0)
        {
            _shown.Add(_waiting[0]);
            _waiting.RemoveAt(0);
        }
    }
}
