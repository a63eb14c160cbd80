using System;

namespace Sollano.Framework.Core
{
    /// <summary>The console that a host program hands to ConsoleInterpreter; the host implements it.</summary>
    public interface IConsole
    {
        /// <summary>Shows the prompt; the host hands the line entered next to the callback.</summary>
        void Prompt(string prompt, Action<string> callback);

        /// <summary>
        /// Writes one line of output, such as the banner the interpreter writes when it is
        /// constructed.
        /// </summary>
        void WriteLine(string text);

        /// <summary>Strips the trailing line break of captured output.</summary>
        string Chomp(string text);
    }
}
