/*
 * Runs an interactive console over standard input and output. Main builds a TerminalConsole and
 * hands it to a ConsoleInterpreter, then loads commands and script methods. It then feeds each
 * input line to the callback the interpreter last passed to Prompt, until input ends.
 */
using System;
using Sollano.Framework.Core;

namespace Sollano.Framework.Scripting.Example
{
    // The host's console: Prompt writes the prompt and keeps the callback; Main hands it each line of standard input.
    public class TerminalConsole : IConsole
    {
        /// <summary>
        /// Only Prompt sets this, so the interpreter must have prompted before Main reads its first
        /// line.
        /// </summary>
        public Action<string> Callback { get; private set; }

        public void Prompt(string prompt, Action<string> callback)
        {
            Console.Write(prompt);
            Callback = callback;
        }

        public void WriteLine(string text)
        {
            Console.WriteLine(text);
        }

        public string Chomp(string text)
        {
            // Trims any run of trailing carriage returns and line feeds, so "3\r\n\n" becomes "3".
            return text.TrimEnd('\r', '\n');
        }
    }

    [ContainsCommands]
    public class ExampleCommands
    {
        [Command(Name = "echo", Description = "Writes its arguments back", Help = "echo <words>")]
        public static string Echo(string[] args)
        {
            // Arguments come back space-separated, so ["a", "b c"] gives "a b c".
            return String.Join(" ", args);
        }
    }

    [ContainsScriptMethods]
    public class ExampleScriptMethods
    {
        [ScriptMethod(Name = "add")]
        public static int Add(int a, int b)
        {
            return a + b;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            TerminalConsole console = new TerminalConsole();
            ConsoleInterpreter interpreter = new ConsoleInterpreter(console);
            interpreter.ImportCommands();
            ScriptEngine.Instance.ImportScriptMethods();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                console.Callback(line);
            }
            // Prompt writes without a line break, so this ends the last prompt's line once input
            // runs out.
            Console.WriteLine();
        }
    }
}
