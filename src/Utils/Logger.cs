/*
 * Trace writes to standard output and Log to standard error, one line each.
 */
using System;

namespace Utils
{
    public static class Logger
    {
        public static void Trace(string text)
        {
            Console.WriteLine(text);
        }

        public static void Log(string text)
        {
            Console.Error.WriteLine(text);
        }
    }
}
