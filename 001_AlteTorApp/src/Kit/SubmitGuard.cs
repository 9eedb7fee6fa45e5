using System;

namespace AlteTor.App.Kit;

// Login and Connect do not respond a second time to
// Enter, or to the caption close, while attempt N is open. Closing while BUSY
// remains possible.
public sealed class SubmitGuard
{
    public bool Busy { get; private set; }

    public event Action BusyChanged;

    // false while an attempt is already open. Call from the UI thread.
    public bool TryBegin()
    {
        // A second attempt is refused without raising BusyChanged.
        if (Busy) return false;
        Busy = true;
        BusyChanged?.Invoke();
        return true;
    }

    public void End()
    {
        // End on an idle guard does nothing, so both the success and failure paths may call it.
        if (!Busy) return;
        Busy = false;
        BusyChanged?.Invoke();
    }
}
