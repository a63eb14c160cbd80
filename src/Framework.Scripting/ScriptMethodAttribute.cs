/*
 * Marks methods for script exposure and their types for scanning; ScriptEngine reads Name, Module
 * and Parameters to shape glue functions, while ContainsScriptMethodsAttribute decides which types
 * ImportScriptMethods and CreateScriptProxyTypes visit.
 */
using System;

namespace Sollano.Framework.Scripting
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScriptMethodAttribute : Attribute
    {
        private string _module;
        private string _name;
        private int _parameters;
        private bool _returns;
        private string _help;

        public string Module
        {
            get { return _module; }
            set { _module = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        /// <summary>
        /// Parameters starts at -1, which tells ScriptEngine to use the method's own parameter
        /// names.
        /// </summary>
        public ScriptMethodAttribute()
        {
            _returns = true;
            _parameters = -1;
        }

        /// <summary>
        /// Any Parameters value other than -1 makes ScriptEngine write placeholder names instead of
        /// the method's own.
        /// </summary>
        public ScriptMethodAttribute(string name, string module, int parameters, bool returns, string help)
        {
            _name = name;
            _module = module;
            _parameters = parameters;
            _returns = returns;
            _help = help;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class ContainsScriptMethodsAttribute : Attribute
    {
        public ContainsScriptMethodsAttribute()
        {
        }
    }
}
