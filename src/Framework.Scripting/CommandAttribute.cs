/*
 * Marks static methods as console commands and marks the types that hold them;
 * ConsoleInterpreter.ImportCommands only scans types carrying ContainsCommands and builds one
 * Command per attribute.
 */
using System;

namespace Sollano.Framework.Scripting
{
    /// <summary>
    /// AllowMultiple lets one method carry several attributes, each registered as a separate
    /// command under its own Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute()
        {
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string Help { get; set; }
        public string Command { get; set; }
        public string Module { get; set; }
        public int Parameters { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class ContainsCommands : Attribute
    {
        public ContainsCommands()
        {
        }
    }
}
