namespace AlteTor.Bootstrap;

/// <summary>The words the native dialogs speak, translated.</summary>
internal sealed record BootstrapStrings(
    string CloseGame, string KeepWaiting, string Wait, string Later,
    string Damaged, string CannotStart, string OpenDownloadPageQuestion,
    string OpenDownloadPage, string Close);
