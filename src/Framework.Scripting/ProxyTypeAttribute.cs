/*
 * Records, on each generated proxy class, the original type whose marked methods it forwards to;
 * ScriptEngine.CreateProxyType attaches it.
 */
using System;

namespace Sollano.Framework.Scripting
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProxyTypeAttribute : Attribute
    {
        private Type _type;

        public Type Type
        {
            get { return _type; }
        }

        public ProxyTypeAttribute(Type type)
        {
            _type = type;
        }
    }
}
