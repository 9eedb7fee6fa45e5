using System.Globalization;
using AlteTor.Api.Admin;

namespace AlteTor.App.Admin;

/// <summary>
/// The ledger drawer's inputs, read into the wire's filter. An owner is an
/// id or one of a world's processes; a container is an id; a parent is a
/// positive number (a leading '#' allowed); a day is "yyyy-MM-dd", read at
/// UTC. Bad text is reported as the field that could not be read.
/// </summary>
public static class LedgerInput
{
	/// <summary>
	/// This is 86,400,000 ms.
	/// </summary>
	private const long DayMs = 24L * 60 * 60 * 1000;

	/// <summary>The answers the ledger drawer's Owner input accepts besides
	/// an id: a world's processes, lowercase.</summary>
	public static IReadOnlyList<string> WorldProcesses { get; } =
		["extraction", "transform", "consumption", "wear", "burn", "construction",
			"demolition", "kit", "admin", "correction"];

	/// <summary>
	/// The message the drawer shows for a field it could not read.
	/// </summary>
	public static AlteTor.Localization.Msg Problem(LedgerField field) =>
		field switch
		{
			LedgerField.Owner => Localization.L.Admin.Ledger.BadOwner(string.Join(", ", WorldProcesses)),
			LedgerField.Container => Localization.L.Admin.Ledger.BadId,
			LedgerField.Parent => Localization.L.Admin.Ledger.BadNumber,
			LedgerField.Window => Localization.L.Admin.Ledger.BadWindow,
			_ => Localization.L.Admin.Ledger.BadDate,
		};

	/// <summary>
	/// The filter the drawer's inputs describe, blank inputs left out — or the
	/// field it cannot read.
	/// </summary>
	public static (LedgerFilter? Filter, LedgerField? Problem)
		Filter(string owner, string asset, string container, string kinds, string from, string to,
			string parent, string command)
	{
		Guid? ownerId = null;
		string? worldOwner = null;
		string trimmedOwner = Blank(owner)!;

		if (trimmedOwner is not null)
		{
			if (Guid.TryParse(trimmedOwner, out Guid id))
			{
				ownerId = id;
			}
			else if (WorldProcesses.Contains(trimmedOwner.ToLowerInvariant()))
			{
				// Matching ignores case, and the process is stored lowercase, so "Burn" becomes
				// "burn".
				worldOwner = trimmedOwner.ToLowerInvariant();
			}
			else
			{
				return (null, LedgerField.Owner);
			}
		}

		(Guid? containerId, bool containerValid) = Id(container);
		if (!containerValid)
		{
			return (null, LedgerField.Container);
		}

		((long? fromMs, long? toMs), LedgerField? window) = Window(from, to);
		if (window is not null)
		{
			return (null, window);
		}

		long? parentId = null;
		string? parentText = Blank(parent);

		if (parentText is not null)
		{
			// NumberStyles.None rejects signs, spaces and separators. Every leading '#' is
			// stripped, so "##12" reads as 12. Zero and values beyond long fail.
			if (!long.TryParse(
				parentText.TrimStart('#'),
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out long positive)
				|| positive <= 0)
			{
				return (null, LedgerField.Parent);
			}

			parentId = positive;
		}

		// Only the first unreadable field is reported, in the order owner, container, window,
		// parent. Asset and command are only trimmed.
		return (
			new LedgerFilter(
				ownerId,
				worldOwner,
				Blank(asset),
				containerId,
				Kinds(kinds),
				fromMs,
				toMs,
				Blank(command),
				parentId),
			null);
	}

	/// <summary>
	/// The check's inputs the same way; a window given at one end only is
	/// widened to one day.
	/// </summary>
	public static (LedgerCheckRequest? Request, LedgerField? Problem)
		Check(string asset, string company, string from, string to)
	{
		(Guid? companyId, bool companyValid) = Id(company);

		if (!companyValid)
		{
			// An unreadable company is reported on the Owner field.
			return (null, LedgerField.Owner);
		}

		((long? fromMs, long? toMs), LedgerField? window) = Window(from, to);
		if (window is not null)
		{
			return (null, window);
		}

		// From only: the window is that day's midnight plus 86,400,000 ms. To only: toMs is
		// already the end of that day, so subtracting a day makes the window exactly that day.
		if (fromMs is { } start && toMs is null)
		{
			toMs = start + DayMs;
		}
		else if (fromMs is null && toMs is { } end)
		{
			fromMs = end - DayMs;
		}

		return (new LedgerCheckRequest(Blank(asset), companyId, fromMs, toMs), null);
	}

	private static string? Blank(string? text) =>
		string.IsNullOrWhiteSpace(text) ? null : text.Trim();

	private static string? Kinds(string? text)
	{
		var tokens = (text ?? "")
			.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(kind => kind.Trim())
			.Where(kind => kind.Length > 0)
			.ToList();

		// "a, b  c" becomes "a,b,c"; duplicates are kept.
		return tokens.Count == 0 ? null : string.Join(",", tokens);
	}

	private static (Guid? Id, bool Valid) Id(string? text)
	{
		string? trimmed = Blank(text);

		return trimmed is null
			? (null, true)
			: Guid.TryParse(trimmed, out Guid id) ? (id, true) : (null, false);
	}

	private static ((long? From, long? To) Window, LedgerField? Problem)
		Window(string from, string to)
	{
		var start = Day(from);
		var end = Day(to);

		// When both ends are unreadable, From is reported first.
		if (start is { } bad && !bad.Ok)
		{
			return ((null, null), LedgerField.From);
		}

		if (end is { } worse && !worse.Ok)
		{
			return ((null, null), LedgerField.To);
		}

		// The window is half-open: the end day is included up to its last
		// millisecond.
		long? fromMs = start?.Ms;
		long? toMs = end is { Ok: true } endDay ? endDay.Ms + DayMs : null;

		// The same day at both ends gives a one-day window; only a from day after the to day
		// fails.
		return fromMs is not null && toMs is not null && fromMs >= toMs
			? ((null, null), LedgerField.Window)
			: ((fromMs, toMs), null);
	}

	/// <summary>Null for blank text; ok with the UTC midnight in milliseconds
	/// for a "yyyy-MM-dd" day; not ok for a malformed day.
	/// </summary>
	private static (bool Ok, long Ms)? Day(string text)
	{
		string? trimmed = Blank(text);

		if (trimmed is null)
		{
			return null;
		}

		// The format is exact, so a single-digit month or day fails.
		return DateOnly.TryParseExact(
				trimmed,
				"yyyy-MM-dd",
				CultureInfo.InvariantCulture,
				DateTimeStyles.None,
				out DateOnly day)
			? (true, new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds())
			: (false, 0);
	}

}
