namespace AlteTor.App.Feedback;

/// <summary>Сцена на проводе: на каком окне лист, на каком уровне и куда обращён взгляд.</summary>
public sealed record StagePlace(string Window, string Level, string Focus, CameraPlace Camera);

/// <summary>Камера: поворот, наклон, расстояние в метрах и панорамирование в метрах.</summary>
public sealed record CameraPlace(double Yaw, double Pitch, double DistanceMeters, IReadOnlyList<double> PanMeters);
