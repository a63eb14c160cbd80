/*
 * Exercises the process-wide ScriptEngine: running code and files, capturing print, moving
 * variables between host and script, surfacing script errors, creating script objects, importing
 * modules and exposing host methods. Each test calls Initialize(false) on the shared instance
 * before its body runs. ScriptFunctions and Counter supply the attributed methods that
 * ImportScriptMethods and CreateScriptProxyTypes take from this assembly.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Text;
using Xunit;

// ScriptEngine is one instance for the process: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sollano.Framework.Scripting.Tests
{
    [ContainsScriptMethods]
    public class ScriptFunctions
    {
        /// <summary>
        /// Exposed to scripts under its own name: Twice(21) gives 42.
        /// </summary>
        [ScriptMethod]
        public static int Twice(int value) { return value * 2; }

        /// <summary>
        /// Name replaces the method name, so scripts call join_words and 'Join' is absent from
        /// dir().
        /// </summary>
        [ScriptMethod(Name = "join_words")]
        public static string Join(string first, string second) { return first + " " + second; }

        /// <summary>
        /// Parameters = 2 fixes the script-side arity: Sum(3, 4) gives 7, while Sum(1, 2, 3)
        /// throws.
        /// </summary>
        [ScriptMethod(Parameters = 2)]
        public static int Sum(params int[] values) { int sum = 0; foreach (int v in values) sum += v; return sum; }

        /// <summary>
        /// With Module set, the method is not among the script's global names.
        /// </summary>
        [ScriptMethod(Module = "tools")]
        public static int Hidden() { return 1; }
    }

    /// <summary>
    /// Instance methods marked ScriptMethod are reachable through the proxy. Reset has no
    /// attribute, so a script that calls it gets MissingMemberException.
    /// </summary>
    [ContainsScriptMethods]
    public class Counter
    {
        private int _count;

        [ScriptMethod]
        public int Next() { return ++_count; }

        [ScriptMethod]
        public int AddTo(int k) { _count += k; return _count; }

        public void Reset() { _count = 0; }
    }

    public class ScriptEngineTests
    {
        private readonly ScriptEngine _engine = ScriptEngine.Instance;

        public ScriptEngineTests()
        {
            _engine.Initialize(false);
        }

        [Fact]
        public void ExecutesCodeAndCapturesPrint()
        {
            MemoryStream output = new MemoryStream();
            // print output goes to this stream, and TrimEnd removes the line break that print
            // appends.
            _engine.SetOutput(output, Encoding.ASCII);
            _engine.Execute("print('hello from python')");
            Assert.Equal("hello from python", Encoding.ASCII.GetString(output.ToArray()).TrimEnd());
            Assert.Equal("IronPython 3.4.2", _engine.LanguageDisplayName);
        }

        [Fact]
        public void ExecutesFile()
        {
            // A GUID name keeps runs from colliding. The finally block deletes the file even if
            // execution throws, and the variable stays readable after the deletion.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".py");
            File.WriteAllText(path, "from_file = 6 * 7\n");
            try
            {
                _engine.ExecuteFile(path);
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Equal(42, _engine.GetVariable<int>("from_file"));
        }

        [Fact]
        public void PassesVariablesBothWays()
        {
            // 20 goes in as given, the script computes taken = 21, and GetVariable<int> reads it
            // back as a host int.
            _engine.SetVariable("given", 20);
            _engine.Execute("taken = given + 1\nname = 'py'");
            Assert.Equal(21, _engine.GetVariable<int>("taken"));
            Assert.Equal("py", _engine.GetVariable("name"));
        }

        [Fact]
        public void ScriptErrorsReachTheHost()
        {
            // A runtime raise, a syntax error and a read of an unset variable each surface as a
            // host exception.
            Assert.ThrowsAny<Exception>(() => _engine.Execute("raise ValueError('bad')"));
            Assert.ThrowsAny<Exception>(() => _engine.Execute("def broken("));
            Assert.ThrowsAny<Exception>(() => _engine.GetVariable("never_set"));
        }

        [Fact]
        public void CreatesScriptClassesAndCallsScriptFunctions()
        {
            _engine.Execute("class Point:\n    def __init__(self, x=0, y=0):\n        self.x, self.y = x, y\n    def total(self):\n        return self.x + self.y\ndef add(a, b):\n    return a + b");

            // Create takes a class name or the class object and passes the remaining arguments to
            // __init__. It returns an ObjectHandle that Unwrap turns into the script object.
            _engine.SetVariable("by_name", ((ObjectHandle)_engine.Create("Point", 2, 3)).Unwrap());
            _engine.SetVariable("by_object", ((ObjectHandle)_engine.Create(_engine.GetVariable("Point"), 4, 5)).Unwrap());
            // With no arguments the defaults x = 0 and y = 0 apply, so totals reads [2+3, 4+5,
            // 0+0] = [5, 9, 0].
            _engine.SetVariable("empty", ((ObjectHandle)_engine.Create("Point")).Unwrap());
            _engine.Execute("totals = str([by_name.total(), by_object.total(), empty.total()])\nis_point = isinstance(by_name, Point)");

            Assert.Equal("[5, 9, 0]", _engine.GetVariable<string>("totals"));
            Assert.True(_engine.GetVariable<bool>("is_point"));
            // OpCall invokes a script callable with host arguments: add(3, 4) = 7.
            Assert.Equal(7, _engine.OpCall(_engine.GetVariable("add"), 3, 4));
        }

        [Fact]
        public void ImportsModulesFromSearchPaths()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "greeting.py"), "def hello(who):\n    return 'hello ' + who\n");
            try
            {
                // The search path lets import find greeting.py, and the module is loaded before
                // the folder is deleted.
                _engine.SetSearchPaths(new[] { folder });
                _engine.Execute("import greeting\ngreeted = greeting.hello('host')");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
            Assert.Equal("hello host", _engine.GetVariable<string>("greeted"));
        }

        [Fact]
        public void ImportsStaticScriptMethodsAsFunctions()
        {
            // Brings the static ScriptMethod members of ScriptFunctions into the script's global
            // names.
            _engine.ImportScriptMethods(new[] { typeof(ScriptFunctions).Assembly });
            _engine.Execute("twice = Twice(21)\njoined = join_words('a', 'b')\nsummed = Sum(3, 4)\nhas_join = 'Join' in dir()\nhas_hidden = 'Hidden' in dir()");

            Assert.Equal(42, _engine.GetVariable<int>("twice"));
            Assert.Equal("a b", _engine.GetVariable<string>("joined"));
            Assert.Equal(7, _engine.GetVariable<int>("summed"));
            Assert.False(_engine.GetVariable<bool>("has_join"));
            Assert.False(_engine.GetVariable<bool>("has_hidden"));
            Assert.ThrowsAny<Exception>(() => _engine.Execute("Sum(1, 2, 3)"));
        }

        [Fact]
        public void ScriptsSeeOnlyTheScriptMethodsOfAnInstance()
        {
            // CreateScriptProxyTypes defines the assembly ScriptProxies: once a process.
            _engine.CreateScriptProxyTypes(new[] { typeof(Counter).Assembly });
            // The plain Counter goes in, yet the script sees only its ScriptMethod members: Next
            // gives 1, then AddTo(10) gives 11.
            _engine.SetVariable("counter", new Counter());
            _engine.Execute("first = counter.Next()\nadded = counter.AddTo(10)");

            Assert.Equal(1, _engine.GetVariable<int>("first"));
            Assert.Equal(11, _engine.GetVariable<int>("added"));
            Assert.Throws<MissingMemberException>(() => _engine.Execute("counter.Reset()"));
        }
    }
}
