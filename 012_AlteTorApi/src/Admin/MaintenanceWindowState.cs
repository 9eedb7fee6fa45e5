/*
 * Lists a maintenance window's four states: scheduled, started, ended, cancelled.
 */
namespace AlteTor.Api.Admin;

public enum MaintenanceWindowState { Scheduled, Started, Ended, Cancelled }
