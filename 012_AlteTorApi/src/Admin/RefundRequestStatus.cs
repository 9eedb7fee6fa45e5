/*
 * Lists a refund request's three states: pending, approved or refused.
 */
namespace AlteTor.Api.Admin;

public enum RefundRequestStatus { Pending, Approved, Refused }
