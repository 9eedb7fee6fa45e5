using System.Linq;
using AlteTor.Api.Admin;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// Fila do feedback com paginação por cursor.
/// Só estado; dono desenha e busca, app não conhece servidor.
/// </summary>
public sealed class InboxList
{
    readonly List<TeamFeedbackLine> _lines = new();

    public IReadOnlyList<TeamFeedbackLine> Lines => _lines;

    /// <summary>Onde continua a fila; null é o fim.</summary>
    public Guid? Cursor { get; private set; }

    /// <summary>Whether an older page remains to be asked for.</summary>
    public bool HasMore => Cursor is not null;

    /// <summary>
    /// Troca por página 1 (mudou filtro ou pediu refresh).
    /// </summary>
    public void Show(TeamFeedbackPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        _lines.Clear();
        _lines.AddRange(page.Items);
        Cursor = page.NextCursor;
    }

    /// <summary>
    /// Soma mais uma página ao fim.
    ///
    /// Dedupe pelo id: o que já chegou não entra de novo.
    /// A API ordena começando pelo registro mais novo, então
    /// o que entra no meio da paginação empurra linhas já mostradas.
    /// </summary>
    public void Append(TeamFeedbackPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        _lines.AddRange(page.Items
            .Where(line => _lines.All(shown => shown.Id != line.Id)));
        Cursor = page.NextCursor;
    }

    /// <summary>Troca a linha de mesmo id onde ela está; uma que não está na lista fica de fora.</summary>
    public void Replace(TeamFeedbackLine line)
    {
        var at = _lines.FindIndex(shown => shown.Id == line.Id);
        if (at >= 0)
            _lines[at] = line;
    }

    /// <summary>
    /// Poll do topo: a página 1 troca o começo da lista e o que já
    /// veio abaixo dela fica. Nada mudou, false e a tela fica quieta.
    /// </summary>
    public bool Refresh(TeamFeedbackPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var fresh = page.Items;
        var ids = fresh.Select(line => line.Id).ToHashSet();
        // linhas já carregadas abaixo da página fresca ficam
        var extra = _lines.Count > fresh.Count
                || page.NextCursor is not null
            ? _lines.Skip(TopCount(fresh)).Where(line => !ids.Contains(line.Id)).ToList()
            : new List<TeamFeedbackLine>();
        // com linhas antigas mantidas, o cursor continua o mesmo
        var updated = fresh.Concat(extra).ToList();
        // Kept lines still sit before the old cursor. Taking the page's cursor would make the next
        // Append load them again.
        var cursor = extra.Count > 0 ? Cursor : page.NextCursor;
        if (updated.SequenceEqual(_lines)
            && cursor == Cursor)
            return false;
        _lines.Clear();
        _lines.AddRange(updated);
        Cursor = cursor;
        return true;
    }

    /// <summary>
    /// Quantas linhas da lista a página fresca cobre: até onde está a
    /// última dela. Se ela não está na lista, o tamanho da página.
    /// </summary>
    int TopCount(IReadOnlyList<TeamFeedbackLine> fresh)
    {
        // An empty fresh page covers the whole list, so no older line is kept and the list
        // empties.
        if (fresh.Count == 0)
            return _lines.Count;
        var last = fresh[^1].Id;
        var at = _lines.FindIndex(line => line.Id == last);
        // If the fresh page's last id is at index 24, the page covers 25 lines. If that id is
        // missing, the page size is used, capped at the list length.
        return at < 0 ? Math.Min(fresh.Count, _lines.Count) : at + 1;
    }
}
