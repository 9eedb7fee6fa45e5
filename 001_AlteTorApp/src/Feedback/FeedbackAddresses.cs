using System.Linq;

using AlteTor.Workspace;

namespace AlteTor.App.Feedback;

/// <summary>
/// The workspace's names for the feedback tools. One place owns the addressing so workspace
/// models, view-model resolution, layout round-trips, and sweep predicates cannot diverge.
///
/// <para>
/// Three addresses, three meanings, never collapsed: the form to author a new report, one
/// report's thread placed under its own identity, and the signed-in user's "my reports" list.
/// </para>
///
/// <para>
/// A crash report is a form addressed with "crash=1". An error-triggered form is a form addressed
/// with "error=&lt;code&gt;"; a value that is not a code is ignored.
/// </para>
/// </summary>
public static class FeedbackAddresses
{
    private const string CrashOption = "crash";
    private const string ErrorOption = "error";

    public static PanelAddress Form { get; } = PanelAddress.Create("feedback.new");

    public static PanelAddress Mine { get; } = PanelAddress.Create("feedback.mine");

    /// <summary>
    /// OriginOf matches exactly "1"; any other value is no crash.
    /// </summary>
    public static PanelAddress AfterCrash { get; } =
        PanelAddress.Create("feedback.new", null, [new KeyValuePair<string, string>(CrashOption, "1")]);

    public static LogicalSize FormSize { get; } = new(440, 680);

    public static PanelAddress ForError(string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return PanelAddress.Create("feedback.new", null, [new KeyValuePair<string, string>(ErrorOption, code)]);
    }

    /// <summary>
    /// Guid.ToString() gives the "D" form, the only one IdOf accepts; the two must stay in step.
    /// </summary>
    public static PanelAddress Of(Guid id) => PanelAddress.Create("feedback", [id.ToString()]);

    public static bool IsForm(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Options do not count here, so AfterCrash and ForError addresses are forms too.
        return address.Type == "feedback.new" && address.Args.Count == 0;
    }

    public static PanelAddress? OfNotice(FeedbackNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // A refused notice opens nothing; every other kind opens the user's list.
        return notice.Kind == FeedbackNoticeKind.Refused ? null : Mine;
    }

    /// <summary>A form carries that it is one in its address, so the check is exact.</summary>
    public static bool IsFormOpen(WorkspaceModel workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        return workspace.Windows.Any(window => window.Layout.FindOpen(Form) is not null);
    }

    public static FeedbackOrigin OriginOf(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (!IsForm(address))
        {
            return FeedbackOrigin.None;
        }

        // A key repeated in the options makes ToDictionary throw.
        Dictionary<string, string> options = address.Options.ToDictionary(
            option => option.Key, option => option.Value, StringComparer.Ordinal);

        bool crash = options.GetValueOrDefault(CrashOption) == "1";

        string? errorCode = options.GetValueOrDefault(ErrorOption);
        // A malformed code is dropped, while a crash flag beside it still counts.
        if (errorCode is null || !IsCode(errorCode))
        {
            errorCode = null;
        }

        return crash || errorCode is not null ? new FeedbackOrigin(crash, errorCode) : FeedbackOrigin.None;
    }

    public static Guid? IdOf(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Exactly one argument in hyphenated 8-4-4-4-12 form; braces, missing hyphens or extra
        // arguments give null.
        if (address.Type != "feedback" || address.Args.Count != 1 ||
            !Guid.TryParseExact(address.Args[0], "D", out Guid id))
        {
            return null;
        }

        return id;
    }

    /// <summary>
    /// Opens a new form, or brings it forward when one is already open. A second would call twice
    /// for one problem, and the one the user means is the one they were last typing in.
    /// </summary>
    public static PanelId OpenForm(WorkspaceModel workspace, WindowId from)
    {
        // With a form already open, no owner is chosen and no float bounds are set.
        if (IsFormOpen(workspace))
        {
            return workspace.Open(Form);
        }

        // An unknown window id falls back to the main window.
        WorkspaceWindow owner = workspace.Window(from) ?? workspace.Main;
        // Focused first, since Open is given no window of its own.
        workspace.FocusWindow(owner.Id);
        PanelId panel = workspace.Open(Form);

        // A float where this window's own rules say one fits.
        WindowLayout layout = workspace.WindowOf(panel).Layout;
        layout.Float(panel, FormBounds(layout));
        return panel;
    }

    // A window not yet measured is sized by its rules' reference window.
    private static LogicalRect FormBounds(WindowLayout layout)
    {
        // In a 1280×800 window: margin 48, size 440×680, left 1280−440−160 = 680, top 72. At 600
        // tall the margin is 37.5, the height 525 and the top 56.25.
        LogicalSize window = layout.WindowSize, measured = window.Width > 0 && window.Height > 0
            ? window
            : layout.Rules.ReferenceWindow;

        // A short window gets a smaller margin, but the float never drops below the minimum height.
        double margin = Math.Min(FormMargin, measured.Height / 16);
        double width = Math.Min(FormSize.Width, measured.Width - 2 * margin);
        double height = Math.Max(layout.Rules.MinimumFloating.Height, Math.Min(FormSize.Height, measured.Height - 2 * margin));

        // Toward the right, an eighth of the window's width in from its edge.
        double left = Math.Max(0, measured.Width - width - measured.Width / 8);
        // Top is pulled up so the float's bottom stays inside. When the minimum height exceeds the
        // window, it sits at 0.
        double top = Math.Max(0, Math.Min(margin * 1.5, measured.Height - height));
        return new LogicalRect(left, top, width, height);
    }

    private const double FormMargin = 48;

    /// <summary>
    /// Two to 64 characters, starting with A–Z, then only A–Z, 0–9 or underscore: "NET_42" passes,
    /// "X" and "net_42" do not.
    /// </summary>
    private static bool IsCode(string value) =>
        value.Length is > 1 and <= 64 && value[0] is >= 'A' and <= 'Z' &&
        value.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');
}
