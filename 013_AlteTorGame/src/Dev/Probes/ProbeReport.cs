using System.Globalization;
using System.Text.Json.Nodes;
using Godot;

namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// The report one probe run writes: what was measured, against what, with its criteria
/// outcomes. The snapshot JSON echoes its own environment, but a thin run (headless)
/// honestly prints an empty renderer and driver, and a future backend selector would make
/// the active driver a per-run choice: stamping the renderer and driver explicitly and keeping
/// the renderer in every filename means a run can never masquerade as another backend's evidence.
/// </summary>
public sealed class ProbeReport
{
    readonly string _probe;
    readonly JsonObject _root = new();
    readonly JsonArray _criteria = [];

    public ProbeReport(string probe)
    {
        _probe = probe;
        Renderer = RenderingServer.GetCurrentRenderingMethod();
        _root["probe"] = probe;
        _root["renderer"] = Renderer;
        _root["driver"] = RenderingServer.GetCurrentRenderingDriverName();
        _root["adapter"] = RenderingServer.GetVideoAdapterName();
        _root["adapterVendor"] = RenderingServer.GetVideoAdapterVendor();
        _root["adapterApi"] = RenderingServer.GetVideoAdapterApiVersion();
        _root["os"] = OS.GetName();
        _root["display"] = DisplayServer.GetName();
        _root["engine"] = Engine.GetVersionInfo()["string"].AsString();
        _root["cpu"] = OS.GetProcessorName();
        _root["startedUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // The criteria array is attached once here; Criterion appends to it in place, so every row
        // lands in the written report without reassigning the key.
        _root["criteria"] = _criteria;
    }

    public string Renderer { get; }

    public JsonArray Rows(string section)
    {
        // An existing array under the section is reused, so repeated calls accumulate rows; a
        // non-array value under that key is replaced by a fresh array.
        if (_root[section] is JsonArray rows) return rows;
        var created = new JsonArray();
        _root[section] = created;
        return created;
    }

    public void Set(string key, JsonNode value) => _root[key] = value;

    public void Criterion(string name, ProbeOutcome outcome, string detail)
    {
        _criteria.Add(new JsonObject { ["name"] = name, ["outcome"] = outcome.ToString().ToLowerInvariant(), ["detail"] = detail });
        // The JSON carries the lowercased enum name (pass, fail, measured); only the console line
        // says NOT MET for a failure.
        var verdict = outcome switch { ProbeOutcome.Pass => "PASS", ProbeOutcome.Fail => "NOT MET", _ => "MEASURED" };
        GD.Print($"[probe] {_probe} {verdict} {name} ({detail})");
    }

    /// <summary>The file written, so the invocation that asked can point at the answer.</summary>
    public string Write(string folder)
    {
        Directory.CreateDirectory(folder);
        _root["finishedUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // One file per probe and renderer: "grid" under "forward_plus" writes
        // grid-forward_plus.json, and a rerun overwrites it.
        var path = Path.Combine(folder, _probe + "-" + Renderer + ".json");
        File.WriteAllText(path, _root.ToJsonString(new() { WriteIndented = true }));
        GD.Print("[probe] " + _probe + " report " + path);
        return path;
    }

    /// <summary>JSON has no literal for infinity or NaN: a probe that degenerates must not
    /// turn its own report into invalid JSON, so the value rides as text.</summary>
    public static JsonNode Number(double value) => double.IsFinite(value)
        ? JsonValue.Create(value)! : JsonValue.Create(value.ToString(CultureInfo.InvariantCulture))!;
}
