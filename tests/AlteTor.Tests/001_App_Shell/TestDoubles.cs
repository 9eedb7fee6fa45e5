using AlteTor.Core;

namespace AlteTor.Tests.App.Shell;

/// <summary>Runs what is posted at once, on the caller's thread.</summary>
internal sealed class InlineMain : IMainThread
{
    public void Post(Action action) => action();
}
