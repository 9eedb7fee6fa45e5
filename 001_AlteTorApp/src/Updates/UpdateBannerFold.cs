namespace AlteTor.App.Updates;

/// <summary>
/// Whether the scheduled-update banner shows as its row or folded into its corner indicator. One
/// per main window, shared by the banner and the status bar. The indicator shows while there is a
/// banner; collapsing folds the row into it without dismissing the update, and a new schedule
/// opens the row again.
/// </summary>
public sealed class UpdateBannerFold
{
    private UpdateBanner? _banner;
    private bool _collapsed;

    /// <summary>Raised whenever the banner or the fold changes.</summary>
    public event Action? Changed;

    /// <summary>The banner to show; null outside a scheduled window.</summary>
    public UpdateBanner? Banner
    {
        get => _banner;
        set
        {
            if (Equals(_banner, value))
            {
                return;
            }
            // A banner for another version, or one after none, is news again.
            if (value is null || _banner?.Version != value.Version)
            {
                _collapsed = false;
            }
            _banner = value;
            Changed?.Invoke();
        }
    }

    /// <summary>Whether the row shows.</summary>
    public bool ShowsBanner => _banner is not null && !_collapsed;

    /// <summary>Whether the corner indicator shows.</summary>
    public bool ShowsIndicator => _banner is not null;

    /// <summary>Folds the row into the indicator.</summary>
    public void Collapse() => Fold(true);

    /// <summary>Opens the row again from the indicator.</summary>
    public void Expand() => Fold(false);

    private void Fold(bool collapsed)
    {
        if (_collapsed == collapsed)
        {
            return;
        }
        _collapsed = collapsed;
        Changed?.Invoke();
    }
}
