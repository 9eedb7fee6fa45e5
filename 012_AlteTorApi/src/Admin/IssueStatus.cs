/*
 * Lists three issue states: pending, created and failed.
 */
namespace AlteTor.Api.Admin;

public enum IssueStatus { Pending, Created, Failed }
