/*
 * Attaches native type flags to a type, and SdkTypeInfo.Flags reads them ahead of its primitive
 * lookup. One constructor takes already-packed flags with alignment and total size. The other
 * builds native-type flags from a type code and category and leaves alignment and size at 0.
 */
using System;

namespace Sdk.Reflection
{
    /// <summary>
    /// Inherited is left at its default of true, unlike TypeGuidAttribute.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Enum
            | AttributeTargets.Struct
            | AttributeTargets.Class
            | AttributeTargets.Method
            | AttributeTargets.Interface
            | AttributeTargets.Delegate
    )]
    public sealed class TypeInfoAttribute : Attribute
    {
        public MemberInfoFlags Flags { get; }
        public byte Alignment { get; }
        public ushort TotalSize { get; }

        public TypeInfoAttribute(ushort flags, byte alignment, ushort totalSize)
        {
            Flags = new MemberInfoFlags(flags);
            Alignment = alignment;
            TotalSize = totalSize;
        }

        public TypeInfoAttribute(
            MemberInfoFlags.TypeCode type,
            MemberInfoFlags.TypeCategory category = MemberInfoFlags.TypeCategory.None
        )
        {
            Flags = new MemberInfoFlags(
                type,
                category,
                MemberInfoFlags.ModifierFlags.None,
                MemberInfoFlags.MemberType.NativeType
            );
            Alignment = 0;
            TotalSize = 0;
        }
    }
}
