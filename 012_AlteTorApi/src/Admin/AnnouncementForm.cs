/*
 * Lists the three forms an announcement can take: banner, toast or centre.
 */
namespace AlteTor.Api.Admin;

public enum AnnouncementForm { Banner, Toast, Centre }
