/*
 * Checks ConsoleInterpreter through a RecordingConsole that plays the user: Enter passes one line
 * to the interpreter's latest prompt callback and returns what the line wrote. One test drives
 * Python lines, a command and a multi-line block through that loop. The other test calls
 * ExecuteCommand directly to check name matching and the errors for unknown and empty commands.
 */
using System;
using System.Collections.Generic;
using Sollano.Framework.Core;
using Xunit;

namespace Sollano.Framework.Scripting.Tests
{
    public class RecordingConsole : IConsole
    {
        public readonly List<string> Lines = new List<string>();
        public string LastPrompt;
        private Action<string> _callback;

        public void Prompt(string prompt, Action<string> callback)
        {
            LastPrompt = prompt;
            _callback = callback;
        }

        public void WriteLine(string text)
        {
            Lines.Add(text);
        }

        public string Chomp(string text)
        {
            return text.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Clears Lines first, so the result holds only what this one line wrote, joined by line
        /// feeds.
        /// </summary>
        public string Enter(string line)
        {
            Lines.Clear();
            _callback(line);
            return String.Join("\n", Lines);
        }
    }

    [ContainsCommands]
    public class TestCommands
    {
        [Command(Name = "Shout", Description = "Upper-cases its arguments")]
        public static string Shout(string[] args)
        {
            return String.Join("|", args).ToUpper();
        }
    }

    public class ConsoleInterpreterTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own console and
        /// interpreter.
        /// </summary>
        private readonly RecordingConsole _console = new RecordingConsole();
        private readonly ConsoleInterpreter _interpreter;

        public ConsoleInterpreterTests()
        {
            _interpreter = new ConsoleInterpreter(_console);
        }

        [Fact]
        public void RunsLinesAsCommandsElsePython()
        {
            // Construction alone writes the banner and shows the primary prompt, before any input
            // arrives.
            Assert.Equal(new[] { "IronPython 3.4.2 console" }, _console.Lines);
            Assert.Equal(">>> ", _console.LastPrompt);
            _interpreter.RegisterCommand("echo", new Command("echo", null, 0, "", "", args => String.Join(" ", args)));

            Assert.Equal("3", _console.Enter("print(1 + 2)"));
            // The quoted part stays one argument, so echo receives ["a", "b c"] and joins them to
            // "a b c".
            Assert.Equal("a b c", _console.Enter("echo a \"b c\""));
            Assert.Equal(">>> ", _console.LastPrompt);

            // A line that opens a block runs nothing and switches to the continuation prompt. The
            // empty line later closes the block and runs the loop for i = 0 and 1.
            Assert.Equal("", _console.Enter("for i in range(2):"));
            Assert.Equal("... ", _console.LastPrompt);
            _console.Enter("    print(i * 10)");
            Assert.Equal("0\n10\n", _console.Enter(""));
            Assert.Equal(">>> ", _console.LastPrompt);

            // A Python error comes back as one "ERROR: " line, and the prompt returns to the
            // primary one.
            Assert.Equal("ERROR: name 'undefined_word' is not defined", _console.Enter("undefined_word"));
            Assert.Equal(">>> ", _console.LastPrompt);
        }

        [Fact]
        public void ExecutesRegisteredAndImportedCommands()
        {
            _interpreter.ImportCommands(new[] { typeof(TestCommands).Assembly });
            // Names match regardless of case, and Commands is keyed by the lower-case name.
            Assert.Equal("A|B C", _interpreter.ExecuteCommand("SHOUT a \"b c\""));
            Assert.Equal("Upper-cases its arguments", _interpreter.Commands["shout"].Description);

            CommandNotFoundException unknown = Assert.Throws<CommandNotFoundException>(() => _interpreter.ExecuteCommand("Whisper x \"y z\""));
            Assert.Equal("whisper", unknown.Command);
            // Quotes are stripped from the arguments, while CommandLine keeps the input exactly as
            // typed.
            Assert.Equal(new[] { "x", "y z" }, unknown.Arguments);
            Assert.Equal("Whisper x \"y z\"", unknown.CommandLine);

            CommandNotFoundException empty = Assert.Throws<CommandNotFoundException>(() => _interpreter.ExecuteCommand("  "));
            // A blank line still throws, with an empty name and no arguments.
            Assert.Equal("", empty.Command);
            Assert.Empty(empty.Arguments);
        }
    }
}
