/*
 * Signals that a console line named no registered command, carrying the lowercased command token,
 * the remaining argument tokens and the raw line; ConsoleInterpreter.Execute catches it and hands
 * the line to the Python engine instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Sollano.Framework.Scripting
{
    [Serializable]
    public class CommandNotFoundException : Exception
    {
        public string Command { get; private set; }
        public ReadOnlyCollection<string> Arguments { get; private set; }
        public string CommandLine { get; private set; }

        /// <summary>
        /// Leaves Command, Arguments and CommandLine null.
        /// </summary>
        public CommandNotFoundException()
        {
        }

        public CommandNotFoundException(string message, string command, string[] arguments, string commandLine)
            : base(message)
        {
            Command = command;
            // ReadOnlyCollection wraps the given array rather than copying it, and its constructor
            // throws ArgumentNullException when arguments is null.
            Arguments = new ReadOnlyCollection<string>(arguments);
            CommandLine = commandLine;
        }

        public CommandNotFoundException(string message, Exception inner, string command, string[] arguments, string commandLine)
            : base(message, inner)
        {
            Command = command;
            Arguments = new ReadOnlyCollection<string>(arguments);
            CommandLine = commandLine;
        }

        /// <summary>
        /// Only base Exception state is restored here; nothing writes Command, Arguments or
        /// CommandLine into the serialization data, so they come back null.
        /// </summary>
        protected CommandNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
