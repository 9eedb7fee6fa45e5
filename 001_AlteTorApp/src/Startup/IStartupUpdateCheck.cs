using System.Threading.Tasks;

namespace AlteTor.App.Startup;

/// <summary>
/// The one blocking update decision the app reaches. The app builds the concrete checker (the
/// shipped startup update source) and cannot expose it — its implementing module is
/// internal-only, so an interface is the only public way to pass it.
/// </summary>
public interface IStartupUpdateCheck
{
    /// <summary>The blocking startup check, never throwing.</summary>
    Task<StartupUpdateCheckResult> CheckOnStartupAsync();
}
