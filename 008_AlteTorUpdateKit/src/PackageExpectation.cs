/*
 * Decides whether a parsed package manifest is the one the updater expects: same channel, a
 * platform name it accepts, and a version newer than the running one. Checks run in that order, so
 * a manifest failing several reports only the first, through a PackageRejectedException naming the
 * problem.
 */
namespace AlteTor.UpdateKit;

using System;
using System.Collections.Generic;

public sealed record PackageExpectation(
    string         Channel,
    UpdatePlatform Platform,
    string         RunningVersion)
{
    /// <summary>
    ///     Throws unless <paramref name="manifest"/> is the package this expectation
    ///     asks for and is newer than what is installed.
    /// </summary>
    public void Check(PackageManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (manifest.Channel != Channel)
        {
            throw new PackageRejectedException(PackageProblem.Channel,
                $"The package is for the {manifest.Channel} channel, not {Channel}.", null);
        }

        // A platform can accept several manifest names; any one exact match passes.
        if (!Contains(Platform.ManifestNames, manifest.Platform))
        {
            throw new PackageRejectedException(PackageProblem.Platform,
                $"The package is for {manifest.Platform}, not " +
                $"{string.Join(" or ", Platform.ManifestNames)}.", null);
        }

        if (!PackageVersion.IsNewer(manifest.Version, RunningVersion))
        {
            throw new PackageRejectedException(PackageProblem.NotNewer,
                $"The package's version {manifest.Version} is not newer than {RunningVersion}.", null);
        }
    }

    /// <summary>
    /// Uses ordinal, case-sensitive string equality; an empty list yields false.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> names, string name)
    {
        foreach (var candidate in names)
        {
            if (candidate == name)
                return true;
        }

        return false;
    }
}
