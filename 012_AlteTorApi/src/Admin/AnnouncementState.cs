/*
 * Lists an announcement's three states: draft, published and withdrawn.
 */
namespace AlteTor.Api.Admin;

public enum AnnouncementState { Draft, Published, Withdrawn }
