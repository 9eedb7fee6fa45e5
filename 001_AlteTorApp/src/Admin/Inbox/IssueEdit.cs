using AlteTor.Api.Admin;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// O que o autor escreveu no rascunho da issue, ao lado da prévia.
/// </summary>
public sealed record IssueEdit(
    string Title, 
    string Body,
    // prévia original, pra só mandar o que mudou
    string PreviewTitle,
    string PreviewBody)
{
    /// <summary>Tamanho máximo do título.</summary>
    public const int TitleMaxLength = 256;

    public static IssueEdit Of(IssueAnswer preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Both copies start from the preview, so Edits gives (null, null) until something changes.
        // The comparison is exact, so a whitespace-only change counts as an edit. CanCreate trims,
        // but Edits sends the text untrimmed.
        return new(
            Title: preview.Title,
            Body: preview.Body,
            PreviewTitle: preview.Title,
            PreviewBody: preview.Body);
    }

    /// <summary>Título e corpo preenchidos, título dentro do limite.</summary>
    public bool CanCreate =>
        Title.Trim() is { Length: > 0 and <= TitleMaxLength }
        && Body.Trim().Length > 0;

    /// <summary>
    /// Título e corpo: só o que mudou frente à prévia, nulo no resto.
    /// </summary>
    public (string? Title, string? Body) Edits() =>
        (Title == PreviewTitle ? null : Title,
         Body == PreviewBody ? null : Body);
}
