/*
 * Immutable record bundling one feedback item's team-facing state with its player-facing status,
 * attachments, logs and event timeline, all collections exposed as read-only lists.
 */
using System;
using AlteTor.Api.Admin;
using AlteTor.Api.Feedback;
using System.Collections.Generic;
using System.Text.Json;

namespace AlteTor.Api.Admin;

/// <summary>
/// Six fields are nullable and may be unset; HasReplyEmail carries only a flag, never an address.
/// </summary>
public sealed record TeamFeedback(
    Guid Id,
    FeedbackKind? Kind,
    string Summary,
    string Description,
    InternalStatus? Status,
    string StatusNote,
    FeedbackStatus? PlayerStatus,
    IReadOnlyList<string> Tags,
    Guid? AssigneeId,
    Guid? DuplicateOf,
    Guid? AccountId,
    bool HasReplyEmail,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string TechnicalData,
    string Place,
    IReadOnlyList<string> LogLines,
    IReadOnlyList<string> RecentErrors,
    IReadOnlyList<FeedbackImageInfo> Images,
    IReadOnlyList<TeamFeedbackEvent> Timeline);
