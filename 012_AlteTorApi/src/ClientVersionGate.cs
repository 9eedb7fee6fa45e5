using System.Text.Json;

using AlteTor.Core;
using AlteTor.Core.Logging;

namespace AlteTor.Api;

/// <summary>
/// Porta da recusa de versão: quando o servidor recusa um cliente
/// desatualizado, a recusa cai nesta porta e é entregue ao ciclo de jogo.
/// </summary>
/// <remarks>
/// <b>O contrato.</b> Uma recusa HTTP 426 com o corpo
/// <c>{"code": "CLIENT_OUTDATED", "requiredVersion": "…", "latestVersion": "…"}</c>;
/// <c>latestVersion</c> é opcional.
/// </remarks>
public sealed class ClientVersionGate
{
    private readonly IMainThread _main;
    private readonly ClientLog _log;

    /// <summary>
    /// Liga a porta à versão deste cliente e ao despacho para o ciclo de
    /// jogo. A versão não pode ser vazia.
    /// </summary>
    public ClientVersionGate(string clientVersion, IMainThread main, ClientLog log)
    {
        ArgumentException.ThrowIfNullOrEmpty(clientVersion);
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(log);

        ClientVersion = clientVersion;
        _main = main;
        _log = log;
    }

    /// <summary>Versão deste cliente.</summary>
    public string ClientVersion { get; }

    /// <summary>
    /// Dispara <b>no ciclo de jogo</b> quando a recusa pede uma versão que
    /// este cliente não cumpre.
    /// </summary>
    public event Action<ClientOutdated>? Outdated;

    /// <summary>
    /// Sabe o que uma resposta com este estado pede. Sem corpo, ou com um que
    /// não abre, não há mais do que isto.
    /// </summary>
    public static RefusalAction Decide(string body, string clientVersion)
        => Read(body) is { } refusal && MustUpdate(refusal.RequiredVersion, clientVersion)
            ? RefusalAction.Update
            : RefusalAction.Ignore;

    /// <summary>A forma usual, para quem só entregou a resposta.</summary>
    public void Report(string body)
    {
        if (Read(body) is not { } refusal)
        {
            _log.Warning("version-gate", "An HTTP 426 without a refusal of the version gate.");
            return;
        }

        Report(refusal);
    }

    /// <summary>
    /// Entrega uma recusa já conhecida. Uma recusa cuja versão obrigatória
    /// não é mais nova que a deste cliente fica só no registo.
    /// </summary>
    public void Report(ClientOutdated refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);

        if (!MustUpdate(refusal.RequiredVersion, ClientVersion))
        {
            _log.Warning("version-gate", $"Ignoring CLIENT_OUTDATED: required {refusal.RequiredVersion} is not newer than {ClientVersion}.");
            return;
        }

        // The event is read when the posted action runs on the game loop, so handlers attached
        // after this call but before the dispatch still receive the refusal.
        _main.Post(() => Outdated?.Invoke(refusal));
    }

    /// <summary>
    /// A version that fails to parse counts as needing an update. A refusal is ignored only when
    /// the required version parses and is not newer than the client's; for example, required 1.4.0
    /// against client 1.4.0 compares 0.
    /// </summary>
    private static bool MustUpdate(string requiredVersion, string clientVersion)
        => SemVer.Parse(requiredVersion) is not { } required
            || SemVer.Parse(clientVersion) is not { } current
            || SemVer.Compare(required, current) > 0;

    private static ClientOutdated? Read(string body)
    {
        // Empty or blank bodies are not refusals and skip parsing.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            // The root must be an object, the code match is exact and case-sensitive, and
            // requiredVersion must be a string. Any other shape is not a refusal.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.String || code.GetString() != "CLIENT_OUTDATED"
                || !root.TryGetProperty("requiredVersion", out var required) || required.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // A latestVersion that is absent or not a string, such as JSON null, becomes null
            // instead of rejecting the refusal.
            var latest = root.TryGetProperty("latestVersion", out var latestVersion) && latestVersion.ValueKind == JsonValueKind.String
                ? latestVersion.GetString()
                : null;
            return new ClientOutdated(required.GetString()!, latest);
        }
        catch (JsonException)
        {
            // Malformed JSON reads as no refusal rather than throwing.
            return null;
        }
    }
}
