namespace AlteTor.UpdateKit
{
    using System;
    using System.IO;

    /// <summary>
    /// Moves the running bootstrapper out of the way and the successor in.
    /// Not possible on macOS.
    /// </summary>
    public static class BootstrapperReplacement
    {

        public static bool IsPossibleOn(string target) => target != "darwin";

        public static string NewPath(string running) => running + ".new";

        public static string OldPath(string running) => running + ".old";

        /// <summary>
        /// Returns false when the bootstrapper stays in place, putting the
        /// original back where it had already been moved aside.
        /// </summary>
        public static bool Replace(
            string running,
            string source,
            BootstrapperFile expected,
            IInstallFiles files,
            bool? windows = null)
        {
            ArgumentException.ThrowIfNullOrEmpty(running);
            ArgumentException.ThrowIfNullOrEmpty(source);
            ArgumentNullException.ThrowIfNull(expected);
            ArgumentNullException.ThrowIfNull(files);
            // Both side paths share the running path's folder and name plus a suffix.
            string fresh = NewPath(running);
            string old = OldPath(running);
            bool windowsTarget = windows ?? OperatingSystem.IsWindows();
            try
            {
                files.Copy(source, fresh);
                // The size is compared first, so a copy of the wrong length is never hashed.
                bool verified = new FileInfo(fresh).Length == expected.Size
                    && InstalledVersion.Sha256(fresh) == expected.Sha256;
                if (!verified)
                {
                    files.DeleteFile(fresh);
                    return false;
                }
                // Off Windows the new copy moves straight onto the running path and no old copy is
                // kept.
                if (!windowsTarget)
                {
                    files.Move(fresh, running);
                    return true;
                }
                // The running image cannot be overwritten but it can be moved,
                // so the original steps aside and the new one takes its name.
                files.DeleteFile(old);
                files.Move(running, old);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Up to here the running file is still in place, so only the partial copy is
                // removed.
                TryDelete(files, fresh);
                return false;
            }
            try
            {
                files.Move(fresh, running);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Tries to put the original back; if that also fails, only the old path may hold
                // it, and false is still returned.
                try { files.Move(old, running); }
                catch (Exception restore) when (restore is IOException or UnauthorizedAccessException) { }
                TryDelete(files, fresh);
                return false;
            }
        }

        /// <summary>
        /// Removes leftovers of both kinds, ignoring any that cannot be deleted yet.
        /// </summary>
        public static void CleanUp(string running, IInstallFiles files)
        {
            ArgumentException.ThrowIfNullOrEmpty(running);
            ArgumentNullException.ThrowIfNull(files);
            TryDelete(files, NewPath(running));
            TryDelete(files, OldPath(running));
        }

        private static void TryDelete(IInstallFiles files, string path)
        {
            try { files.DeleteFile(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
