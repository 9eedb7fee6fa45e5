/*
 * Declares two records describing row differences between table snapshots, plus a gateway that
 * serves audit-log queries over HTTP. Each gateway method passes a lambda to the shared ApiCaller,
 * which supplies the token the lambda forwards to AdminClient. The contract DTOs that come back
 * are mapped into the Api.Admin types. Filter bounds go out as round-trip strings, and timestamps
 * coming back are parsed as UTC when they carry no offset. Exports are buffered fully in memory
 * before being returned with a file name taken from the response headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>One row that differs between two snapshots.</summary>
/// <param name="File">The table file name.</param>
/// <param name="Path">The selector of the differing value.</param>
/// <param name="Kind">What happened to the row.</param>
/// <param name="Before">The prior value, rendered.</param>
/// <param name="After">The new value, rendered.</param>
public sealed record GameDataChange(string File, string Path, string Kind, string Before, string After);

/// <summary>What differs between a snapshot and the game data.</summary>
/// <param name="Against">The snapshot compared against.</param>
/// <param name="Added">Number of added rows.</param>
/// <param name="Removed">Number of removed rows.</param>
/// <param name="Changed">Number of changed rows.</param>
/// <param name="Changes">The differing rows.</param>
public sealed record GameDataDiff(
    string Against,
    int Added,
    int Removed,
    int Changed,
    IReadOnlyList<GameDataChange> Changes);

/// <summary>The HTTP gateway onto the admin audit log.</summary>
public sealed class HttpAdminAuditGateway : IAdminAuditGateway
{
    /// <summary>
    /// Built once in the constructor over the pipeline's authenticated HTTP client, and reused by
    /// all three calls.
    /// </summary>
    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    /// <summary>Builds a gateway sharing the shell's pipeline and API caller.</summary>
    /// <param name="pipeline">Carries the authenticated HTTP client.</param>
    /// <param name="caller">Runs the calls against the API.</param>
    public HttpAdminAuditGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <inheritdoc />
    public async Task<AuditChainState> ChainAsync(CancellationToken cancel)
    {
        var state = await _caller.CallAsync(
            token => _client.AdminAuditChainAsync(token),
            cancel).ConfigureAwait(false);

        // A state without a LastCheck makes the method return null rather than a chain state, so
        // callers must expect null.
        var last = state.LastCheck;
        if (last is null)
        {
            return null;
        }

        // A missing or unparseable CheckedAt becomes DateTimeOffset.MinValue instead of failing,
        // while an absent anchor or anchor time stays null.
        var checkedAt = Instant(last.CheckedAt) ?? DateTimeOffset.MinValue;
        // Widens BrokenEntryId to a nullable long, which stays null when the DTO carries none.
        var broken = last.BrokenEntryId is { } value ? (long?)value : null;

        return new AuditChainState(checkedAt, last.Intact, Instant(last.Anchor?.EntryAt), broken);
    }

    /// <inheritdoc />
    public async Task<AuditPage> EntriesAsync(
        AuditFilter filter,
        long? before,
        long? after,
        int limit,
        CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(filter);

        // The before and after cursors are long here but int on the client, so checked throws
        // OverflowException for a value such as 3000000000 instead of wrapping it to a negative
        // id.
        var page = await _caller.CallAsync(
            token => _client.AdminAuditEntriesAsync(
                filter.ActorId,
                filter.Action,
                filter.TargetType,
                filter.TargetId,
                Text(filter.From),
                Text(filter.To),
                filter.Words,
                before is null ? null : checked((int)before.Value),
                after is null ? null : checked((int)after.Value),
                limit,
                token),
            cancel).ConfigureAwait(false);

        // NextBefore is passed through unchanged, for use as the before cursor of the following
        // page.
        return new AuditPage(page.Entries.Select(ToEntry).ToList(), page.NextBefore);
    }

    /// <inheritdoc />
    public Task<AuditExportFile> ExportAsync(AuditFilter filter, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // The download and the copy both run inside the lambda, so the response stream is read and
        // then disposed within the single call the caller runs.
        return _caller.CallAsync(
            async token =>
            {
                using var file = await _client.AdminAuditExportAsync(
                    filter.ActorId,
                    filter.Action,
                    filter.TargetType,
                    filter.TargetId,
                    Text(filter.From),
                    Text(filter.To),
                    filter.Words,
                    token).ConfigureAwait(false);

                // Holds the whole export in memory; its size is bounded only by what the server
                // sends.
                using var bytes = new MemoryStream();
                await file.Stream.CopyToAsync(bytes, token).ConfigureAwait(false);
                return new AuditExportFile(FileNameOf(file), bytes.ToArray());
            },
            cancel);
    }

    /// <summary>
    /// Takes the first Content-Disposition value, matching the header name case-insensitively. It
    /// falls back to audit.csv when that header is missing or unparseable, has no file name, or
    /// leaves nothing after trimming.
    /// </summary>
    private static string FileNameOf(AlteTor.Contracts.Admin.FileResponse file)
    {
        // For a missing header, FirstOrDefault yields a default pair whose Value is null, which
        // the null-conditional turns into a null header.
        var header = file.Headers
            .FirstOrDefault(pair => string.Equals(pair.Key, "Content-Disposition", StringComparison.OrdinalIgnoreCase))
            .Value?.FirstOrDefault();

        if (header is not null && ContentDispositionHeaderValue.TryParse(header, out var disposition))
        {
            var name = disposition.FileName;
            if (name is not null)
            {
                // Quotes are trimmed and any directory part is dropped, so "../logs/a.csv" yields
                // a.csv.
                var title = System.IO.Path.GetFileName(name.Trim('"'));
                if (title.Length > 0)
                {
                    return title;
                }
            }
        }

        return "audit.csv";
    }

    /// <summary>
    /// The round-trip "O" form keeps the offset and fractional seconds, and a null bound stays
    /// null.
    /// </summary>
    private static string Text(DateTimeOffset? instant) =>
        instant?.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Text with no offset is read as UTC, and null or unparseable text yields null.
    /// </summary>
    private static DateTimeOffset? Instant(string text) =>
        DateTimeOffset.TryParse(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var value)
            ? value
            : null;

    /// <summary>
    /// Any Result other than Succeeded or Refused maps to Failed, so an unrecognised value never
    /// throws.
    /// </summary>
    private static AlteTor.Api.Admin.AuditEntry ToEntry(AlteTor.Contracts.Admin.AuditEntryDto entry) =>
        new(
            entry.Id,
            entry.At,
            entry.Ut,
            entry.Actor is null
                ? null
                : new AlteTor.Api.Admin.AuditActor(
                    entry.Actor.StaffAccountId,
                    RoleOf(entry.Actor.Role),
                    entry.Actor.Email),
            entry.Action,
            entry.Target is null
                ? null
                : new AlteTor.Api.Admin.AuditTarget(entry.Target.Type, entry.Target.Id),
            entry.Reason,
            entry.CaseRef,
            entry.Payload,
            entry.SessionId,
            entry.ClientVersion,
            entry.Result switch
            {
                AlteTor.Contracts.Admin.AuditEntryDtoResult.Succeeded => AlteTor.Api.Admin.AuditResult.Succeeded,
                AlteTor.Contracts.Admin.AuditEntryDtoResult.Refused => AlteTor.Api.Admin.AuditResult.Refused,
                _ => AlteTor.Api.Admin.AuditResult.Failed,
            },
            entry.Hash);

    /// <summary>
    /// Roles outside the four known values map to null rather than throwing.
    /// </summary>
    private static AlteTor.Api.Auth.StaffRole? RoleOf(AlteTor.Contracts.Admin.AuditActorDtoRole role) =>
        role switch
        {
            AlteTor.Contracts.Admin.AuditActorDtoRole.Owner => AlteTor.Api.Auth.StaffRole.Owner,
            AlteTor.Contracts.Admin.AuditActorDtoRole.Admin => AlteTor.Api.Auth.StaffRole.Admin,
            AlteTor.Contracts.Admin.AuditActorDtoRole.Moderator => AlteTor.Api.Auth.StaffRole.Moderator,
            AlteTor.Contracts.Admin.AuditActorDtoRole.Support => AlteTor.Api.Auth.StaffRole.Support,
            _ => null,
        };
}
