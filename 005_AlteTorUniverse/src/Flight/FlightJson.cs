/*
 * Turns parsed JSON into route and world records, checking each field's presence and JSON type as
 * it goes. ReadRoute and ReadWorld start a Node at the document root and walk down through Field,
 * Optional and Items, each step extending a dotted path such as segments[3].r0[1]. Leaf readers
 * such as Number, Text and Vector convert a value or throw an ArgumentException naming that path
 * and the problem. Tagged entries switch on their kind string, and unknown kinds, words or phase
 * names are rejected rather than defaulted. Reading stops at the first problem found.
 */
using System.Text;
using System.Text.Json;

namespace AlteTor.Universe.Flight;

public static class FlightJson
{
    /// <summary>
    /// Position here is the mapping between PhaseMode values and wire names in both directions:
    /// PhaseName indexes by the enum's value and ReadPhase casts the found index back, so the order
    /// must match the enum's.
    /// </summary>
    private static readonly string[] PhaseNames =
    [
        "prelaunch", "ascent", "parking", "escape", "turning", "accelerating",
        "flip", "braking", "charging", "cooldown", "window", "capture",
        "holdPoint", "approach", "docking", "docked", "undocking", "descent",
        "landing", "landed", "stationKeeping", "drifting",
    ];

    /// <summary>The phase's wire name.</summary>
    public static string PhaseName(PhaseMode mode) =>
        (uint)mode < PhaseNames.Length ? PhaseNames[(int)mode]
            : throw new ArgumentOutOfRangeException(nameof(mode), mode, "No such phase.");

    /// <summary>
    /// Fields are read in argument order, so a document with several faults reports the first of
    /// them in this order.
    /// </summary>
    public static ShipRoute ReadRoute(JsonElement json)
    {
        // An empty path makes errors at the root read "the document ..." and child paths start
        // bare, as "shipId" rather than ".shipId".
        var node = new Node(json, "");
        return new ShipRoute(
            node.Field("shipId").Text(),
            node.Field("version").Integer(),
            node.Field("specVersion").Integer(),
            node.Field("dataVersion").Text(),
            node.Field("validFromUt").Number(),
            node.Field("validToUt").NullableNumber(),
            ReadCriterion(node.Field("criterion")),
            node.Field("system").Text(),
            ReadFlight(node.Field("flight")),
            node.Field("segments").Items(ReadSegment),
            node.Field("attitude").Items(ReadAttitude),
            node.Field("masses").Items(ReadMass),
            node.Field("events").Items(ReadEvent),
            node.Field("phases").Items(ReadPhase));
    }

    public static WorldData ReadWorld(JsonElement json)
    {
        var node = new Node(json, "");
        // Each shapes entry pairs an id with a nested shape object that is read like a standalone
        // shape.
        return new WorldData(
            node.Field("systems").Items(ReadSystem),
            node.Field("bodies").Items(ReadBody),
            node.Field("stations").Items(ReadStation),
            node.Field("shapes").Items(s => new ShapeData(s.Field("id").Text(), ReadShape(s.Field("shape")))));
    }

    /// <summary>
    /// Public entry for a lone shape document; paths in its errors start at that document's root.
    /// </summary>
    public static KnotShape ReadShape(JsonElement json) => ReadShape(new Node(json, ""));

    private static KnotShape ReadShape(Node node) =>
        new(node.Field("spacing").Number(), node.Field("knots").Items(ReadKnot));

    private static Knot ReadKnot(Node node)
    {
        // Each knot is a flat array of exactly ten numbers: three consecutive vectors, then one
        // scalar.
        double[] six = node.Numbers(10);
        return new Knot(new Double3(six[0], six[1], six[2]), new Double3(six[3], six[4], six[5]),
            new Double3(six[6], six[7], six[8]), six[9]);
    }

    private static FlightNumbers ReadFlight(Node node) => new(
        node.Field("thrust").Number(),
        node.Field("ve").Number(),
        node.Field("crewCap").Number(),
        node.Field("omega").Number(),
        node.Field("alpha").Number());

    private static PathSegment ReadSegment(Node node)
    {
        string kind = node.Field("kind").Text();
        // A jump carries t, not t0 and t1, so it is handled before the shared times are read.
        if (kind == "jump")
        {
            double t = node.Field("t").Number();
            string from = node.Field("fromSystem").Text();
            string to = node.Field("toSystem").Text();
            Double3 p0 = node.Field("from").Vector();
            return new JumpSegment(t, from, to, p0, node.Field("to").Vector());
        }

        double t0 = node.Field("t0").Number();
        // t1 may be null here for open-ended kinds; torch, hold, proximity and knots read t1 again
        // with Number, which rejects null, so those kinds need an end time.
        double? t1 = node.Field("t1").NullableNumber();
        return kind switch
        {
            "attached" => new AttachedSegment(t0, t1, node.Field("body").Text(),
                node.Field("lat").Number(), node.Field("lon").Number(), node.Field("heading").Number()),
            "docked" => new DockedSegment(t0, t1, node.Field("station").Text(), node.Field("port").Integer()),
            "knots" => ReadKnots(node, t0),
            "circular" => new CircularSegment(t0, t1, node.Field("frame").Text(), new CircularOrbit(
                node.Field("radius").Number(), node.Field("normal").Vector(), node.Field("ref").Vector(),
                node.Field("mu").Number())),
            "kepler" => new KeplerSegment(t0, t1, node.Field("frame").Text(), node.Field("r0").Vector(),
                node.Field("v0").Vector(), node.Field("mu").Number()),
            "torch" => new TorchSegment(t0, node.Field("t1").Number(), new TorchLeg(
                node.Field("r0").Vector(), node.Field("v0").Vector(), node.Field("u").Vector(),
                node.Field("cPerp").Vector(), node.Field("A").Number(), node.Field("t1b").Number(),
                node.Field("tc").Number(), node.Field("t2b").Number()), node.Field("fallback").Flag(),
                node.Field("displayFrames").Items(entry => new DisplayFrame(entry.Field("fromUt").Number(),
                    entry.Field("body").Text()))),
            "hold" => new HoldSegment(t0, node.Field("t1").Number(), FrameRef.Parse(node.Field("frame").Text()),
                node.Field("offset").Vector(), ReadPurpose(node.Field("purpose")),
                node.Optional("chargeFromUt") is { } fromCharge ? fromCharge.Number() : null),
            "proximity" => new ProximitySegment(t0, node.Field("t1").Number(), node.Field("station").Text(),
                node.Field("port").Integer(), new ProximityProfile(ReadProximityKind(node.Field("profile")),
                    node.Field("params").Items(value => value.Number()))),
            "stationKeep" => new StationKeepSegment(t0, t1, node.Field("body").Text(), node.Field("offset").Vector()),
            _ => throw node.Field("kind").Bad($"is \"{kind}\", not a path segment")
        };
    }

    private static PathSegment ReadKnots(Node node, double t0)
    {
        Double3[] basis = node.Field("basis").Items(axis => axis.Vector());
        // The basis is read as a list of any length first, so a wrong count gets this specific
        // message instead of a generic one.
        if (basis.Length != 3)
        {
            throw node.Field("basis").Bad("is not three axes");
        }

        return new KnotsSegment(t0, node.Field("t1").Number(), node.Field("frame").Text(), node.Field("shape").Text(),
            new Basis(basis[0], basis[1], basis[2]), node.Field("tShape0").Number());
    }

    private static AttitudeSegment ReadAttitude(Node node)
    {
        string kind = node.Field("kind").Text();
        // t0 and t1 are read before the kind is checked, so an entry with an unknown kind and no
        // t0 reports the missing t0.
        double t0 = node.Field("t0").Number();
        double? t1 = node.Field("t1").NullableNumber();
        switch (kind)
        {
            case "hold":
                return new AttitudeHold(t0, t1, node.Field("nose").Vector(), node.Field("up").Vector(),
                    FrameRef.Parse(node.Field("frame").Text()));
            case "slew":
                // A slew needs a finite end, so t1 is reread as a required number.
                return new AttitudeSlew(t0, node.Field("t1").Number(), ReadAttitudePair(node.Field("from")),
                    ReadAttitudePair(node.Field("to")), node.Field("omega").Number(), node.Field("alpha").Number());
        }

        if (kind != "track")
        {
            throw node.Field("kind").Bad($"is \"{kind}\", not an attitude segment");
        }

        // ref and ascent are optional; either may be absent or null and then passes as null,
        // whatever the nose and up modes ask for.
        return new AttitudeTrack(t0, t1, ReadTrackNose(node.Field("nose")), ReadTrackUp(node.Field("up")),
            node.Optional("ref") is { } reference ? reference.Vector() : null,
            node.Optional("ascent") is not { } ascent ? null :
                new AscentUp(ascent.Field("normal").Vector(), ascent.Field("phiPad").Number(),
                    ascent.Field("rollT0").NullableNumber()));
    }

    private static Attitude ReadAttitudePair(Node node) => new(node.Field("nose").Vector(), node.Field("up").Vector());

    private static RouteMass ReadMass(Node node) => new(node.Field("t").Number(), new ShipMasses(
        node.Field("total").Number(), node.Field("prop").Number(), node.Field("jumpFuel").Number()));

    private static RouteEvent ReadEvent(Node node)
    {
        // The kind node is kept so the error names its own path, not the event's.
        Node kindNode = node.Field("kind");
        return new RouteEvent(node.Field("t").Number(), kindNode.Text() switch
        {
            "departed" => RouteEventKind.Departed,
            "jumped" => RouteEventKind.Jumped,
            "arrived" => RouteEventKind.Arrived,
            var other => throw kindNode.Bad($"is \"{other}\", not an event")
        });
    }

    private static RoutePhase ReadPhase(Node node)
    {
        Node modeNode = node.Field("mode");
        // The wire name is looked up by position in PhaseNames; the found index becomes the enum
        // value.
        int at = Array.IndexOf(PhaseNames, modeNode.Text());
        if (at < 0)
        {
            throw modeNode.Bad($"is \"{modeNode.Text()}\", not a phase");
        }

        return new RoutePhase(node.Field("t0").Number(), node.Field("t1").NullableNumber(), (PhaseMode)at);
    }

    private static Criterion ReadCriterion(Node node) => node.Text() switch
    {
        "least_time" => Criterion.LeastTime,
        "least_fuel" => Criterion.LeastFuel,
        var other => throw node.Bad($"is \"{other}\", not a criterion")
    };

    private static HoldPurpose ReadPurpose(Node node) => node.Text() switch
    {
        "charge" => HoldPurpose.Charge,
        "cooldown" => HoldPurpose.Cooldown,
        "window" => HoldPurpose.Window,
        "holdPoint" => HoldPurpose.HoldPoint,
        "departurePoint" => HoldPurpose.DeparturePoint,
        var other => throw node.Bad($"is \"{other}\", not a hold's purpose")
    };

    private static ProximityKind ReadProximityKind(Node node) => node.Text() switch
    {
        "arrival" => ProximityKind.Arrival,
        "departure" => ProximityKind.Departure,
        var other => throw node.Bad($"is \"{other}\", not a proximity profile")
    };

    private static TrackNose ReadTrackNose(Node node) => node.Text() switch
    {
        "thrust" => TrackNose.Thrust,
        "knots" => TrackNose.Knots,
        "prograde" => TrackNose.Prograde,
        "retrograde" => TrackNose.Retrograde,
        var other => throw node.Bad($"is \"{other}\", not a track's nose")
    };

    private static TrackUp ReadTrackUp(Node node) => node.Text() switch
    {
        "radialOut" => TrackUp.RadialOut,
        "ref" => TrackUp.Ref,
        "ascent" => TrackUp.Ascent,
        var other => throw node.Bad($"is \"{other}\", not a track's up")
    };

    private static SystemData ReadSystem(Node node) => new(
        node.Field("id").Text(), node.Field("star").Text(), node.Field("gravity").Items(body => body.Text()));

    private static BodyData ReadBody(Node node)
    {
        Node spin = node.Field("spin");
        Node orbit = node.Field("orbit");
        // orbit must be present but may be null, giving a body with no orbit; spin is always
        // required.
        return new BodyData(
            node.Field("id").Text(),
            node.Field("mu").Number(),
            node.Field("radius").Number(),
            node.Field("parent").NullableText(),
            orbit.IsNull ? null : ReadCircle(orbit),
            new SpinData(spin.Field("axis").Vector(), spin.Field("x0").Vector(), spin.Field("period").Number()));
    }

    private static StationData ReadStation(Node node) => new(
        node.Field("id").Text(),
        node.Field("body").Text(),
        ReadCircle(node.Field("orbit")),
        node.Field("ports").Items(port => port.Vector()));

    private static CircleData ReadCircle(Node node) => new(
        node.Field("radius").Number(), node.Field("normal").Vector(), node.Field("ref").Vector());

    /// <summary>Validation names each problem's path, so a missing or wrongly typed field reports where it is.</summary>
    private readonly record struct Node(JsonElement Element, string Path)
    {
        /// <summary>
        /// A missing field is never null here; Field throws before one could be made.
        /// </summary>
        public bool IsNull => Element.ValueKind == JsonValueKind.Null;

        public Node Field(string name)
        {
            string path = Join(name);
            // Checked before the lookup so that asking a field of an array or number reports the
            // parent as not an object.
            if (Element.ValueKind != JsonValueKind.Object)
            {
                throw Bad("is not an object");
            }

            if (!Element.TryGetProperty(name, out JsonElement child))
            {
                // The missing child gets a default element only to carry its path into the
                // message.
                throw new Node(default, path).Bad("is missing");
            }

            return new Node(child, path);
        }

        /// <summary>
        /// Returns null when the parent is not an object, the field is absent, or its value is JSON
        /// null; Field would throw on the first two.
        /// </summary>
        public Node? Optional(string name) =>
            Element.ValueKind == JsonValueKind.Object && Element.TryGetProperty(name, out JsonElement child) &&
            child.ValueKind != JsonValueKind.Null
                ? new Node(child, Join(name))
                : null;

        public double Number() => Element.ValueKind == JsonValueKind.Number
            ? Element.GetDouble()
            : throw Bad("is not a number");

        public double? NullableNumber() => IsNull ? null : Number();

        /// <summary>
        /// TryGetInt32 fails for fractions and values outside int, so 1.5 or 3e9 are rejected as
        /// not an integer.
        /// </summary>
        public int Integer() => Element.ValueKind == JsonValueKind.Number && Element.TryGetInt32(out int value)
            ? value
            : throw Bad("is not an integer");

        public string Text() => Element.ValueKind == JsonValueKind.String
            ? Element.GetString() ?? ""
            : throw Bad("is not a string");

        public string? NullableText() => IsNull ? null : Text();

        /// <summary>
        /// Only JSON true and false count; strings like "true" and numbers are rejected.
        /// </summary>
        public bool Flag() => Element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Bad("is not true or false")
        };

        public Double3 Vector()
        {
            double[] three = Numbers(3);
            return new Double3(three[0], three[1], three[2]);
        }

        public double[] Numbers(int count)
        {
            // The length must match exactly, so a vector with two or four entries fails here
            // before any element is read.
            if (Element.ValueKind != JsonValueKind.Array || Element.GetArrayLength() != count)
            {
                throw Bad($"is not {count} numbers");
            }

            double[] values = new double[count];
            for (int i = 0; i < count; i++)
            {
                // Each element gets its own indexed path, so a bad entry reports as e.g. from[1]
                // is not a number.
                values[i] = new Node(Element[i], $"{Path}[{i}]").Number();
            }

            return values;
        }

        public T[] Items<T>(Func<Node, T> read)
        {
            if (Element.ValueKind != JsonValueKind.Array)
            {
                throw Bad("is not an array");
            }

            T[] items = new T[Element.GetArrayLength()];
            for (int i = 0; i < items.Length; i++)
            {
                // The reader gets a node whose path carries the index, so errors deep inside an
                // item name it, as phases[4].mode.
                items[i] = read(new Node(Element[i], $"{Path}[{i}]"));
            }

            return items;
        }

        /// <summary>
        /// Builds the exception but does not throw it; every caller writes throw Bad(...).
        /// </summary>
        public ArgumentException Bad(string problem) => new((Path.Length == 0 ? "the document" : Path) + " " + problem);

        /// <summary>
        /// Example: Path "segments[0]" and name "kind" give "segments[0].kind"; at the root,
        /// "shipId" stays "shipId".
        /// </summary>
        private string Join(string name) => Path.Length == 0 ? name : Path + "." + name;
    }
}
