namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// Quando bater de novo no topo da fila.
/// Só estado; dono cuida do relógio, aqui só guarda a última vez.
/// </summary>
public sealed class InboxPoll
{
    public static TimeSpan Every { get; } = TimeSpan.FromSeconds(1);

    DateTimeOffset? _last;

    /// <summary>Pergunta em voo.</summary>
    public bool Asking { get; set; }

    /// <summary>
    /// Aba visível, nenhuma pergunta em voo e passou o intervalo.
    /// Primeiro poll pergunta na hora.
    /// </summary>
    public bool Due(bool visible, DateTimeOffset now) =>
        visible
        && !Asking
        && (_last is not { } last || now - last >= Every);

    /// <summary>
    /// Due counts the interval from this moment. Asking blocks a second poll while this one is in
    /// flight.
    /// </summary>
    public void Asked(DateTimeOffset at) => _last = at;
}
