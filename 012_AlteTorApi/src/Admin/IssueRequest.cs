/*
 * Immutable record pairing issue text with status, optional number and link.
 */
using System;
using AlteTor.Api.Admin;
using System.Text.Json.Serialization;

namespace AlteTor.Api.Admin;

public sealed record IssueRequest(IssueStatus Status, string Title, string Body, int? Number, Uri? Url, string Failure);
