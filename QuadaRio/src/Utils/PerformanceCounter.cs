using System.Diagnostics;

namespace QuadaRio.Utils
{
    /// <summary>
    /// Times a piece of work: Start gives a token, Stop logs the time since then.
    /// </summary>
    public static class PerformanceCounter
    {
        public static Stopwatch Start() => Stopwatch.StartNew();

        public static void Stop(Stopwatch token, string what)
        {
            token.Stop();
            X2Log.WriteDebugLine($"{what}: {token.ElapsedMilliseconds} ms");
        }
    }
}
