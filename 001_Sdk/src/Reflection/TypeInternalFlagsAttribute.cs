/*
 * Holds a raw 16-bit flags value on a type, enum, method or delegate; Inherited = false keeps
 * derived classes from picking it up through attribute lookup.
 */
using System;

namespace Sdk.Reflection
{
    [AttributeUsage(
        AttributeTargets.Enum
            | AttributeTargets.Struct
            | AttributeTargets.Class
            | AttributeTargets.Method
            | AttributeTargets.Interface
            | AttributeTargets.Delegate,
        Inherited = false
    )]
    public sealed class TypeInternalFlagsAttribute : Attribute
    {
        public ushort Flags { get; }

        public TypeInternalFlagsAttribute(ushort flags)
        {
            Flags = flags;
        }
    }
}
