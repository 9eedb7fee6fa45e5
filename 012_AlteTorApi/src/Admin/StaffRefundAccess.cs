/*
 * Lists three levels of staff refund access: none, within 7 days, owner only.
 */
namespace AlteTor.Api.Admin;

public enum StaffRefundAccess { None, Within7Days, OwnerOnly }
