namespace AlteTor.App.Feedback;

/// <summary>
/// Плавающая группа на проводе: группа отдаётся уже разрешённой в ``GroupPlace``, вместе с
/// положением, размером и тем, свёрнута ли она.
/// </summary>
public sealed record FloatingPlace(
    GroupPlace Group,
    double X,
    double Y,
    double Width,
    double Height,
    bool Collapsed);
