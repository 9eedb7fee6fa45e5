using System;
using System.Collections.Generic;

using AlteTor.App.Companies;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;

using Godot;

namespace AlteTor.Game.Shell.Companies;

/// <summary>The company widget: name, ticker, CEO, founding date and universe branch - or, with no
/// company yet, "no company yet" and a button that opens the founding panel in the workspace.
/// A failed load wears a retry. The card stays truthful as the company view changes.</summary>
public sealed partial class CompanyCard : VBoxContainer
{
  private readonly ShellContext                _shell;
  private readonly PlayerCompany               _company;
  private readonly Reactor                      _reactor;
  private          Effect?                     _follow;
  private          CompanyView?                _shown;

  public CompanyCard(ShellContext    shell,
                     PlayerCompany   company,
                     Reactor reactor)
  {
    _shell   = shell   ?? throw new ArgumentNullException(nameof(shell));
    _company = company ?? throw new ArgumentNullException(nameof(company));
    _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

    Name                 = nameof(CompanyCard);
    ThemeTypeVariation   = Variations.GapMd;
    SizeFlagsHorizontal  = SizeFlags.ExpandFill;

    NodeBindings.Bind(
      this,
      () => _follow = _reactor.Effect(Sync),
      () =>
      {
        _follow?.Dispose();
        _follow = null;
      });

    NodeBindings.Bind(
      this,
      () => _shell.Localizer.LocaleChanged += Resync,
      () => _shell.Localizer.LocaleChanged -= Resync);
  }

  /// <summary>The founding entry's button (null with a company). A live reference for the node's
  /// life - read it from the node as it stands.</summary>
  public KitButton? Found { get; private set; }

  /// <summary>The drawn name (or its state text), as last synced - for a test of what is on
  /// screen.</summary>
  public string NameShown { get; private set; } = "";

  /// <summary>The drawn info lines, one per row, as last synced.</summary>
  public string DetailsShown { get; private set; } = "";

  public override void _Ready()
  {
    Sync();
    // Not awaited, so _Ready returns before the load ends. The first Sync shows whatever the view
    // holds now.
    _company.RefreshAsync();
  }

  private void Resync()
  {
    _shown = null; // same data, fresh words in the new locale
    Sync();
  }

  private void Sync()
  {
    CompanyView view = _company.View.Value;

    // Same view object means nothing new to draw. Resync clears _shown to force a redraw in the
    // new locale.
    if (ReferenceEquals(view, _shown))
      return;
    _shown = view;

    foreach (Node child in GetChildren())
    {
      // Detach before QueueFree, which frees only at frame end. Otherwise the new "Title", "Found"
      // or "Retry" nodes would meet old siblings of the same name and be renamed.
      RemoveChild(child);
      child.QueueFree();
    }

    // Reset first, so the button reference and test text from an earlier state never outlive it.
    // Only the company and no-company branches set them again.
    Found        = null;
    NameShown    = "";
    DetailsShown = "";

    // A present company wins over any load state. Failed and loading show only when there is
    // neither a company nor a known "none".
    if (view.Company is { } company)
    {
      NameShown = company.Name;

      HBoxContainer titleRow = new()
      {
        Name                 = "Title",
        ThemeTypeVariation   = Variations.GapSm
      };
      Label name = KitText.Make(TextStyle.Heading, () => UiText.Verbatim(company.Name));
      name.Name               = "Name";
      name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
      titleRow.AddChild(name);
      titleRow.AddChild(new KitTag(() => UiText.Verbatim(company.Ticker)) { Name = "Ticker" });
      AddChild(titleRow);

      Msg[] lines =
      [
        L.Company.Ceo(company.CeoName),
        L.Company.Since(company.CreatedAt),
        company.Branch is { } branch ? L.Company.Branch(branch) : L.Company.BranchPending
      ];

      List<string> drawn = [];

      foreach (Msg line in lines)
      {
        // A foreach variable is fresh on each pass, so each label's closure keeps its own message.
        Label row = KitText.Make(TextStyle.Body, () => line);
        AddChild(row);
        // Resolved with the same Msg as the row, so DetailsShown matches the screen line for line.
        drawn.Add(_shell.Text(line));
      }

      DetailsShown = string.Join('\n', drawn);
    }
    else if (view.None)
    {
      AddChild(KitText.Make(TextStyle.Heading, () => L.Company.None.Title));
      AddChild(KitText.Make(TextStyle.Body, () => L.Company.None.Body));

      Found       = new KitButton(ButtonKind.Primary, () => L.Company.None.Found) { Name                = "Found"
                                       , SizeFlagsHorizontal = SizeFlags.ShrinkBegin
                                       };
      Found.Pressed += () => _shell.Layout.Open(
        PanelAddress.Create("company.new"));
      AddChild(Found);
    }
    else if (view.Load == CompanyLoad.Failed)
    {
      AddChild(new KitAlert(AlertKind.Error, () => L.Company.Failed)
        { Name = "Failed" });
      KitButton retry = new(ButtonKind.Secondary, () => L.Company.Retry)
        { Name                = "Retry", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
      retry.Pressed += () => _company.RefreshAsync();
      AddChild(retry);
    }
    else
      AddChild(KitText.Make(TextStyle.Body, () => L.Company.Loading, false));
  }
}
