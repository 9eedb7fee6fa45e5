/*
 * Lists two responses to a refusal: ignore it, or update.
 */
namespace AlteTor.Api;

public enum RefusalAction { Ignore, Update }
