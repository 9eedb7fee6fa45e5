namespace AlteTor.App.Companies;

/// <summary>What the form is working on.</summary>
public enum CompanyLoad { Idle, Loading, Ready, Failed }

/// <summary>
/// The state of one form field as its check sees it.
/// </summary>
public enum FieldState
{
    /// <summary>Nothing entered.</summary>
    Empty,
    /// <summary>Entered, but malformed.</summary>
    Invalid,
    /// <summary>The check is answering.</summary>
    Checking,
    /// <summary>The tag half only: well-formed. No claim about being free — only the server can say that.</summary>
    Valid,
    /// <summary>
    /// Available and Taken are the server's answers about the tag being free, which Valid never
    /// claims; Unchecked means neither answer came.
    /// </summary>
    Available,
    Taken,
    /// <summary>The server is holding the tag on its own grounds for now.</summary>
    Reserved,
    /// <summary>The check stopped (could not be made, or came back refused) — nothing is known, and saying otherwise would
    /// be a different and false answer.</summary>
    Unchecked,
}
