namespace AlteTor.App.Feedback;

/// <summary>
/// Выбор на проводе: на каком окне, какого сорта и по какому коду; пустой выбор — без кода.
/// </summary>
public sealed record SelectionPlace(string Window, string Kind, string? Code);
