/*
 * Writes colored console lines and resets the color after each; errors go to standard error in
 * red.
 */
using System;

namespace AMUsageReporter.Utilities
{
    static class AmConsole
    {
        public static void WriteLine(string value, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(value);
            Console.ResetColor();
        }

        public static void WriteError(string value)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine(value);
            Console.ResetColor();
        }
    }
}
