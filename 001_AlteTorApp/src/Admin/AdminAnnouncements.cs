using System.Globalization;
using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

public sealed record AdminAnnouncementsOptions(
  IAdminAnnouncementsGateway Gateway,
  AdminMode Admin,
  Reactor Reactor,
  IMainThread Main);

/*
  The editing draft  Admin/Announcements/Draft
*/
/// <summary>The announcement being written.</summary>
public sealed class AnnouncementDraft
{
  public const string TimeFormat = "yyyy-MM-dd HH:mm";
  public static IReadOnlyList<string> Languages { get; } = ["en", "pt-BR"];
  public Guid? Id { get; set; }
  public string En { get; set; } = "";
  public string PtBr { get; set; } = "";
  public AnnouncementForm Form { get; set; } = AnnouncementForm.Banner;
  public DateTimeOffset StartsAt { get; set; }
  public DateTimeOffset? EndsAt { get; set; }
  public string BelowVersion { get; set; } = "";

  /// <summary>What the server keeps. A language with no text, and an empty version bound, are sent as absent.</summary>
  public AnnouncementContent Content()
  {
    var below = JsText.Trim(BelowVersion);
    var en = TextIn("en");
    var ptBr = TextIn("pt-BR");
    return new AnnouncementContent(
      string.IsNullOrEmpty(en) ? null : en,
      string.IsNullOrEmpty(ptBr) ? null : ptBr,
      Form,
      StartsAt,
      EndsAt,
      below.Length > 0 ? below : null);
  }

  /// <summary>A draft of an announcement as the API returned it.</summary>
  public static AnnouncementDraft Of(AnnouncementInfo announcement)
  {
    ArgumentNullException.ThrowIfNull(announcement);
    var content = announcement.Content;
    return new AnnouncementDraft
    {
      Id = announcement.Id,
      En = content.En ?? "",
      PtBr = content.PtBr ?? "",
      Form = content.Form,
      StartsAt = content.StartsAt,
      EndsAt = content.EndsAt,
      BelowVersion = content.BelowVersion ?? "",
    };
  }

  /// <summary>A first draft, starting at the given moment.</summary>
  public static AnnouncementDraft StartingAt(DateTimeOffset now) => new() { StartsAt = now };

  /// <summary>The text in one language.</summary>
  public string TextIn(string language) => JsText.Trim(language == "en" ? En : PtBr);

  /// <summary>What blocks publishing: an end at or before the start, or a bound that is not a version.</summary>
  public IReadOnlyList<Msg> Problems()
  {
    var issues = new List<Msg>();
    // An end equal to the start counts as a problem too, since nothing would show.
    if (EndsAt is { } end && end <= StartsAt) { issues.Add(L.Admin.Announcements.EndBeforeStart); }
    var below = JsText.Trim(BelowVersion);
    if (below.Length > 0 && SemVer.Parse(below) is null) { issues.Add(L.Admin.Releases.VersionInvalid); }
    return issues;
  }

  /// <summary>Which language's pane has nothing in it.</summary>
  public IReadOnlyList<string> Missing()
  {
    var missing = new List<string>();
    missing.AddRange(Languages.Where(language => TextIn(language).Length == 0));
    return missing.AsReadOnly();
  }

  /// <summary>The timestamp as it is typed, read as a moment in the given zone and carrying that zone's offset.</summary>
  public static DateTimeOffset? ParseTime(string text, TimeZoneInfo zone)
  {
    ArgumentNullException.ThrowIfNull(zone);
    var raw = JsText.Trim(text ?? "");
    // A date with no time reads as midnight of that day.
    foreach (var format in new[] { TimeFormat, "yyyy-MM-dd" })
    {
      if (DateTime.TryParseExact(raw, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
      {
        // The offset is the one in force in that zone at that wall-clock time, so a zone with
        // daylight saving gets its summer or winter offset.
        return new DateTimeOffset(parsed, zone.GetUtcOffset(parsed));
      }
    }
    return null;
  }

  /// <summary>A moment as it is typed, in the given zone.</summary>
  public static string FormatTime(DateTimeOffset time, TimeZoneInfo zone) =>
    TimeZoneInfo.ConvertTime(time, zone).ToString(TimeFormat, CultureInfo.InvariantCulture);
}

/*
  The screen over the announcements API  Admin/Announcements/Screen
*/
/// <summary>
///   The announcements screen: lists, saves, publishes and withdraws announcements.
///
///   Every gateway call is routed through <see cref="IMainThread"/>, since its results are published into
///   <see cref="Reactor"/>, and <see cref="Dispose"/> stops any call still in flight.
/// </summary>
public sealed class AdminAnnouncements : IDisposable
{
  private readonly AdminAnnouncementsOptions _options;
  private readonly State<AnnouncementsView> _view;
  private readonly CancellationTokenSource _stop = new();
  private int _generation;
  private bool _polling;
  private bool _disposed;

  public AdminAnnouncements(AdminAnnouncementsOptions options)
  {
    _options = options ?? throw new ArgumentNullException(nameof(options));
    _view = options.Reactor.State(AnnouncementsView.Idle);
    options.Admin.Cleared += Clear;
  }

  public IReadOnlyState<AnnouncementsView> View => _view;

  /// <summary>What stands in the way of a write while this screen is open.</summary>
  public Msg? Refusal => AdminTexts.Refusal(StaffPermission.AnnouncementsManage, _options.Admin.May(StaffPermission.AnnouncementsManage));

  public async Task OpenAsync()
  {
    var generation = ++_generation;
    _view.Value = _view.Value with { Load = AdminLoad.Loading, Error = null };
    await ReadAsync(generation);
  }

  /// <summary>Re-reads the list once it has loaded; skipped while a poll is already in flight.</summary>
  public async Task PollAsync()
  {
    if (_view.Value.Load != AdminLoad.Ready || _polling) { return; }
    _polling = true;
    try
    {
      // The current generation is used, so a clear during the poll drops its result.
      await ReadAsync(_generation);
    }
    finally
    {
      _polling = false;
    }
  }

  /// <summary>Saves the draft as it stands: a new announcement, or the one it was opened from.</summary>
  public Task<AppError?> SaveAsync(AnnouncementDraft draft)
  {
    ArgumentNullException.ThrowIfNull(draft);
    // The content is taken before the call, so edits typed during the send are not part of it.
    var content = draft.Content();
    return SendAsync(async token =>
    {
      var saved = await _options.Main.OnMainAsync(draft.Id is { } id
        ? _options.Gateway.UpdateAsync(id, content, token)
        : _options.Gateway.CreateAsync(content, token));
      // Keeping the id makes the next save an update instead of a second create.
      draft.Id = saved.Id;
    });
  }

  /// <summary>Goes out now: saved first, then published.</summary>
  public async Task<AppError?> PublishAsync(AnnouncementDraft draft)
  {
    ArgumentNullException.ThrowIfNull(draft);
    // Publishing never goes ahead with a blank pane: a missing language throws rather than
    // returning an error.
    if (draft.Missing().Count > 0) { throw new InvalidOperationException("Publishing needs the text in both languages."); }
    // Saving first means the published announcement carries the draft exactly as it stands now,
    // and a new draft gets its id.
    var saved = await SaveAsync(draft);
    // A failed save is returned as is; a new draft whose save was skipped because another send was
    // busy has no id, so nothing is published.
    if (saved is not null || draft.Id is not { } id) { return saved; }
    return await SendAsync(async token =>
      await _options.Main.OnMainAsync(_options.Gateway.PublishAsync(id, token)));
  }

  public Task<AppError?> WithdrawAsync(Guid id) => SendAsync(async token =>
    await _options.Main.OnMainAsync(_options.Gateway.WithdrawAsync(id, token)));

  public void Dispose()
  {
    _disposed = true;
    // Unsubscribing stops a later clear from writing into this screen's view.
    _options.Admin.Cleared -= Clear;
    _stop.Cancel();
    _stop.Dispose();
  }

  private async Task<AppError?> SendAsync(Func<CancellationToken, Task> call)
  {
    // Only one write runs at a time; a second one while sending returns no error and does nothing.
    if (_view.Value.Sending) { return null; }
    var generation = _generation;
    _view.Value = _view.Value with { Sending = true, Error = null };
    AppError? error = null;
    try
    {
      await call(_stop.Token);
    }
    catch (OperationCanceledException) when (_disposed)
    {
      return null;
    }
    catch (ApiRequestException failure)
    {
      error = failure.Error;
    }
    catch when (!_disposed)
    {
      _view.Value = _view.Value with { Sending = false };
      throw;
    }
    if (_disposed) { return null; }
    _view.Value = _view.Value with { Sending = false, Error = error };
    // Reads back what the server holds either way, so a save that landed is already in the list.
    await ReadAsync(generation);
    return error;
  }

  private async Task ReadAsync(int generation)
  {
    IReadOnlyList<AnnouncementInfo>? announcements = null;
    AppError? error = null;
    try
    {
      announcements = await _options.Main.OnMainAsync(_options.Gateway.ListAsync(_stop.Token));
    }
    catch (OperationCanceledException) when (_disposed)
    {
      return;
    }
    catch (ApiRequestException failure)
    {
      error = failure.Error;
    }
    // A read started before a later open or a clear is dropped, so stale results never overwrite
    // the list.
    if (generation != _generation || _disposed) { return; }
    // The send's error is kept on success, so the read-back after a failed write does not wipe it.
    _view.Value = announcements is not null
      ? _view.Value with { Load = AdminLoad.Ready, Announcements = announcements, Error = _view.Value.Error }
      : _view.Value with { Load = _view.Value.Load == AdminLoad.Ready ? AdminLoad.Stale : AdminLoad.Failed, Error = error };
  }

  private void Clear()
  {
    // Bumping the generation discards any read still in flight from before the clear.
    _generation++;
    _view.Value = AnnouncementsView.Idle;
  }
}
