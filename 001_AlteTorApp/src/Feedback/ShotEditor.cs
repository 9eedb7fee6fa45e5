namespace AlteTor.App.Feedback;

/// <summary>
/// The screenshot editor's state: the edits so far and those before each
/// step, with applying, undoing and going all the way back. The preview is
/// not this class — it is the pointer events feeding it and the layers out of
/// <see cref="ShotEdits.Visible"/> and the covers.
/// </summary>
public sealed class ShotEditor(PixelSize size, ShotEdits start)
{
    private readonly Stack<ShotEdits> _history = [];

    public PixelSize Size { get; } = size;

    public ShotTool Tool { get; set; }

    public ShotEdits Edits { get; private set; } = start ?? throw new ArgumentNullException(nameof(start));

    // The part of the shot that is kept.
    public PixelRect Visible => Edits.Visible(Size);

    public bool CanUndo => _history.Count > 0;

    public event Action? Changed;

    /// <summary>The tool's stroke, with the pointer at the two corners of its
    /// box on screen; changes nothing when it is nothing — a click, too small
    /// to be meant — so an empty one is not a step to undo.</summary>
    public bool Apply(PixelRect inView)
    {
        // Every tool but Crop draws a cover.
        ShotEdits next = Tool == ShotTool.Crop
            ? Edits.Cropped(inView, Size)
            : Edits.Covered(inView, Size);
        // Cropped and Covered return the same instance when the box is too small. An equal but new
        // instance would still count as a step.
        if (ReferenceEquals(next, Edits))
        {
            return false;
        }

        Step(next);
        return true;
    }

    // The edits before the last step come back; none left, nothing happens.
    public void Undo()
    {
        if (_history.TryPop(out ShotEdits? before))
        {
            Edits = before;
            Changed?.Invoke();
        }
    }

    // Back to the shot as it was taken, itself undoable like any step.
    public void Reset()
    {
        // Resetting an untouched shot pushes nothing, so Undo never steps through no-op entries.
        if (!Edits.Equals(ShotEdits.None))
        {
            Step(ShotEdits.None);
        }
    }

    private void Step(ShotEdits next)
    {
        // The current edits are pushed before being replaced; Undo pops exactly this.
        _history.Push(Edits);
        Edits = next;
        Changed?.Invoke();
    }
}
