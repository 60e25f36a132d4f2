/*
 * Writes the host's output lines, each after the time of day.
 */
using System;

namespace Fendavel.MSystemHlp
{
    public static class OutputHelper
    {
        public static void WriteLine(string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }
    }
}
