/*
 * Swaps Console.Out for a StringWriter while the action runs and returns what was written, and the
 * finally puts the saved writer back even when the action throws.
 */
using System;
using System.IO;

namespace CommTcpLib.Tests
{
    /// <summary>Runs an action with the console's output caught.</summary>
    static class ConsoleOutput
    {
        public static string Of(Action action)
        {
            var saved = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(saved);
            }
            return text.ToString();
        }
    }
}
