using System.Runtime.InteropServices;

namespace AlteTor.Game.Dev;

/// <summary>The CPU time the calling thread has used, read from the operating system.</summary>
public static class ThreadCpu
{
    /// <summary>The calling thread's CPU time so far, user and kernel together; null where the
    /// platform does not expose it.</summary>
    public static TimeSpan? Now()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user)
                    ? TimeSpan.FromTicks(kernel + user) : null;
            }

            // CLOCK_THREAD_CPUTIME_ID is 3 on Linux and 16 on macOS.
            var clock = OperatingSystem.IsLinux() ? 3 : OperatingSystem.IsMacOS() ? 16 : -1;
            if (clock < 0 || clock_gettime(clock, out var time) != 0) return null;
            return TimeSpan.FromTicks(time.Seconds * TimeSpan.TicksPerSecond + time.Nanoseconds / 100);
        }
        catch (Exception missing) when (missing is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The C <c>timespec</c> of a 64-bit platform.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TimeSpec
    {
        public long Seconds;
        public long Nanoseconds;
    }

    [DllImport("libc", EntryPoint = "clock_gettime")]
    private static extern int clock_gettime(int clock, out TimeSpec time);

    [DllImport("kernel32")]
    private static extern IntPtr GetCurrentThread();

    /// <summary>Each time is in 100-nanosecond units, the same as a <see cref="TimeSpan"/> tick.</summary>
    [DllImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetThreadTimes(IntPtr thread, out long creation, out long exit, out long kernel, out long user);
}
