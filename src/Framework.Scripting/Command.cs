/*
 * Holds one console command: its name, module, expected parameter count, description and help
 * text, plus the delegate that receives the argument tokens after the command name and returns the
 * text the console prints.
 */
using System;

namespace Sollano.Framework.Scripting
{
    public class Command
    {
        public Command(string name, string module, int parameters, string description, string help, Func<string[], string> target)
        {
            Name = name;
            Module = module;
            Parameters = parameters;
            Description = description;
            Help = help;
            Target = target;
        }

        public string Name { get; private set; } //command name
        public string Module { get; set; }
        public string Description { get; private set; }
        public string Help { get; private set; } //help
        public int Parameters { get; set; }
        public Func<string[], string> Target { get; private set; } //method
    }
}
