using System;

namespace Sdk.Reflection
{
    /// <summary>
    /// Attaches a unique GUID to a type for reflection and serialization.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Enum
            | AttributeTargets.Struct
            | AttributeTargets.Class
            | AttributeTargets.Method
            | AttributeTargets.Interface
            | AttributeTargets.Delegate,
        Inherited = false
    )]
    public sealed class TypeGuidAttribute : Attribute
    {
        /// <summary>
        /// Guid.Parse runs in the constructor, so a malformed string throws when the attribute is
        /// read, not at compile time.
        /// </summary>
        public Guid Guid { get; }

        public TypeGuidAttribute(string inGuid)
        {
            Guid = Guid.Parse(inGuid);
        }
    }
}
