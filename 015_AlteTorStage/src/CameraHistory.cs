namespace AlteTor.Stage;

/// <summary>
/// Views the camera has come from and gone to, walked like the browser's own back and forward.
/// </summary>
/// <remarks>
/// <para>
/// A view is recorded on arrival; backing up returns the last one recorded and keeps where the
/// camera was standing ahead for coming forward. Recording a new view drops everything ahead.
/// </para>
/// <para>
/// The list behind is kept short (<see cref="Capacity"/>), dropping the oldest views first.
/// Recording a view equal to the one already recorded keeps the one already there.
/// </para>
/// </remarks>
public sealed class CameraHistory<T>
{
    /// <summary>How many views are kept behind the current one.</summary>
    public const int Capacity = 20;

    private readonly IEqualityComparer<T> _comparer;
    private readonly LinkedList<T> _back = new();
    private readonly Stack<T> _forward = new();

    /// <summary>A history using the given comparer, or the type's own, to spot a repeated view.</summary>
    public CameraHistory(IEqualityComparer<T>? comparer = null) => _comparer = comparer ?? EqualityComparer<T>.Default;

    /// <summary>Whether there is anywhere to back up to.</summary>
    public bool CanGoBack => _back.Count > 0;

    /// <summary>Whether there is anywhere ahead to come forward to.</summary>
    public bool CanGoForward => _forward.Count > 0;

    /// <summary>
    /// Records the view the camera has arrived at, dropping anything ahead: a journey not taken is
    /// no longer forward once the camera has gone somewhere else.
    /// </summary>
    public void Record(T view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Forward is cleared even when the view repeats the last one recorded and nothing is
        // added.
        _forward.Clear();
        LinkedListNode<T>? last = _back.Last;
        // Only the newest entry is compared, so an equal view further back is recorded again.
        if (last is null || !_comparer.Equals(last.Value, view))
        {
            PushBack(view);
        }
    }

    /// <summary>
    /// Backs up to the most recent view other than where the camera is standing, skipping the last
    /// recorded view when it is the current one, and keeps the current view for coming forward.
    /// </summary>
    public bool TryBack(T current, out T view)
    {
        ArgumentNullException.ThrowIfNull(current);
        // When the newest entry is where the camera stands, it is popped along with the one before
        // it. For example, back [A, B] with current B returns A and leaves back empty. With back
        // [B] and current B, the call returns false and nothing changes.
        int anchors = _back.Last is { } last && _comparer.Equals(last.Value, current) ? 1 : 0;
        view = default!;
        if (_back.Count <= anchors)
        {
            return false;
        }

        for (int i = 0; i <= anchors; i++)
        {
            view = _back.Last!.Value;
            _back.RemoveLast();
        }

        // The current view is kept for coming forward, not the popped entry that matched it.
        _forward.Push(current);
        return true;
    }

    /// <summary>Comes forward to a view the camera has backed up from, keeping where it stands for backing up once more.</summary>
    public bool TryForward(T current, out T view)
    {
        ArgumentNullException.ThrowIfNull(current);
        // This mirrors TryBack: a top of forward equal to current is skipped, so forward never
        // returns the view the camera already stands on.
        int anchors = _forward.TryPeek(out T? anchor) && _comparer.Equals(anchor, current) ? 1 : 0;
        view = default!;
        if (_forward.Count <= anchors)
        {
            return false;
        }

        for (int i = 0; i <= anchors; i++)
        {
            view = _forward.Pop();
        }

        // This goes through PushBack so the capacity still holds; forward is left intact, unlike
        // Record.
        PushBack(current);
        return true;
    }

    private void PushBack(T view)
    {
        _back.AddLast(view);
        // Past Capacity the oldest view is dropped, so 21 records keep only the newest 20.
        if (_back.Count > Capacity)
        {
            _back.RemoveFirst();
        }
    }
}
