using System;
using System.Collections.Generic;
using AlteTor.Contracts;

namespace AlteTor.Api.Feedback;

// The feedback wire types, reusing the contract's kind/status vocabulary.

// One row of the caller's own journal for the list endpoint.
public sealed record FeedbackLine(
    Guid Id,
    FeedbackKind? Kind,         // echoed from the entry; may be null
    string Summary,
    FeedbackStatus? Status,     // null while still pending
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int UnreadReplies);         // unseen staff replies

// A page of the caller's own entries.
public sealed record FeedbackPage(
    IReadOnlyList<FeedbackLine> Items,
    Guid? NextCursor);

// Metadata-only view of one attached image.
public sealed record FeedbackImageInfo(
    int Position,
    string Format,
    int Width,
    int Height,
    int SizeBytes);

// One point on a feedback thread's timeline (submitted, a staff reply, each status
// change, the resolved note).
public sealed record FeedbackEvent(
    FeedbackEventKind Kind,
    DateTimeOffset At,
    FeedbackStatus? Status,     // the new status, for a status_changed event
    string? Note,               // the customer-facing resolved note
    string? Text);              // the staff reply text, for a staff_reply event
