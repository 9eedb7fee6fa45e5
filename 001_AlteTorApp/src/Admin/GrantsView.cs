/*
 * Immutable state of an admin grants screen: load phase, company, grants paged so far, last grant
 * result, error.
 */
using System;
using System.Collections.Generic;

using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Contracts;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;
public sealed record GrantsView(AdminLoad Load, Guid? Company,
    IReadOnlyList<GrantRecord> Grants, bool HasMore, bool LoadingMore,
    GrantResult? LastResult, AppError? Error)
{
    /// <summary>
    /// Starting state: idle, no company or grants, nothing pending, no result or error.
    /// </summary>
    public static GrantsView Idle { get; } =
        new(AdminLoad.Idle, null, Array.Empty<GrantRecord>(),
            HasMore: false, LoadingMore: false, LastResult: null, Error: null);
}
