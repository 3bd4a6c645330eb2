// Stand-in: .NET 8 members that the client calls and that .NET Framework 4.8 and the Polyfill
// package lack. Each one does what the .NET 8 member does; Application.SetHighDpiMode has no
// effect under Mono's Windows Forms, which has no per-monitor DPI support.
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;

namespace System
{
    internal static class Net8Members
    {
        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
            }
        }

        extension(System.Windows.Forms.Application)
        {
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode highDpiMode) => false;
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler calls GetSubArray for an array range such as buffer[..length].
    /// </summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            (int offset, int length) = range.GetOffsetAndLength(array.Length);
            T[] result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Threading
{
    /// <summary>
    /// Ticks at a fixed period measured from its start, so a late wait does not push the later
    /// ticks back; WaitForNextTickAsync returns false once the timer is disposed.
    /// </summary>
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly long periodTicks;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly CancellationTokenSource disposed = new();
        private long nextTick;

        public PeriodicTimer(TimeSpan period)
        {
            periodTicks = period.Ticks;
            nextTick = periodTicks;
        }

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            TimeSpan delay = TimeSpan.FromTicks(nextTick) - clock.Elapsed;
            try
            {
                if (delay > TimeSpan.Zero) await Task.Delay(delay, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // Ticks missed while the caller was busy collapse into this one.
            nextTick = Math.Max(nextTick + periodTicks, clock.Elapsed.Ticks / periodTicks * periodTicks + periodTicks);
            return !disposed.IsCancellationRequested;
        }

        public void Dispose() => disposed.Cancel();
    }
}
