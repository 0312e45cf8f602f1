using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;

namespace QuadaRio
{
    /// <summary>
    /// The app's log: lines go to the console, debug lines only to debug listeners, and tracked
    /// errors are also reported to AppCenter crash reporting.
    /// </summary>
    public static class X2Log
    {
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }

        public static void WriteDebugLine(string line)
        {
            System.Diagnostics.Debug.WriteLine(line);
        }

        public static void WriteError(Exception error)
        {
            Console.WriteLine(error);
        }

        public static void TrackError(Exception error, Dictionary<string, string> properties = null)
        {
            WriteError(error);
            Crashes.TrackError(error, properties);
        }
    }
}
