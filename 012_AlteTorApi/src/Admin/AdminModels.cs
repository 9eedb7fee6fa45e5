using System;

namespace AlteTor.Api.Admin;

/// <summary>The server's status as the admin console shows it.</summary>
public sealed record ServerStatus(
    bool Healthy,
    string Build,
    DateTimeOffset ServerTime,
    bool DatabaseUp,
    bool RedisUp,
    long Ut,
    bool Paused,
    string? PauseReason);

/// <summary>A charge for the staff account and its refund access.</summary>
public sealed record StaffCharge(
    string ChargeId,
    int Amount,
    string Currency,
    DateTimeOffset ChargedAt,
    bool Paid,
    bool Refunded,
    Guid? GrantId,
    StaffRefundAccess Refund);

/// <summary>A payment subscription.</summary>
public sealed record PaymentSubscription(
    string SubscriptionId,
    int Days,
    bool Renews,
    bool Active,
    DateTimeOffset? PeriodEnd);

/// <summary>The body of editing a roadmap item.</summary>
public sealed record RoadmapItemEdit(
    RoadmapStatus? Status = null,
    RoadmapDesign? Design = null,
    Bilingual? Title = null,
    Bilingual? Description = null);
