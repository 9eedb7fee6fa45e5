using AlteTor.App.GameData;
using AlteTor.Domain;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>
/// The catalog of inner panel kinds. It holds the closed set of kind names
/// a group tab can name, each with its icon and About text. It builds addresses as domain
/// <see cref="PanelAddress"/> values and reads them back. It gives each address its title and
/// kind name, and the entities each panel's data follows.
/// <para>
/// This is pure, Avalonia-free logic the tests cover on its own.
/// </para>
/// </summary>
public static partial class PanelCatalog
{
    /// <summary>Window-level attention list panel kind, from ordinary navigation.</summary>
    public const string Attention = "attention";
    /// <summary>Stages, archived, draft and public, as one list.</summary>
    public const string StageList = "stage.list";
    /// <summary>One panel listing the server's notices.</summary>
    public const string Notifications = "notifications";
    /// <summary>The keyboard shortcuts help panel.</summary>
    public const string Shortcuts = "help.shortcuts";
    /// <summary>A body page about one body of a system, held by catalogue code.</summary>
    public const string Body = "body";
    /// <summary>A system page for one system, held by its stable code.</summary>
    public const string System = "system";
    /// <summary>Global settings, on one section per address.</summary>
    public const string Settings = "settings";
    /// <summary>
    /// Each kind constant is the type segment of its addresses. Kinds and the switches below key on
    /// the same strings, so renaming one changes every stored address of that kind.
    /// </summary>
    public const string FeedbackNew = "feedback.new";
    public const string FeedbackMine = "feedback.mine";
    public const string Feedback = "feedback";
    public const string Premium = "premium";
    public const string Roadmap = "roadmap";
    public const string Company = "company";
    public const string CompanyNew = "company.new";
    public const string Encyclopedia = "encyclopedia";
    public const string Branches = "branches";
    public const string Catalog = "catalog";
    public const string Planner = "planner";
    public const string AdminHome = "admin.home";
    public const string AdminAudit = "admin.audit";
    public const string AdminStaff = "admin.staff";
    public const string AdminFeedback = "admin.feedback";
    public const string AdminData = "admin.data";
    public const string AdminReleases = "admin.releases";
    public const string AdminAnnouncements = "admin.announcements";
    public const string AdminRoadmap = "admin.roadmap";
    public const string AdminStatus = "admin.status";
    public const string AdminMaintenance = "admin.maintenance";
    public const string AdminLedger = "admin.ledger";
    public const string AdminLedgerCheck = "admin.ledger.check";
    public const string AdminGrants = "admin.grants";
    public const string AdminTransparency = "admin.transparency";
    public const string Transparency = "transparency";
    public const string AdminPayments = "admin.payments";

    /// <summary>
    /// The general argument-free kinds' names, in the order they are offered.
    /// </summary>
    public static IReadOnlyList<string> ByName { get; } =
        [Notifications, Attention, StageList, Shortcuts, Roadmap, Branches, Catalog, Transparency, Planner];

    /// <summary>The argument-free admin kinds, in the order they are offered.</summary>
    public static IReadOnlyList<string> AdminByName { get; } =
        [AdminHome, AdminAudit, AdminStaff, AdminData, AdminReleases, AdminAnnouncements,
         AdminRoadmap, AdminStatus, AdminMaintenance, AdminLedger, AdminLedgerCheck, AdminGrants,
         AdminTransparency, AdminPayments];

    /// <summary>
    /// Every entry is marked available, so an address becomes unavailable only through KindOf's
    /// fallback. Lookups are ordinal: a type that differs only in case is not a known kind. A kind
    /// added here also needs an arm in Title, or its available tabs read the Unavailable title.
    /// </summary>
    private static readonly Dictionary<string, PanelKind> Kinds = new(StringComparer.Ordinal)
    {
        [Attention] = new(Attention, PanelIcon.Attention, L.Panels.Attention.About, true),
        [StageList] = new(StageList, PanelIcon.List, L.Panels.StageList.About, true),
        [Notifications] = new(Notifications, PanelIcon.Bell, L.Panels.Notifications.About, true),
        [Shortcuts] = new(Shortcuts, PanelIcon.Keyboard, L.Panels.Shortcuts.About, true),
        [Body] = new(Body, PanelIcon.Planet, L.Panels.Body.About, true),
        [System] = new(System, PanelIcon.Star, L.Panels.System.About, true),
        [Settings] = new(Settings, PanelIcon.Settings, L.Panels.Settings.About, true),
        [Roadmap] = new(Roadmap, PanelIcon.List, L.Panels.Roadmap.About, true),
        [FeedbackNew] = new(FeedbackNew, PanelIcon.Feedback, L.Feedback.Form.About, true),
        [FeedbackMine] = new(FeedbackMine, PanelIcon.Feedback, L.Feedback.Mine.About, true),
        [Feedback] = new(Feedback, PanelIcon.Feedback, L.Feedback.Detail.About, true),
        [Premium] = new(Premium, PanelIcon.Star, L.Premium.About, true),
        [Branches] = new(Branches, PanelIcon.List, L.Branches.About, true),
        [Catalog] = new(Catalog, PanelIcon.List, L.Catalog.About, true),
        [Company] = new(Company, PanelIcon.List, L.Company.About, true),
        [CompanyNew] = new(CompanyNew, PanelIcon.List, L.Company.New.About, true),
        [Planner] = new(Planner, PanelIcon.List, L.Planner.About, true),
        [AdminHome] = new(AdminHome, PanelIcon.List, L.Admin.Home.About, true),
        [AdminAudit] = new(AdminAudit, PanelIcon.List, L.Admin.Audit.About, true),
        [AdminStaff] = new(AdminStaff, PanelIcon.List, L.Admin.Staff.About, true),
        [AdminFeedback] = new(AdminFeedback, PanelIcon.Feedback, L.Admin.Feedback.About, true),
        [AdminData] = new(AdminData, PanelIcon.List, L.Admin.Data.About, true),
        [AdminReleases] = new(AdminReleases, PanelIcon.List, L.Admin.Releases.About, true),
        [AdminAnnouncements] = new(AdminAnnouncements, PanelIcon.List, L.Admin.Announcements.About, true),
        [AdminRoadmap] = new(AdminRoadmap, PanelIcon.List, L.Admin.Roadmap.About, true),
        [AdminStatus] = new(AdminStatus, PanelIcon.List, L.Admin.Status.About, true),
        [AdminMaintenance] = new(AdminMaintenance, PanelIcon.List, L.Admin.Maintenance.About, true),
        [AdminLedger] = new(AdminLedger, PanelIcon.List, L.Admin.Ledger.About, true),
        [AdminLedgerCheck] = new(AdminLedgerCheck, PanelIcon.List, L.Admin.LedgerCheck.About, true),
        [AdminGrants] = new(AdminGrants, PanelIcon.List, L.Admin.Grants.About, true),
        [AdminTransparency] = new(AdminTransparency, PanelIcon.List, L.Admin.Transparency.About, true),
        [Transparency] = new(Transparency, PanelIcon.List, L.Panels.Transparency.About, true),
        [AdminPayments] = new(AdminPayments, PanelIcon.List, L.Admin.Payments.About, true),
    };

    /// <summary>The entities an open payload's tab follows: systems for the system
    /// panel, bodies for the body panel, and both, showing everything, for the stage list.</summary>
    private static readonly PanelFollow SystemFollows = new(new HashSet<EntityKind> { EntityKind.System },
        false);
    /// <summary>
    /// Built once; Follows hands the same instance to every address of the kind.
    /// </summary>
    private static readonly PanelFollow BodyFollows = new(new HashSet<EntityKind> { EntityKind.Body },
        false);
    private static readonly PanelFollow StageListFollows = new(new HashSet<EntityKind> { EntityKind.System, EntityKind.Body },
        true);

    /// <summary>
    /// Whether this kind is offered at all, and the icon it is tabbed under when offered. An address
    /// whose arguments the kind does not parse is <b>not</b> available.
    /// </summary>
    /// <exception cref="ArgumentNullException">When <paramref name="address"/> is null.</exception>
    public static PanelKind KindOf(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // HasArguments runs only once the type is a known kind. If either check fails, the
        // fallback keeps the address's own type as its name, with the Unavailable icon and body.
        return Kinds.TryGetValue(address.Type, out var kind) && HasArguments(address)
            ? kind : new PanelKind(address.Type, PanelIcon.Unavailable, L.Panels.Unavailable.Body, false);
    }

    /// <summary>The localized name an address's tab opens with: the title of an
    /// available panel, or the generic "Unavailable" title for a kind that names no page or an
    /// address that does not parse.
    /// </summary>
    /// <exception cref="ArgumentNullException">When <paramref name="address"/> is null.</exception>
    public static Msg Title(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Checking availability first means the Body and System arms below read Args[0] only on an
        // address whose arguments KindOf accepted.
        if (!KindOf(address).Available)
        {
            return L.Panels.Unavailable.Title;
        }

        // Only Body passes its argument through CodeOf; System shows its code as given. The
        // default arm is reached only by a kind in Kinds that has no arm here.
        return address.Type switch
        {
            Attention => L.Panels.Attention.Title,
            StageList => L.Panels.StageList.Title,
            Notifications => L.Panels.Notifications.Title,
            Shortcuts => L.Panels.Shortcuts.Title,
            Body => L.Panels.Body.Title(CodeOf(address.Args[0])),
            System => L.Panels.System.Title(address.Args[0]),
            Settings => L.Panels.Settings.Title,
            Roadmap => L.Panels.Roadmap.Title,
            FeedbackNew => L.Feedback.Form.Title,
            FeedbackMine => L.Feedback.Mine.Title,
            Feedback => L.Feedback.Detail.Title,
            Premium => L.Premium.Title,
            Branches => L.Branches.Title,
            Catalog => L.Catalog.Title,
            Company => L.Company.Title,
            CompanyNew => L.Company.New.Title,
            Planner => L.Planner.Title,
            AdminHome => L.Admin.Home.Title,
            AdminAudit => L.Admin.Audit.Title,
            AdminStaff => L.Admin.Staff.Title,
            AdminFeedback => L.Admin.Feedback.Title,
            AdminData => L.Admin.Data.Title,
            AdminReleases => L.Admin.Releases.Title,
            AdminAnnouncements => L.Admin.Announcements.Title,
            AdminRoadmap => L.Admin.Roadmap.Title,
            AdminStatus => L.Admin.Status.Title,
            AdminMaintenance => L.Admin.Maintenance.Title,
            AdminLedger => L.Admin.Ledger.Title,
            AdminLedgerCheck => L.Admin.LedgerCheck.Title,
            AdminGrants => L.Admin.Grants.Title,
            AdminTransparency => L.Admin.Transparency.Title,
            Transparency => L.Panels.Transparency.Title,
            AdminPayments => L.Admin.Payments.Title,
            _ => L.Panels.Unavailable.Title
        };
    }

    /// <summary>
    /// The localized name of an address's kind, for a tab's hover card. An unavailable
    /// address reads the generic "Unavailable" title.
    /// </summary>
    public static Msg KindName(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Same gate as Title, so a hover card never names a kind whose tab reads Unavailable.
        if (!KindOf(address).Available)
        {
            return L.Panels.Unavailable.Title;
        }

        // Body and System get a plain kind name because their titles carry the code; every other
        // kind's name is its title.
        return address.Type switch
        {
            Body => L.Panels.Body.Kind,
            System => L.Panels.System.Kind,
            _ => Title(address)
        };
    }

    /// <summary>An address argument's display code. A code with more than one dash
    /// reads with its last dash as a space. A code with one dash or none stays as it is.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="arg"/> is null.</exception>
    public static string CodeOf(string arg)
    {
        ArgumentNullException.ThrowIfNull(arg);
        // For example "ab-cd-12" has dashes at 2 and 5, so it reads "ab-cd 12"; "ab-12" has one
        // dash and stays. A lone leading dash, as in "-x", also leaves the code as it is.
        var dash = arg.LastIndexOf('-');
        return dash > 0 && arg.IndexOf('-', StringComparison.Ordinal) != dash
            ? $"{arg[..dash]} {arg[(dash + 1)..]}"
            : arg;
    }

    /// <summary>A body page address for one body, held by its catalogue code.</summary>
    public static PanelAddress BodyAddress(string addressArg) =>
        PanelAddress.Create(Body, [addressArg]);

    /// <summary>A system page address for one system, held by its stable code.</summary>
    public static PanelAddress SystemAddress(string code) =>
        PanelAddress.Create(System, [code]);

    /// <summary>The settings page address (<c>settings/{section}</c>) for the section
    /// a settings page lands on.</summary>
    public static PanelAddress SettingsAddress(string section) =>
        PanelAddress.Create(Settings, [section]);

    /// <summary>A catalog page address for one catalogue entry: the flat
    /// <c>catalog/{kind}/{id}</c> shape, or null when that text does not parse into exactly
    /// two arguments.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="entry"/> is null.</exception>
    public static PanelAddress CatalogAddress(CatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The entry goes through the same parser as any typed address. An Id that fails to parse,
        // or parses into extra arguments, gives null rather than a malformed address. Callers must
        // check for null despite the non-nullable return type.
        return PanelAddress.TryParse($"{Catalog}/{CatalogKindArg(entry.Kind)}/{entry.Id}",
                   out var address) && address.Args.Count == 2
            ? address
            : null!;
    }

    /// <summary>The catalog entry a catalog page addresses, or null for any address not
    /// carrying a catalog entry.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="address"/> is null.</exception>
    public static CatalogEntry CatalogEntryOf(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // The mirror of CatalogAddress: exactly two arguments, the first one of the three kind
        // words, the second taken as the Id unchanged.
        return address.Type == Catalog && address.Args.Count == 2
            && CatalogKindOf(address.Args[0]) is { } kind
                ? new CatalogEntry(kind, address.Args[1])
                : null!;
    }

    /// <summary>Whether an address is an available settings page.</summary>
    public static bool IsSettings(PanelAddress address) =>
        address.Type == Settings && KindOf(address).Available;

    /// <summary>A catalog entry kind's address argument.</summary>
    private static string CatalogKindArg(CatalogEntryKind kind) => kind switch
    {
        CatalogEntryKind.Item => "item",
        CatalogEntryKind.Recipe => "recipe",
        _ => "building"
    };

    /// <summary>
    /// The entities an open payload's tab follows: nothing for the
    /// account-global panels, systems for the system panel, bodies for the body
    /// panel, and both for the stage list.
    /// </summary>
    /// <exception cref="ArgumentNullException">When <paramref name="address"/> is null.</exception>
    public static PanelFollow Follows(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // An unavailable address follows nothing, the same as the account-global panels.
        if (!KindOf(address).Available)
        {
            return PanelFollow.Nothing;
        }

        return address.Type switch
        {
            System => SystemFollows,
            Body => BodyFollows,
            StageList => StageListFollows,
            _ => PanelFollow.Nothing
        };
    }

    /// <summary>
    /// The single entity an open payload identifies: the one system
    /// or body a system or body panel addresses, or null for the other panels and unavailable
    /// payloads. Read from the address's own arguments.
    /// </summary>
    /// <exception cref="ArgumentNullException">When <paramref name="address"/> is null.</exception>
    public static EntityRef? EntityOf(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // As in Title, the availability check is what lets the arms below read Args[0].
        if (!KindOf(address).Available)
        {
            return null;
        }

        return address.Type switch
        {
            System => new EntityRef(EntityKind.System, address.Args[0]),
            Body => new EntityRef(EntityKind.Body, address.Args[0]),
            _ => null
        };
    }

    /// <summary>
    /// The panel address naming one entity, for the tab that identifies it. The inverse of
    /// <see cref="EntityOf"/> for the two kinds that name an entity; any other kind has no panel of
    /// its own, so the result is null.
    /// </summary>
    public static PanelAddress AddressOf(EntityRef entity)
    {
        // The Id is not checked here. When KindOf rejects it the address is unavailable and
        // EntityOf gives null for it, so the inverse holds only for ids the kind accepts.
        return entity.Kind switch
        {
            EntityKind.System => SystemAddress(entity.Id),
            EntityKind.Body => BodyAddress(entity.Id),
            _ => null!
        };
    }

    /// <summary>The closed set of catalogue entry kinds a catalog address's first argument can
    /// hold; null for any other segment.</summary>
    private static CatalogEntryKind? CatalogKindOf(string arg) => arg switch
    {
        "item" => CatalogEntryKind.Item,
        "recipe" => CatalogEntryKind.Recipe,
        "building" => CatalogEntryKind.Building,
        _ => null
    };
}
