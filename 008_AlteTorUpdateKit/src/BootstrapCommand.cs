/*
 * Turns the bootstrapper's switches into a record and back. ToArguments writes each set field as
 * its switch, and Parse walks an argument list into a new record. Value switches take the next
 * argument, while --install-root= and --update-key= carry their value after the equals sign in the
 * same argument. Parse returns null for the whole line only when the --apply version is invalid or
 * the --wait-pid number is bad, and it skips anything it does not recognise.
 */
namespace AlteTor.UpdateKit
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>The command line the bootstrapper accepts.</summary>
    public sealed record BootstrapCommand(
        string? Apply = null,
        int? WaitForProcess = null,
        bool Relaunch = false,
        string? InstallRoot = null,
        string? UpdateKey = null,
        DisplayDriver? DisplayDriver = null)
    {

        private const string ApplySwitch = "--apply";

        private const string WaitSwitch = "--wait-pid";

        private const string RelaunchSwitch = "--relaunch";

        private const string RootSwitch = "--install-root=";

        private const string KeySwitch = "--update-key=";

        private const string DisplaySwitch = "--display-driver";

        public const string Usage =
            "Usage: AlteTor [--apply <version> [--wait-pid <pid>] [--relaunch]] "
          + "[--install-root=<path>] [--display-driver wayland]";

        public IReadOnlyList<string> ToArguments()
        {
            // Output always follows the order apply, wait, relaunch, root, key, display, but Parse
            // accepts the switches in any order.
            List<string> output = [];
            if (Apply != null) { output.Add(ApplySwitch); output.Add(Apply); }
            // Invariant culture keeps the pid as plain digits, the only form that Parse's
            // NumberStyles.None accepts.
            if (WaitForProcess is int pid) { output.Add(WaitSwitch); output.Add(pid.ToString(CultureInfo.InvariantCulture)); }
            if (Relaunch) output.Add(RelaunchSwitch);
            if (InstallRoot != null) output.Add(RootSwitch + InstallRoot);
            if (UpdateKey != null) output.Add(KeySwitch + UpdateKey);
            if (DisplayDriver != null) { output.Add(DisplaySwitch); output.Add(DisplayDriver.Name); }
            return output;
        }

        public static BootstrapCommand? Parse(IReadOnlyList<string> args)
        {
            ArgumentNullException.ThrowIfNull(args);
            string? apply = null;
            int? wait = null;
            bool relaunch = false;
            string? root = null;
            string? key = null;
            DisplayDriver? display = null;
            for (int index = 0; index < args.Count; index++)
            {
                string arg = args[index];
                switch (arg)
                {
                    // The guard needs a following argument. A trailing --apply with nothing after
                    // it fails the guard, falls to default, matches no prefix and is ignored.
                    case ApplySwitch when index + 1 < args.Count:
                        apply = args[++index];
                        if (!PackageVersion.IsValid(apply)) return null;
                        continue;
                    case WaitSwitch when index + 1 < args.Count:
                        // NumberStyles.None allows digits only, so '-1', ' 42' or a value above
                        // int.MaxValue fails and the whole parse returns null.
                        if (!int.TryParse(args[++index], NumberStyles.None, CultureInfo.InvariantCulture, out int pid)) return null;
                        wait = pid;
                        continue;
                    case RelaunchSwitch:
                        relaunch = true;
                        continue;
                    case DisplaySwitch when index + 1 < args.Count:
                        display = DisplayDriver.Named(args[++index]);
                        continue;
                    default:
                        // A repeated switch overwrites the earlier value, and a bare
                        // '--install-root=' gives an empty root.
                        if (arg.StartsWith(RootSwitch, StringComparison.Ordinal)) root = arg[RootSwitch.Length..];
                        else if (arg.StartsWith(KeySwitch, StringComparison.Ordinal)) key = arg[KeySwitch.Length..];
                        continue;
                }
            }
            return new BootstrapCommand(apply, wait, relaunch, root, key, display);
        }
    }
}
