/*
 * Describes a CLR type for the SDK reflection layer. The constructor resolves name, name hash,
 * GUID and signature once through the cached TypeExtensions lookups, which map a List<T> to its
 * element type. Flags are rebuilt on every read. Instance creation goes through a factory built on
 * first use and kept in _factory.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Sdk.Reflection
{
    /// <summary>
    /// Concrete implementation of <see cref="ITypeInfo"/> wrapping a CLR <see cref="Type"/>.
    /// </summary>
    public sealed class SdkTypeInfo : ITypeInfo
    {
        public string Name { get; }
        public uint NameHash { get; }
        public Guid Guid { get; }
        public uint Signature { get; }
        public Type ClrType { get; }
        /// <summary>
        /// Precedence is TypeInfoAttribute, then the primitive table, then Unknown. For example, a
        /// List&lt;T&gt; whose T carries an attribute with category Class yields T's type code with
        /// category Array. A list of a type found in neither place falls to the default and reports
        /// Primitive, not Array.
        /// </summary>
        public MemberInfoFlags Flags
        {
            get
            {
                var type = ClrType;
                var typeCategory = MemberInfoFlags.TypeCategory.Primitive;

                // For list types, get flags from element type
                if (type.IsListType(out var elementType))
                {
                    type = elementType;
                    typeCategory = MemberInfoFlags.TypeCategory.Array;
                }

                // Try to get flags from TypeInfoAttribute on the type
                var attr = type.GetTypeInfoAttribute();
                // Category comes from the attribute, except that a list of an attributed type
                // gets Array here.
                if (attr?.Flags is { } attrFlags)
                {
                    // The attribute's type code is always kept, and only an Array category from
                    // the list check replaces the attribute's own category.
                    return new MemberInfoFlags(
                        attrFlags.GetTypeCode(),
                        typeCategory == MemberInfoFlags.TypeCategory.Array ? typeCategory : attrFlags.GetTypeCategory(),
                        MemberInfoFlags.ModifierFlags.None,
                        MemberInfoFlags.MemberType.NativeType
                    );
                }

                // Check if it's a primitive type
                var primitiveType = GetPrimitiveTypeCode(type);
                if (primitiveType.HasValue)
                {
                    return new MemberInfoFlags(
                        primitiveType.Value,
                        typeCategory,
                        MemberInfoFlags.ModifierFlags.None,
                        MemberInfoFlags.MemberType.NativeType
                    );
                }

                // Default: Unknown
                return new MemberInfoFlags(
                    MemberInfoFlags.TypeCode.Unknown,
                    MemberInfoFlags.TypeCategory.Primitive,
                    MemberInfoFlags.ModifierFlags.None,
                    MemberInfoFlags.MemberType.NativeType
                );
            }
        }

        public SdkTypeInfo(Type inType)
        {
            ClrType = inType;
            Name = inType.GetName();
            NameHash = inType.GetNameHash();
            Guid = inType.GetGuid();
            Signature = inType.GetSignature();
        }

        /// <summary>
        /// The first call builds the factory from ClrType; later calls reuse it, so only the
        /// delegate invocation repeats.
        /// </summary>
        public object? CreateInstance() => (_factory ??= PropertyAccessor.CreateFactory(ClrType))();

        public bool IsSubclassOf(ITypeInfo inType)
        {
            // Returns false when the other info has no CLR type; Type.IsSubclassOf is strict, so a
            // type is not its own subclass.
            return inType.ClrType is { } clrType && ClrType.IsSubclassOf(clrType);
        }

        private static MemberInfoFlags.TypeCode? GetPrimitiveTypeCode(Type type)
        {
            return PrimitiveTypes.GetTypeCode(type);
        }

        private Func<object?>? _factory;
    }
}
