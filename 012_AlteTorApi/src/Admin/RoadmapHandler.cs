/*
 * Immutable records describing a roadmap: a document with a schema version holds phases, each
 * phase holds its items, and both phases and items carry a status and bilingual text.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AlteTor.Api.Admin;

// ====================== info types ======================

public sealed record RoadmapItemInfo(string Id, RoadmapStatus Status, RoadmapDesign Design, string Area, Bilingual Title, Bilingual Description, IReadOnlyList<string> Refs);

public sealed record RoadmapPhaseInfo(string Id, string Code, RoadmapStatus Status, Bilingual Title, Bilingual Summary, IReadOnlyList<RoadmapItemInfo> Items);

public sealed record RoadmapDocument(int SchemaVersion, IReadOnlyList<RoadmapPhaseInfo> Phases);

/// <summary>
/// Every property is nullable and defaults to null, so an edit can name only some fields.
/// </summary>
public sealed record RoadmapPhaseEdit(RoadmapStatus? Status = null, Bilingual? Title = null, Bilingual? Summary = null);
