/*
 * Declares the attribute that lets the runtime skip access checks per named assembly.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The argument is read from metadata, so it isn't stored.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
