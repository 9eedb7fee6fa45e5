using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>
/// Sunucudaki yol haritasının yönetici yüzeyi: belge çekilir, aşamalar ve maddeler değiştirilip
/// yazılır, ya da bütün belge metin olarak dışa aktarılır.
/// </summary>
public sealed class AdminRoadmap : IDisposable
{
    private readonly AdminRoadmapOptions _options;
    private readonly State<RoadmapView> _view;
    private int _generation;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminRoadmap(AdminRoadmapOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(RoadmapView.Idle);
        // Unsubscribed in Dispose; otherwise Admin would keep this instance alive and keep calling
        // Clear on it.
        options.Admin.Cleared += Clear;
    }

    /// <summary>Durum makinesi okuma içindir; sahibi hâlâ bu denetimdir.</summary>
    public IReadOnlyState<RoadmapView> View => _view;

    /// <summary>Okuma iznini reddeden neden; kapı açıkken <see langword="null"/>.</summary>
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.RoadmapManage, _options.Admin.May(StaffPermission.RoadmapManage));

    /// <summary>
    /// Aşamadaki değişen alanlar, değilse <see langword="null"/> — kaydetme düğmesi bununla kararır,
    /// arayüz kendi alan farklarının tekrarını tutmaz. Değiştirilemeyen aşama kimliği gönderilmez.
    /// </summary>
    public static RoadmapPhaseEdit? Changes(RoadmapPhaseInfo before, RoadmapPhaseInfo after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var edit = new RoadmapPhaseEdit(
            Status: before.Status == after.Status ? null : after.Status,
            Title: before.Title == after.Title ? null : after.Title,
            Summary: before.Summary == after.Summary ? null : after.Summary);
        // Records compare by value, so an all-null edit means nothing differs and no request is
        // made.
        return edit == new RoadmapPhaseEdit(null, null, null) ? null : edit;
    }

    /// <inheritdoc cref="Changes(RoadmapPhaseInfo, RoadmapPhaseInfo)" />
    public static RoadmapItemEdit? Changes(RoadmapItemInfo before, RoadmapItemInfo after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var edit = new RoadmapItemEdit(
            Status: before.Status == after.Status ? null : after.Status,
            Design: before.Design == after.Design ? null : after.Design,
            Title: before.Title == after.Title ? null : after.Title,
            Description: before.Description == after.Description ? null : after.Description);
        return edit == new RoadmapItemEdit(null, null, null, null) ? null : edit;
    }

    /// <summary>
    /// Yeni bir çağrım öncekinin sonucunu geçersiz kılar; çekilen belge yereldeki düzenlemeleri
    /// sessizce ezer.
    /// </summary>
    public async Task OpenAsync()
    {
        var generation = ++_generation;
        // The previous error is cleared at the start, so a failed reload shows only its own error.
        _view.Value = _view.Value with
        {
            Load = AdminLoad.Loading,
            Sending = false,
            Error = null,
        };

        RoadmapDocument? document = null;
        AppError? error = null;
        try
        {
            document = await _options.Main.OnMainAsync(_options.Gateway.ExportAsync(_stop.Token));
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (ApiRequestException failure)
        {
            error = failure.Error;
        }

        // A later OpenAsync or Clear has moved the generation on; this result is stale and must
        // not overwrite the newer view.
        if (generation != _generation || _disposed) return;
        _view.Value = document is not null
            ? _view.Value with
            {
                Load = AdminLoad.Ready,
                Document = document,
            }
            : _view.Value with
            {
                Load = AdminLoad.Failed,
                Error = error,
            };
    }

    /// <summary>
    /// Aşama bulunmazsa ya da değişen alan yoksa sunucuya hiç gitmeden <see langword="null"/> döner.
    /// Kabul edilince yerel belgenin o kaydı yansıyanla değişir; aşamanın maddeleri korunur.
    /// </summary>
    public Task<AppError?> SavePhaseAsync(RoadmapPhaseInfo edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        var phase = _view.Value.Document?.Phases.FirstOrDefault(phase => phase.Id == edited.Id);
        if (phase is null) return Task.FromResult<AppError?>(null);
        var edit = Changes(phase, edited);
        if (edit is null) return Task.FromResult<AppError?>(null);
        return SendAsync(async token =>
        {
            var saved = await _options.Main.OnMainAsync(_options.Gateway.UpdatePhaseAsync(edited.Id, edit, token));
            Replace(document => document with
            {
                Phases = [.. document.Phases.Select(phase => phase.Id == saved.Id
                    ? saved with { Items = phase.Items }
                    : phase)],
            });
        });
    }

    /// <inheritdoc cref="SavePhaseAsync(RoadmapPhaseInfo)" />
    public Task<AppError?> SaveItemAsync(RoadmapItemInfo edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        // Items are searched across all phases, and the first id match wins.
        var item = _view.Value.Document?.Phases.SelectMany(phase => phase.Items)
            .FirstOrDefault(item => item.Id == edited.Id);
        if (item is null) return Task.FromResult<AppError?>(null);
        var edit = Changes(item, edited);
        if (edit is null) return Task.FromResult<AppError?>(null);
        return SendAsync(async token =>
        {
            var saved = await _options.Main.OnMainAsync(_options.Gateway.UpdateItemAsync(edited.Id, edit, token));
            Replace(document => document with
            {
                Phases = [.. document.Phases.Select(phase => phase with
                {
                    Items = [.. phase.Items.Select(item => item.Id == saved.Id ? saved : item)],
                })],
            });
        });
    }

    /// <summary>
    /// Görünen belgenin <c>RoadmapFile</c> biçimindeki metni; belge çekilmemişse
    /// <see langword="null"/>. Metin yerel belgeden basılır, sunucuya gidilmez.
    /// </summary>
    public string? ExportText()
    {
        var document = _view.Value.Document;
        return document is null ? null : RoadmapFile.Write(document);
    }

    public void Dispose()
    {
        // Set before Cancel so the OperationCanceledException filters below already see true and
        // return quietly.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Replace(Func<RoadmapDocument, RoadmapDocument> change)
    {
        var document = _view.Value.Document;
        // If the document was cleared while the request was pending, the server reply is dropped.
        if (document is not null) _view.Value = _view.Value with { Document = change(document) };
    }

    /// <summary>
    /// Sunucunun döndürdüğü hatayı döndürür, başarıda <see langword="null"/>. Bekliyorken ikinci
    /// çağrım yok sayılır.
    /// </summary>
    private async Task<AppError?> SendAsync(Func<CancellationToken, Task> call)
    {
        // A second save while one is pending returns null without sending, the same value as a
        // success.
        if (_view.Value.Sending) return null;
        // Captured, not incremented: a save does not invalidate a pending load, but a later
        // OpenAsync or Clear invalidates this save's result.
        var generation = _generation;
        _view.Value = _view.Value with
        {
            Sending = true,
            Error = null,
        };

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

        // Oturum değiştiyse, bırakıldıysa ya da dispose edildiyse dönüş çoktan bir başkasına ait —
        // onun görünümü üzerine çizilmez.
        if (_disposed || generation != _generation) return error;
        _view.Value = _view.Value with
        {
            Sending = false,
            Error = error,
        };
        return error;
    }

    /// <summary>
    /// Oturum kapanınca açık belgeyi boşaltır; o anda süren çekim ve gönderimlerin sonucu yok sayılır.
    /// </summary>
    private void Clear()
    {
        // Bumping the generation makes pending OpenAsync and SendAsync results fail their
        // generation checks, so they cannot repaint the emptied view.
        _generation++;
        _view.Value = RoadmapView.Idle;
    }
}
