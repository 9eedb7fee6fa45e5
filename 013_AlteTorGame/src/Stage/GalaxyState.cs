namespace AlteTor.Game.Stage
{
/// <summary>
/// What galaxy renders this frame: the per-layer alphas, the core halo
/// size and whether the field changed, carried as plain data through the
/// frame.
/// </summary>
public readonly record struct GalaxyState(
    double LocalAlpha,
    double CloudAlpha,
    double ImpostorAlpha,
    double LinkAlpha,
    double StalkAlpha,
    double CoreAlpha,
    double CoreHaloPx,
    bool FieldChanged);
}
