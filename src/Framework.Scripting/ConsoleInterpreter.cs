/*
 * Runs an interactive console where each input line is first tried as a registered command and,
 * when no command matches, as Python code for the shared ScriptEngine. The constructor sets up the
 * engine, redirects script output into an in-memory stream, exposes the console and engine to
 * scripts, runs a startup script and issues the first prompt with Execute as handler. Every path
 * through Execute and ExecuteScript, except an exception from a command's own delegate, ends by
 * prompting again, which keeps the read loop going. A line ending in ':' opens a block collected
 * in multi until an empty line runs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Sollano.Framework.Core;

namespace Sollano.Framework.Scripting
{
    public class ConsoleInterpreter
    {
        #region Fields

        /// <summary>
        /// A token is either a double-quoted run, which may hold spaces, or a run of
        /// non-whitespace; for example, say "hello world" now gives say, "hello world" and now.
        /// </summary>
        private static Regex regex = new Regex("\\x22[^\\x22]*\\x22|\\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const string Prompt = ">>> ";
        private const string PromptCont = "... ";

        private IConsole _console;
        private Dictionary<string, Command> _commands = new Dictionary<string, Command>();
        /// <summary>
        /// Receives everything scripts print; getOutput drains it after each run.
        /// </summary>
        private MemoryStream PythonOutput;
        private ASCIIEncoding ASCIIEncoder;
        /// <summary>
        /// Lines of a pending Python block, each ending in a newline; an empty string means no
        /// block is open.
        /// </summary>
        private string multi;

        #endregion

        #region Constructor

        public ConsoleInterpreter(IConsole console)
        {
            PythonOutput = new MemoryStream();
            ASCIIEncoder = new ASCIIEncoding();
            // Initialize builds the runtime only on its first call, so every interpreter shares
            // one engine and scope; SetOutput then points that engine's output at this
            // interpreter's stream.
            ScriptEngine.Instance.Initialize(true);
            ScriptEngine.Instance.SetOutput(PythonOutput, ASCIIEncoder);
            multi = "";

            ScriptEngine.Instance.Execute("import clr");
            _console = console;
            // SetVariable wraps the object in a generated proxy when one exists for its exact
            // runtime type.
            ScriptEngine.Instance.SetVariable("Console", _console);
            ScriptEngine.Instance.SetVariable("ScriptEngine", ScriptEngine.Instance);
            // A relative path, so it resolves against the process working directory.
            ScriptEngine.Instance.ExecuteFile(@"resources/scripts/console.py");
            _console.Prompt(Prompt, Execute);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live dictionary; RegisterCommand lowercases keys, but entries added directly
        /// here skip that and ExecuteCommand cannot find mixed-case keys.
        /// </summary>
        public Dictionary<string, Command> Commands
        {
            get { return _commands; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Splits the line into tokens, lowercases the first and looks it up; for Spawn 3 "big
        /// rock" the name is spawn and args are 3 and big rock.
        /// </summary>
        public string ExecuteCommand(string commandLine)
        {
            string[] tokens = Tokenize(commandLine);

            if (tokens.Length == 0)
            {
                // An empty or all-whitespace line also throws, which is how Execute passes the
                // empty line that ends a block on to ExecuteScript.
                throw new CommandNotFoundException("Command not found", "", new string[0], commandLine);
            }

            string commandName = tokens[0].ToLower();
            string[] args = new string[tokens.Length - 1];
            Array.Copy(tokens, 1, args, 0, args.Length);
            Command command = null;

            if (_commands.TryGetValue(commandName, out command))
            {
                return command.Target(args);
            }

            throw new CommandNotFoundException("Command not found", commandName, args, commandLine);
        }

        private string[] Tokenize(string source)
        {
            List<string> tokens = new List<string>();

            foreach (Match m in regex.Matches(source))
            {
                // Every quote character is removed, not only the outer ones, so a"b becomes ab.
                tokens.Add(m.Value.Replace("\"", ""));
            }

            return tokens.ToArray();
        }

        public void RegisterCommand(string name, Command command)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so names that differ
            // only in case, such as Help and help, collide.
            _commands.Add(name.ToLower(), command);
        }

        public void ImportCommands()
        {
            // Only assemblies already loaded when this runs are scanned.
            ImportCommands(AppDomain.CurrentDomain.GetAssemblies());
        }

        public void ImportCommands(IEnumerable<Assembly> assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.GetCustomAttributes(typeof(ContainsCommands), false).Length > 0)
                    {
                        // Only static methods, public or not, are considered; instance methods
                        // with CommandAttribute are ignored.
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            object[] objects = method.GetCustomAttributes(typeof(CommandAttribute), true);

                            foreach (object o in objects)
                            {
                                CommandAttribute attribute = (CommandAttribute)o;
                                // CreateDelegate throws ArgumentException unless the method takes
                                // a string array and returns a string.
                                Command command = new Command(attribute.Name, attribute.Module, attribute.Parameters, attribute.Description, attribute.Help, (Func<string[], string>)Delegate.CreateDelegate(typeof(Func<string[], string>), method));
                                RegisterCommand(command.Name, command);
                            }
                        }
                    }
                }
            }

            GC.Collect(0, GCCollectionMode.Optimized);
        }

        public void SetSearchPaths(ICollection<string> paths)
        {
            ScriptEngine.Instance.SetSearchPaths(paths);
        }

        /// <summary>
        /// Reads the whole buffer, then empties it; bytes above 127 decode as '?' under
        /// ASCIIEncoding.
        /// </summary>
        private string getOutput()
        {
            byte[] data = new byte[PythonOutput.Length];
            PythonOutput.Position = 0;
            PythonOutput.Read(data, 0, (int)PythonOutput.Length);
            PythonOutput.Position = 0;
            // Truncating after the read keeps the next run's output from starting with text
            // already shown.
            PythonOutput.SetLength(0); //then it will overrite new content;
            return ASCIIEncoder.GetString(data);
        }

        /// <summary>
        /// For example, "for i in range(2):" opens a block and shows the continuation prompt, "
        /// print(i)" is appended, and an empty line runs both lines together.
        /// </summary>
        public void ExecuteScript(string code)
        {
            try
            {
                // Once a block is open, every non-empty line joins it whether or not it ends with
                // ':'.
                if (code != "" && (code[code.Length - 1] == ':' || multi != ""))
                {
                    multi += code + "\n";
                    _console.Prompt(PromptCont, Execute);
                }
                else if (multi != "" && code == "")
                {
                    string tmp = multi;
                    multi = "";
                    ScriptEngine.Instance.Execute(tmp);
                    // Block output is written as is, while single-line output below is passed
                    // through Chomp first.
                    _console.WriteLine(getOutput());
                    _console.Prompt(Prompt, Execute);
                }
                else
                {
                    ScriptEngine.Instance.Execute(code);
                    _console.WriteLine(_console.Chomp(getOutput()));
                    _console.Prompt(Prompt, Execute);
                }
            }
            catch (Exception e)
            {
                // When the engine throws, getOutput is skipped, so anything printed before the
                // failure stays in the stream and appears with the next output; a failing block is
                // already cleared from multi.
                _console.WriteLine("ERROR: " + e.Message);
                _console.Prompt(Prompt, Execute);
            }
        }

        /// <summary>
        /// Only CommandNotFoundException falls through to Python; other exceptions from a command's
        /// delegate propagate out without a new prompt.
        /// </summary>
        public void Execute(string input)
        {
            try
            {
                _console.WriteLine(ExecuteCommand(input));
                _console.Prompt(Prompt, Execute);
            }
            catch (CommandNotFoundException)
            {
                // A line inside an open block whose first token names a command runs that command
                // instead of joining the block.
                ExecuteScript(input);
            }
        }

        #endregion
    }
}
