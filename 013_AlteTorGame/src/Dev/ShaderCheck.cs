/*
 * Finds every .gdshader file under the shader root, sorts the paths, and draws them one at a time
 * in a small preview viewport that redraws every frame. _Ready collects the paths and builds the
 * viewport. _Process counts frames down and calls Draw on the next path. Draw clears the last
 * material and binds the new one to the sphere, the sky or the rect, chosen by the shader's mode.
 * After the last shader the preview is freed, and a few frames later the process quits: 0 if the
 * drawn count equals the collected count, otherwise 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Godot;

namespace AlteTor.Game.Dev;

/// <summary>Draws each shader under res://shaders once and quits, with 0 only when every shader was drawn.</summary>
public partial class ShaderCheck : Node
{
    const string Root = "res://shaders";
    const string ShaderExtension = ".gdshader";
    /// <summary>
    /// Each step waits this many _Process calls: _frames is set to 2, the next call decrements it
    /// to 1 and returns, and the call after that reaches 0 and acts.
    /// </summary>
    const int FramesPerShader = 2;
    const int PreviewSize = 64;
    const int Inset = 8;

    readonly List<string> _shaders = new();

    AppHost? _host;
    CanvasLayer? _layer;
    MeshInstance3D? _sphere;
    Godot.Environment? _environment;
    ColorRect? _rect;
    int _next;
    int _frames;
    /// <summary>
    /// Counts only the shaders bound to a target. The exit code compares it with _shaders.Count.
    /// </summary>
    int _drawn;
    /// <summary>
    /// Set once the preview is freed, so the next countdown ends in the quit instead of another
    /// draw.
    /// </summary>
    bool _finishing;

    public override void _Ready()
    {
        _host = AppHost.Of(this);

        if (DisplayServer.GetName() is "headless")
        {
            GD.PushError("[shader-check] headless runs compile no shaders: run with a window");
            _host.Quit(1);
            return;
        }

        Collect(Root, _shaders);

        // DirAccess's order is the platform's; a fixed one keeps the log readable twice
        _shaders.Sort(StringComparer.Ordinal);

        if (_shaders.Count is 0)
        {
            GD.PushError("[shader-check] no shader under " + Root);
            _host.Quit(1);
            return;
        }

        BuildViewport();

        // the first shader draws once the viewport has rendered a frame
        _frames = FramesPerShader;
    }

    public override void _Process(double delta)
    {
        // An empty list means _Ready quit early or the finish step cleared it. Short-circuiting
        // skips the decrement then, so the pre-decrement works both as the countdown and as a
        // guard.
        if (_shaders.Count is 0 || --_frames > 0)
        {
            return;
        }

        if (_finishing)
        {
            GD.Print(string.Create(CultureInfo.InvariantCulture,
                $"[shader-check] {_drawn} of {_shaders.Count} shaders drawn"));
            _host!.Quit(_drawn == _shaders.Count ? 0 : 1);
            // Emptying the list makes any later _Process call return at the first check instead of
            // quitting again.
            _shaders.Clear();
            return;
        }

        if (_next < _shaders.Count)
        {
            Draw(_shaders[_next++]);
            _frames = FramesPerShader;
        }
        else
        {
            // the preview goes, then a few frames pass before the quit
            _layer!.QueueFree();
            _finishing = true;
            _frames = FramesPerShader;
        }
    }

    // A small, always rendered viewport with a sphere, a sky and a rect for the kinds of shader drawn here.
    void BuildViewport()
    {
        // Layer 100 draws the preview over canvas layers with lower numbers.
        _layer = new CanvasLayer { Layer = 100 };

        // OwnWorld3D keeps the sphere, camera and light out of the main scene's 3D world.
        SubViewport viewport = new()
        {
            Size = new Vector2I(PreviewSize, PreviewSize),
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };

        // The Sky exists from the start, so Draw can set its material directly. ClearColor is the
        // background whenever the current shader is not a sky shader.
        _environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor, Sky = new Sky() };

        _sphere = new MeshInstance3D { Mesh = new SphereMesh { Radius = 1, Height = 2 } };

        _rect = new ColorRect { Size = new Vector2(PreviewSize, PreviewSize), Visible = false };

        viewport.AddChild(new Camera3D { Position = new Vector3(0, 0, 3), Current = true });
        viewport.AddChild(new DirectionalLight3D());
        viewport.AddChild(new WorldEnvironment { Environment = _environment });
        viewport.AddChild(_sphere);
        viewport.AddChild(_rect);

        SubViewportContainer container = new()
        {
            Position = new Vector2(Inset, Inset),
            Size = new Vector2(PreviewSize, PreviewSize),
            Stretch = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };

        container.AddChild(viewport);
        _layer.AddChild(container);
        AddChild(_layer);
    }

    void Draw(string path)
    {
        // All three targets are reset first, so the previous shader is not still drawn beside the
        // new one or after a failed load.
        _sphere!.MaterialOverride = null;
        _environment!.BackgroundMode = Godot.Environment.BGMode.ClearColor;
        _environment.Sky!.SkyMaterial = null;
        _rect!.Material = null;
        _rect.Visible = false;

        Shader? loaded = GD.Load<Shader>(path);

        if (loaded is null)
        {
            GD.PushError("[shader-check] could not load " + path);
            // A failed load is logged and not counted in _drawn, so the run exits with 1.
            return;
        }

        ShaderMaterial material = new() { Shader = loaded };

        switch (loaded.GetMode())
        {
            case Shader.Mode.Spatial:
                _sphere.MaterialOverride = material;
                break;

            case Shader.Mode.Sky:
                _environment.Sky.SkyMaterial = material;
                _environment.BackgroundMode = Godot.Environment.BGMode.Sky;
                break;

            case Shader.Mode.CanvasItem:
                _rect.Material = material;
                _rect.Visible = true;
                break;

            default:
                // a mode without a check is a gap in this file, not a readable shader
                GD.PushError($"[shader-check] {path}: no check draws {loaded.GetMode()} shaders yet");
                return;
        }

        _drawn++;
        GD.Print($"[shader-check] drawing {path} ({loaded.GetMode()})");
    }

    static void Collect(string folder, List<string> shaders)
    {
        foreach (string file in DirAccess.GetFilesAt(folder))
        {
            if (file.EndsWith(ShaderExtension, StringComparison.Ordinal))
            {
                shaders.Add(folder + "/" + file);
            }
        }

        foreach (string sub in DirAccess.GetDirectoriesAt(folder))
        {
            Collect(folder + "/" + sub, shaders);
        }
    }
}
