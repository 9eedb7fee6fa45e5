using AlteTor.Stage;

namespace AlteTor.Game.Stage;

/// <summary>
/// Where the camera is on the stage: the focused object and the orbit view around it.
/// </summary>
public readonly record struct StageView(StageObject Focus, OrbitView View);
