using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AlteTor.Workspace;

/// Every account's layouts together — the value behind SPEC §19.1.
/// Immutable; each change answers with a new library.
public sealed class LayoutLibrary
{
    public const int SchemaVersion = 1;
    public const int AccountLimit = 10;  // §19.7
    public const int SetupLimit = 6;     // §19.7
    public const int NameLimit = 40;     // §19.1: between 1 and 40 characters

    public static LayoutLibrary Empty { get; } = new([]);

    public IReadOnlyList<AccountLayouts> Accounts { get; }

    private LayoutLibrary(IReadOnlyList<AccountLayouts> accounts) => Accounts = accounts;

    /// Keeps the written layout for a monitor setup, replacing any kept before
    /// for the same setup, and leaves the account's named layouts alone (§4.15).
    public LayoutLibrary Keep(string account, MonitorSetup setup, WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(workspace);
        // The new entry goes first and the others keep their order, capped at SetupLimit - 1. With
        // six setups kept, a seventh drops the one kept longest ago. An entry for an equal setup
        // is replaced, not doubled.
        return With(account, layouts => layouts with
        {
            Workspaces = new[] { new SetupWorkspace(setup, workspace) }
                .Concat(layouts.Workspaces.Where(saved => !saved.Monitors.Equals(setup)).Take(SetupLimit - 1))
                .ToList(),
        });
    }

    /// The workspace kept for the saved monitor setup closest to this one, or
    /// null when none was kept for the account (§19.6).
    public WorkspaceSnapshot Current(string account, MonitorSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var layouts = Find(account);
        if (layouts is null)
        {
            return null;
        }

        var closest = MonitorSetup.Closest(setup, layouts.Workspaces.Select(saved => saved.Monitors));
        // This matches by reference, not by equality. Only the entry whose own setup object
        // Closest returned gives a workspace; otherwise the answer is null.
        return layouts.Workspaces.FirstOrDefault(saved => ReferenceEquals(saved.Monitors, closest))?.Workspace;
    }

    /// The main window of the current setup's workspace for the first account
    /// that kept one, or null when no layout was kept (§8.3).
    public SavedWindow MainWindow(MonitorSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var account = Accounts.FirstOrDefault(layouts => layouts.Workspaces.Count > 0);
        return account is null ? null : Current(account.Account, setup)?.Main;
    }

    /// The named layouts saved for the account, in the order they were saved.
    public IReadOnlyList<NamedLayout> Named(string account) => Find(account)?.Named ?? [];

    /// Saves a named layout to the account, its cameras only when `camera`
    /// (§4.15). The name is cleaned first and must be usable.
    public LayoutLibrary SaveNamed(string account, string name, WorkspaceSnapshot workspace, bool camera)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // The layout is added at the end. An empty, too long or taken name throws
        // ArgumentException.
        var clean = Usable(account, name, renaming: null);
        return With(account, layouts => layouts with
        {
            Named = layouts.Named.Concat([new NamedLayout(clean, camera, ForName(workspace, camera))]).ToList(),
        });
    }

    /// Writes a new workspace into the named layout, keeping its name and its
    /// own camera reach (§4.15).
    public LayoutLibrary Overwrite(string account, string name, WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // Whether cameras are kept follows the layout's own Camera, not the caller.
        return Change(account, name, layout => [layout with { Workspace = ForName(workspace, layout.Camera) }]);
    }

    public LayoutLibrary Rename(string account, string name, string newName)
    {
        // The new name is checked before the old one is looked up, so a bad new name throws even
        // when no layout has the old name.
        var clean = Usable(account, newName, renaming: name);
        return Change(account, name, layout => [layout with { Name = clean }]);
    }

    /// Gives a name to a copy of the layout (§4.15) — the original stays as it is.
    public LayoutLibrary Duplicate(string account, string name, string copyName)
    {
        var clean = Usable(account, copyName, renaming: null);
        // The copy is placed right after the original.
        return Change(account, name, layout => [layout, layout with { Name = clean }]);
    }

    /// <summary>
    /// This throws ArgumentException when no layout has exactly this name.
    /// </summary>
    public LayoutLibrary Delete(string account, string name) => Change(account, name, _ => []);

    /// Whether a name can be used for the account; the layout being renamed
    /// does not count as taking its own name.
    public LayoutNameProblem Check(string account, string name, string renaming = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        var clean = Clean(name);
        if (clean.Length == 0) return LayoutNameProblem.Empty;
        // Length counts text elements, not chars, so a letter with a combining mark counts once
        // toward the limit of 40.
        if (new StringInfo(clean).LengthInTextElements > NameLimit) return LayoutNameProblem.TooLong;
        // Names are compared case-insensitively, so "Plan" clashes with "plan". The layout being
        // renamed is skipped by exact match with its cleaned old name, which allows a rename that
        // only changes case.
        return Named(account).Any(layout => (renaming is null || layout.Name != Clean(renaming))
            && string.Equals(layout.Name, clean, StringComparison.OrdinalIgnoreCase))
            ? LayoutNameProblem.Taken
            : LayoutNameProblem.Usable;
    }

    /// A name cleaned for saving — control characters become spaces and both
    /// ends are cut.
    public static string Clean(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Tab and newline are control characters: "\tNight\nShift " becomes "Night Shift".
        return string.Concat(name.Select(letter => char.IsControl(letter) ? ' ' : letter)).Trim();
    }

    public LayoutLibrary KeepLast(string account, WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        return With(account, layouts => layouts with
        {
            // Closed parts are not kept.
            Last = workspace.WithoutClosed(),
        });
    }

    /// Drops the offered layout for this account, so the same offer is not met
    /// again (§4.13, SPEC §19.3). The rest of the account's layouts stay.
    public LayoutLibrary ForgetLast(string account) =>
        Find(account) is null ? this : With(account, layouts => layouts with { Last = null });

    /// The name a duplicate or saved-as copy is offered. `copyOf` turns the
    /// name into a copy of itself; this makes it fit.
    public string CopyName(string account, string name, Func<string, string> copyOf)
    {
        ArgumentNullException.ThrowIfNull(copyOf);
        var wanted = Clean(name);
        do
        {
            // copyOf runs at least once, then again on its own output for as long as the result is
            // taken.
            wanted = Clean(copyOf(wanted));
        }
        while (Check(account, wanted) == LayoutNameProblem.Taken);

        // The loop stops on any answer other than Taken, so a name that is too long reaches this
        // point.
        if (Check(account, wanted) != LayoutNameProblem.TooLong)
        {
            return wanted;
        }

        // A name that is too long is shortened until it fits, with a number
        // after it when the shortened name is taken.
        var letters = new StringInfo(wanted);
        var shortened = letters.SubstringByTextElements(0, NameLimit);
        for (var number = 2; Check(account, shortened) != LayoutNameProblem.Usable; number++)
        {
            var ending = " " + number.ToString(CultureInfo.InvariantCulture);
            // The ending's length in chars equals its text elements, since it holds only a space
            // and digits. A taken 45-element name becomes its first 38 elements plus " 2", then "
            // 3", and so on.
            shortened = letters.SubstringByTextElements(0, NameLimit - ending.Length) + ending;
        }
        return shortened;
    }

    /// The last closed workspace kept for the account, or null.
    public WorkspaceSnapshot Last(string account) => Find(account)?.Last;

    // ===== Reading and writing =====
    //
    // One JSON file (sections 19.1 to 19.7): schema version plus the existing
    // layout structures in their own documented format.

    /// The layouts as JSON text (utf-8), ready to be written.
    public string Write()
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed, which flushes it, before the buffer is read below. Reading
        // inside this block could miss pending bytes.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", SchemaVersion);
            writer.WriteStartArray("accounts");
            foreach (var account in Accounts)
            {
                writer.WriteStartObject();
                writer.WriteString("account", account.Account);
                writer.WriteStartArray("workspaces");
                foreach (var saved in account.Workspaces)
                {
                    writer.WriteStartObject();
                    writer.WriteStartArray("monitors");
                    foreach (var screen in saved.Monitors.Screens)
                    {
                        writer.WriteStartArray();
                        writer.WriteNumberValue(screen.X);
                        writer.WriteNumberValue(screen.Y);
                        writer.WriteNumberValue(screen.Width);
                        writer.WriteNumberValue(screen.Height);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndArray();
                    writer.WritePropertyName("workspace");
                    WorkspaceJson.Write(writer, saved.Workspace);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteStartArray("named");
                foreach (var layout in account.Named)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", layout.Name);
                    writer.WriteBoolean("camera", layout.Camera);
                    writer.WritePropertyName("workspace");
                    WorkspaceJson.Write(writer, layout.Workspace);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                // This is left out when null, and ReadAccount reads a missing "last" as null.
                if (account.Last is not null)
                {
                    writer.WritePropertyName("last");
                    WorkspaceJson.Write(writer, account.Last);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// Reads the text for one schema version; null when the version is not
    /// this program's or the text does not read as a layout file.
    public static LayoutLibrary Read(string text, int version)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The version is checked again inside the text, so both the given version and the file's
        // own must be 1.
        if (version != SchemaVersion)
        {
            // There is no earlier version to step up from yet.
            return null;
        }
        // A damaged or hand-edited file gives null instead of an exception. Parse errors,
        // FormatException from the checks below and InvalidOperationException from element access
        // are caught; any other exception still propagates.
        try
        {
            // Everything is copied out of the document inside this block, because its elements
            // cannot be used once it is disposed.
            using var document = JsonDocument.Parse(text);
            return ReadVersion1(document.RootElement);
        }
        catch (JsonException) { return null; }
        catch (FormatException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    private AccountLayouts Find(string account)
    {
        // A null or empty account throws, so every member that looks up an account rejects one,
        // reads included.
        ArgumentException.ThrowIfNullOrEmpty(account);
        return Accounts.FirstOrDefault(layouts => layouts.Account == account);
    }

    private LayoutLibrary With(string account, Func<AccountLayouts, AccountLayouts> change)
    {
        // An account with nothing kept yet is created here, so any change through With adds the
        // account if it is missing.
        var layouts = Find(account) ?? new AccountLayouts(account, [], [], null);
        var others = Accounts.Where(other => other.Account != account).Take(AccountLimit - 1);
        // The changed account goes to the front and the others keep their order, capped at
        // AccountLimit - 1. With ten accounts kept, changing an eleventh drops the last one.
        // Because of this order, the first account is always the one changed most recently.
        return new LayoutLibrary([change(layouts), .. others]);
    }

    /// Changes one named layout, keeping its place in the account's order.
    private LayoutLibrary Change(string account, string name, Func<NamedLayout, NamedLayout[]> change)
    {
        ArgumentNullException.ThrowIfNull(name);
        var named = Named(account);
        // This is an exact, case-sensitive match on the stored name, so a name that differs only
        // in case throws below.
        var index = named.ToList().FindIndex(layout => layout.Name == name);
        if (index < 0)
        {
            throw new ArgumentException($"No layout named '{name}'.", nameof(name));
        }

        // The change answers the replacement layouts: none deletes, one replaces, and two insert
        // the second right after the first.
        return With(account, layouts => layouts with
        {
            Named = [.. named.Take(index), .. change(named[index]), .. named.Skip(index + 1)],
        });
    }

    /// The name cleaned, if it can be used.
    private string Usable(string account, string name, string renaming)
    {
        var problem = Check(account, name, renaming);
        if (problem != LayoutNameProblem.Usable)
        {
            throw new ArgumentException($"The name cannot be used: {problem}.", nameof(name));
        }
        // The name is stored cleaned, so " My Plan" is saved as "My Plan".
        return Clean(name);
    }

    /// The parts that stay visible, with the layout's own reach applied (§4.15).
    private static WorkspaceSnapshot ForName(WorkspaceSnapshot workspace, bool camera)
    {
        var saved = workspace.WithoutClosed();
        return camera ? saved : saved.WithoutCameras();
    }

    private static LayoutLibrary ReadVersion1(JsonElement root)
    {
        Require(root.ValueKind == JsonValueKind.Object);
        Require(root.TryGetProperty("schemaVersion", out var version)
            && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var number) && number == SchemaVersion);
        var accounts = Elements(Property(root, "accounts")).Select(ReadAccount).ToList();
        // Two entries for one account reject the whole file; neither is chosen over the other.
        Require(accounts.Select(account => account.Account).Distinct().Count() == accounts.Count);
        // Only the first ten accounts are read. Write puts the most recently changed first, so the
        // oldest are the ones dropped.
        return new LayoutLibrary(accounts.Take(AccountLimit).ToList());
    }

    private static AccountLayouts ReadAccount(JsonElement element)
    {
        var account = Property(element, "account");
        Require(account.ValueKind == JsonValueKind.String);
        var name = account.GetString();
        // An empty account name rejects the file, just as Find refuses an empty account.
        Require(name.Length > 0);

        var workspaces = Elements(Property(element, "workspaces")).Select(ReadSetupWorkspace).ToList();
        // Keep never stores two equal setups, so two equal setups by MonitorSetup equality reject
        // the file.
        Require(workspaces.Select(saved => saved.Monitors).Distinct().Count() == workspaces.Count);

        // Files written before named layouts existed have no "named" section (section 19.7).
        var named = element.TryGetProperty("named", out var section)
            ? Elements(section).Select(ReadNamed).ToList()
            : [];
        // Names that differ only in case reject the file, since Check treats them as the same
        // name.
        Require(named.Select(layout => layout.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == named.Count);

        var last = element.TryGetProperty("last", out var workspace) ? ReadWorkspace(workspace) : null;

        // Setups are capped at six, keeping the first; named layouts have no cap.
        return new AccountLayouts(name, workspaces.Take(SetupLimit).ToList(), named, last);
    }

    private static SetupWorkspace ReadSetupWorkspace(JsonElement element)
    {
        var screens = Elements(Property(element, "monitors")).Select(screen =>
        {
            var numbers = Elements(screen).Select(Whole).ToList();
            // Each screen is [x, y, width, height]. Width and height must be positive, while x and
            // y may be negative.
            Require(numbers.Count == 4 && numbers[2] > 0 && numbers[3] > 0);
            return new ScreenRect(numbers[0], numbers[1], numbers[2], numbers[3]);
        }).ToList();
        return new SetupWorkspace(MonitorSetup.Of(screens), ReadWorkspace(Property(element, "workspace")));
    }

    private static NamedLayout ReadNamed(JsonElement element)
    {
        var name = Property(element, "name");
        Require(name.ValueKind == JsonValueKind.String);
        var text = name.GetString();
        // A stored name must already meet Check's rules: not empty, already cleaned, and at most
        // 40 text elements. A name with a leading space rejects the whole file.
        Require(text.Length > 0 && Clean(text) == text
            && new StringInfo(text).LengthInTextElements <= NameLimit);
        // Only JSON true or false is accepted; a string "true" or a number is a format error.
        var camera = Property(element, "camera").ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException("'camera' is not true or false."),
        };
        return new NamedLayout(text, camera, ReadWorkspace(Property(element, "workspace")));
    }

    /// <summary>
    /// A null from WorkspaceJson.Read becomes a FormatException, so Read answers null for the whole
    /// file.
    /// </summary>
    private static WorkspaceSnapshot ReadWorkspace(JsonElement element) =>
        WorkspaceJson.Read(element) ?? throw new FormatException("Not a workspace.");

    internal static JsonElement Property(JsonElement element, string name)
    {
        // A non-object element counts as a missing property, so a wrongly shaped file gives a
        // FormatException instead of an exception from JsonElement.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            throw new FormatException($"No '{name}'.");
        }
        return value;
    }

    internal static IEnumerable<JsonElement> Elements(JsonElement element)
    {
        Require(element.ValueKind == JsonValueKind.Array);
        return element.EnumerateArray().ToList();
    }

    /// <summary>
    /// TryGetInt32 rejects fractions and numbers outside int range, so 1.5 and 3000000000 both
    /// fail.
    /// </summary>
    internal static int Whole(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) ? value
            : throw new FormatException("Not a whole number.");

    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new FormatException("Not a layout file.");
        }
    }
}
