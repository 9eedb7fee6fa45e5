/*
 * Lists three audit outcomes: succeeded, refused or failed.
 */
namespace AlteTor.Api.Admin;

public enum AuditResult { Succeeded, Refused, Failed }
