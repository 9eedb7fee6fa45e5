/*
 * Encodes the stage's selection and camera as versioned JSON StageState values and applies them
 * back to a StageHost. View and Camera build their payload through Json, which wraps the caller's
 * fields in one object that also carries stateVersion. RestoreView and RestoreCamera parse through
 * Read, which rejects a version mismatch before parsing and turns JSON, format and
 * invalid-operation exceptions into false. Number and Pan check each field, so only finite numbers
 * reach PlaceView.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using AlteTor.App;
using AlteTor.Workspace;
namespace AlteTor.Game.Stage;

/// <summary>The state of the stage, decoded with the workspace.</summary>
public static class StageStates
{
    /// <summary>The looked-at thing, in address notation</summary>
    public static StageState? View(StageHost stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (stage.Selection is not { } selected)
        {
            // With nothing selected no state is made at all; RestoreView reads a null state as
            // clearing the selection.
            return null;
        }
        return new StageState(StageState.CurrentVersion, Json(json =>
            json.WriteString("selection", stage.AddressOf(selected).ToString())));
    }

    /// <summary>The camera – where it looked, in degrees</summary>
    public static StageState Camera(StageHost stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        var current = stage.CurrentView;
        var view = current.View;
        var radius = stage.Rig.FocusRadius;
        return new StageState(StageState.CurrentVersion, Json(json =>
        {
            json.WriteString("focus", stage.AddressOf(current.Focus).ToString());
            json.WriteNumber("yaw", Math.Round(double.RadiansToDegrees(view.Yaw), 4));
            json.WriteNumber("pitch", Math.Round(double.RadiansToDegrees(view.Pitch), 4));
            // Distance is stored in multiples of the rig's focus radius, so 30 units from a focus
            // of radius 10 is saved as 3. A non-positive radius writes 0, which RestoreCamera then
            // rejects.
            json.WriteNumber("distanceRadii", radius > 0d ? view.Distance / radius : 0d);
            json.WriteStartArray("pan");
            json.WriteNumberValue(view.Pan.X);
            json.WriteNumberValue(view.Pan.Y);
            json.WriteNumberValue(view.Pan.Z);
            json.WriteEndArray();
        }));
    }

    /// <summary>Applies the looked-at thing</summary>
    public static bool RestoreView(StageHost stage, StageState? view)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (view is null)
        {
            // A null state clears the selection and still counts as success.
            stage.Select(null);
            return true;
        }
        return Read(view, root =>
        {
            // An address that is absent, not a string or unparsable leaves this null, so a bad
            // address deselects rather than failing the restore.
            StageObject? selected = null;
            if (root.TryGetProperty("selection", out var value) &&
                value.ValueKind == JsonValueKind.String &&
                PanelAddress.TryParse(value.GetString(), out var address))
            {
                selected = stage.ObjectOf(address);
            }
            stage.Select(selected);
        });
    }

    /// <summary>Applies the camera</summary>
    public static bool RestoreCamera(StageHost stage, StageState? camera)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (camera is null)
        {
            // A null state leaves the camera where it is and reports success.
            return true;
        }
        return Read(camera, root =>
        {
            if (!root.TryGetProperty("focus", out var focus) ||
                focus.ValueKind != JsonValueKind.String ||
                !PanelAddress.TryParse(focus.GetString(), out var address) ||
                stage.ObjectOf(address) is not { } body ||
                !Number(root, "yaw", out var yaw) ||
                !Number(root, "pitch", out var pitch) ||
                !Number(root, "distanceRadii", out var distanceRadii) ||
                distanceRadii <= 0d ||
                !Pan(root, out var pan))
            {
                // Any missing or invalid field aborts the whole restore before PlaceView, so the
                // camera is never partly placed; Read catches this and returns false.
                throw new FormatException("Not a camera.");
            }
            stage.PlaceView(body, new StageCameraView(yaw, pitch, distanceRadii), pan);
        });
    }

    private static bool Read(StageState state, Action<JsonElement> apply)
    {
        // A different version is refused without parsing and without an exception.
        if (state.Version != StageState.CurrentVersion)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(state.Json);
            // The callback runs while the document is alive, because disposing the JsonDocument
            // invalidates its elements.
            apply(document.RootElement);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool Number(JsonElement root, string name, out double value)
    {
        // Reset first so a failed read returns 0; NaN and infinities are refused as well as
        // missing or non-number fields.
        value = 0d;
        return root.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetDouble(out value) &&
               double.IsFinite(value);
    }

    private static bool Pan(JsonElement root, out AlteTor.Universe.Double3 pan)
    {
        pan = AlteTor.Universe.Double3.Zero;
        if (!root.TryGetProperty("pan", out var element))
        {
            // A missing pan is allowed and means zero, so states written without it still restore.
            return true;
        }
        // The pan must be exactly three numbers, read as X, Y, Z in the order Camera writes them.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 3)
        {
            return false;
        }
        var parts = new double[3];
        for (var i = 0; i < 3; i++)
        {
            var item = element[i];
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out parts[i]) || !double.IsFinite(parts[i]))
            {
                return false;
            }
        }
        pan = new AlteTor.Universe.Double3(parts[0], parts[1], parts[2]);
        return true;
    }

    private static string Json(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The using block disposes and flushes the writer before WrittenSpan is read, so the
        // buffer holds the complete object.
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            // Every payload carries the version next to the caller's fields.
            json.WriteNumber("stateVersion", StageState.CurrentVersion);
            write(json);
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}
