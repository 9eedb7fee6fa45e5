using AlteTor.Stage;
namespace AlteTor.Game.Stage;

/// <summary>The camera, and where it is in the orbital model</summary>
public readonly record struct StageFrame(
    CameraPose Pose,
    SystemView View,
    double UniverseTime,
    double AnimationSeconds,
    int FocusIndex,
    double PixelScale = 1d,
    GalaxyState Galaxy = default);
