using AlteTor.Game.Stage;
using AlteTor.Stage.Art;
using Godot;

namespace AlteTor.Game.Art;

/// <summary>
/// The studio set of <see cref="ArtStudio"/> in the engine: its backdrop, its two lights and
/// an impostor sheet shown as the model it was baked from.
/// </summary>
public static class ArtStage
{
    /// <summary>The backdrop and the ambient light.</summary>
    public static Godot.Environment Environment() => new()
    {
        BackgroundMode = Godot.Environment.BGMode.Sky,
        Sky = new Sky
        {
            SkyMaterial = new ProceduralSkyMaterial
            {
                SkyTopColor = ArtStudio.SkyTop.ToGodot(),
                SkyHorizonColor = ArtStudio.SkyHorizon.ToGodot(),
                GroundHorizonColor = ArtStudio.SkyHorizon.ToGodot(),
                GroundBottomColor = ArtStudio.Ground.ToGodot(),
            },
        },
        AmbientLightSource = Godot.Environment.AmbientSource.Sky,
        AmbientLightEnergy = (float)ArtStudio.AmbientEnergy,
    };

    /// <summary>Hangs the key and the fill light on the camera, so they light what it sees.</summary>
    public static void Light(Camera3D camera)
    {
        foreach (var (energy, elevation, azimuth) in new[] { ArtStudio.Key, ArtStudio.Fill })
            camera.AddChild(new DirectionalLight3D
            {
                LightEnergy = (float)energy,
                RotationDegrees = new Vector3((float)elevation, (float)azimuth, 0),
            });
    }

    /// <summary>The sheet as a billboard of the model's size, showing the frame baked from the eye's side.</summary>
    public static Node3D Impostor(Texture2D sheet, double radius) => new ImpostorSprite(sheet, radius);
}
