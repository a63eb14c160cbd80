# Start-up script of ConsoleInterpreter: it runs once, after Console and ScriptEngine are set,
# before the first prompt.
Console.WriteLine(ScriptEngine.LanguageDisplayName + " console")
