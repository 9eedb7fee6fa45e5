namespace AlteTor.Realtime;

// What one recv produces. Pure: no socket, no clock.
//
// The payload stays a value: a JSON element, carried alongside the typed event.
public abstract record RealtimeOutcome
{
    /// <summary>
    /// Only the nested records can derive, so a switch over these seven cases is complete.
    /// </summary>
    private RealtimeOutcome()
    {
    }

    /// <summary>
    /// True when this outcome ends the current connection; whether to reconnect depends on the
    /// kind, not on this flag.
    /// </summary>
    public abstract bool IsTerminal { get; }

    // The interval, timeout and max payload the window opened with.
    public sealed record Opened(TimeSpan PingInterval, TimeSpan PingTimeout, int MaxPayload) : RealtimeOutcome
    {
        public override bool IsTerminal => false;
    }

    public sealed record Accepted(string Sid) : RealtimeOutcome
    {
        public override bool IsTerminal => false;
    }

    // 4409: the connect is turned away, carrying the versions that would have been accepted.
    // It is terminal: retrying it does not help.
    public sealed record Refused(string Code, string RequiredVersion, string LatestVersion, string Message) : RealtimeOutcome
    {
        public override bool IsTerminal => true;
    }

    // One fact. Name, payload, and the typed value it matched.
    public sealed record Event(string Name, System.Text.Json.JsonElement Payload, ServerEvent Typed) : RealtimeOutcome
    {
        public override bool IsTerminal => false;
    }

    // 1000: deliberate. No reconnect.
    public sealed record ServerDisconnect : RealtimeOutcome
    {
        public override bool IsTerminal => true;
    }

    // 1001, 1006, 1011: unexpected. Reconnect is the right answer.
    public sealed record TransportLost(string Reason) : RealtimeOutcome
    {
        /// <summary>
        /// Terminal for this socket only; a reconnect opens a fresh connection.
        /// </summary>
        public override bool IsTerminal => true;
    }

    // A frame this client does not accept.
    public sealed record ProtocolError(string Reason) : RealtimeOutcome
    {
        public override bool IsTerminal => true;
    }
}
