/*
 * Immutable record holding an account flag's kind, reference and creation time.
 */
namespace AlteTor.Api.Admin;

public sealed record AccountFlag(string Kind, string Reference, DateTimeOffset CreatedAt);
