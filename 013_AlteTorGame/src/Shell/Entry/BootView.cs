using Godot;

using AlteTor.App.Entry;
using AlteTor.App.Startup;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Identity;
using AlteTor.Game.Kit;
using AlteTor.Localization;

namespace AlteTor.Game.Shell.Entry;

/// <summary>
/// <see cref="EntryView"/>’ın açılışı (<c>Main/14</c>): işaret, çekirdeğin hazırlanış
/// aşaması, bir aksaklığın tekrar‑dene ile oturum açmaya geçişi ve sorunu iletme — hepsi
/// çekirdeğin <c>StartupOrchestrator</c>ından okunur. Hafif kabuk görüntülenirken
/// kimliğin/oturumun yerine geçmez; kapayan yalnız çekirdek (<c>CK/Product §2</c>).
/// </summary>
public partial class BootView : EntryView
{
    public Label Phase { get; private set; } = default!;
    
    /// <summary>Yoklama süresince sürdüğü yerden fark ettiren devinim.</summary>
    public KitSpinner Spinner { get; private set; } = default!;

    public KitButton RetryButton { get; private set; } = default!;

    public KitButton SignInButton { get; private set; } = default!;

    public KitButton ReportButton { get; private set; } = default!;

    private Effect? _follow;

    public override void FocusFirst()
    {
        // Does nothing unless startup has failed, because the buttons are hidden otherwise.
        if (RetryButton.Visible)
        {
            RetryButton.GrabFocus();
        }
    }

    protected override void Compose()
    {
        Alignment = AlignmentMode.Center;

        var mark = new TextureRect
        {
            Name = "Mark",
            Texture = Brand.Scalable("res://assets/brand/altetor-mark-dark.svg", 80),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(80, 80),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        AddChild(mark);
        
        var title = KitText.Make(TextStyle.Display, () => L.App.Name);
        title.Name = "Wordmark";
        title.Uppercase = true;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(title);

        Spinner = new KitSpinner { Name = "Spinner", SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        AddChild(Spinner);

        // Hazırlanma/hata metni buraya yazılır; değer yoklama başına bir kez değiştiğinden
        // (`SN/UI`): erişilebilir alan aynı sözü yeniden duyurmaz.
        Phase = Line(() => EntryMessages.Phase(Flow.Startup.Phase.Value), TextStyle.Caption);
        Phase.Name = "Phase";
        Phase.HorizontalAlignment = HorizontalAlignment.Center;
        Phase.AccessibilityLive = AccessibilityServer.AccessibilityLiveMode.Polite;

        // All three choices stay hidden until the phase becomes Failed.
        RetryButton = new KitButton(ButtonKind.Primary, () => L.Common.Retry) { Name = "Retry", Visible = false };
        RetryButton.Pressed += Flow.Startup.RetryRestore;
        SignInButton = new KitButton(ButtonKind.Secondary, () => L.Boot.ContinueSignedOut) { Name = "GoToSignIn", Visible = false };
        SignInButton.Pressed += Flow.Startup.ContinueSignedOut;
        ReportButton = new KitButton(ButtonKind.Ghost, () => L.Common.ReportProblem, Game.Theme.Icon.Feedback) { Name = "ReportProblem", Visible = false };
        ReportButton.Pressed += () => Layer.OpenFeedback(null);

        Links(RetryButton, SignInButton, ReportButton);

        // The effect lives only while this node is bound; StopObserving disposes it so Sync stops
        // running.
        NodeBindings.Bind(this, BeginObserving, StopObserving);
    }

    private void BeginObserving() =>
        _follow = Layer.Reactor.Effect(Sync);

    private void StopObserving()
    {
        _follow?.Dispose();
        // Cleared so a later StopObserving does not dispose the same effect twice.
        _follow = null;
    }

    // Aksaklığı kullanıcı iki yoldan biriyle çözebilsin: veriyi tekrar dene ya da
    // kimliğin kendisi geçsin. `RetryBanner` karşılığı, bu kabuğun içinden sunulur —
    // ana banner ayakta değil (`Main/14 §5.2`).
    private void Sync()
    {
        // Read the phase once so the text and the three buttons in this run follow the same value.
        var phase = Flow.Startup.Phase.Value;
        Refresh(Phase, () => EntryMessages.Phase(phase));

        bool stuck = phase == StartupPhase.SessionUnavailable;
        // Read before the visibility writes below so it is true only on the Sync run where startup
        // first turns SessionUnavailable; later runs while still unavailable leave it false.
        bool became = stuck && !RetryButton.Visible;

        RetryButton.Visible = stuck;
        SignInButton.Visible = stuck;
        ReportButton.Visible = stuck;

        // Focus moves once per failure, so repeated Sync runs do not pull focus back from a button
        // the user has moved to.
        if (became)
        {
            Layer.TakeFocus();
        }
    }
}
