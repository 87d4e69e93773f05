using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Sdk.Hash;
using Sdk.Serialization;

namespace Sdk.Reflection
{
    public static class TypeExtensions
    {
        /// <summary>
        /// One cache per attribute lookup, keyed by member. Entries are never removed, so they live
        /// for the process.
        /// </summary>
        private static readonly ConcurrentDictionary<MemberInfo, Guid> _guidCache = new();
        private static readonly ConcurrentDictionary<MemberInfo, uint> _signatureCache = new();
        private static readonly ConcurrentDictionary<MemberInfo, uint> _nameHashCache = new();
        private static readonly ConcurrentDictionary<MemberInfo, string> _nameCache = new();
        private static readonly ConcurrentDictionary<MemberInfo, bool> _isTransientCache = new();
        private static readonly ConcurrentDictionary<MemberInfo, TypeInfoAttribute?> _typeInfoCache = new();

        /// <summary>
        /// Checks if a type is a <see cref="List{T}"/> and outputs the element type.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <param name="elementType">The element type if this is a List type.</param>
        /// <returns>True if the type is a List&lt;T&gt;.</returns>
        public static bool IsListType(this Type type, out Type? elementType)
        {
            // Only List<T> itself counts; arrays, other collections and types derived from List<T>
            // are not treated as lists.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                elementType = type.GenericTypeArguments[0];
                return true;
            }
            elementType = null;
            return false;
        }

        /// <summary>
        /// Returns true if the type is a List&lt;T&gt; generic type.
        /// </summary>
        public static bool IsListType(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        /// <summary>
        /// Gets the resource name from <see cref="OriginalNameAttribute"/>, or the member name if not present.
        /// </summary>
        public static string GetName(this MemberInfo member)
        {
            // GetOrAdd may run the factory more than once under contention; the result is
            // deterministic, so any copy is fine.
            return _nameCache.GetOrAdd(
                member,
                static m =>
                {
                    // An explicit name wins over list and primitive handling, even on a List<T>.
                    if (m.GetCustomAttribute<OriginalNameAttribute>() is { } originalName)
                    {
                        return originalName.Name;
                    }

                    // Handle Type directly to get primitive type names
                    if (m is Type t)
                    {
                        // For list types, return the name of the element type
                        if (t.IsListType(out var elementType))
                        {
                            // Recurses, so List<List<int>> resolves to the innermost element's
                            // name.
                            return elementType!.GetName();
                        }

                        if (PrimitiveTypes.GetName(t) is { } primitiveName)
                        {
                            return primitiveName;
                        }
                    }

                    // Fallback is the CLR name, so generic types keep their arity suffix, e.g.
                    // "Dictionary`2".
                    return m.Name;
                }
            );
        }

        /// <summary>
        /// Gets the type's GUID from <see cref="TypeGuidAttribute"/>.
        /// For primitive types, looks up the registered SDK type.
        /// </summary>
        public static Guid GetGuid(this MemberInfo member)
        {
            return _guidCache.GetOrAdd(
                member,
                static m =>
                {
                    // Inherited defaults to true in GetCustomAttribute, but TypeGuidAttribute is
                    // declared Inherited = false, so subclasses do not pick up a base GUID.
                    if (m.GetCustomAttribute<TypeGuidAttribute>() is { } typeGuid)
                    {
                        return typeGuid.Guid;
                    }

                    if (m is Type t)
                    {
                        // For list types, return the GUID of the element type
                        if (t.IsListType(out var elementType))
                        {
                            return elementType!.GetGuid();
                        }

                        if (PrimitiveTypes.GetName(t) is { } primitiveName)
                        {
                            var sdkType = TypeRegistry.GetType(primitiveName);
                            // Skipping the case where the registered type is t itself stops
                            // GetGuid recursing into its own wrapper's construction.
                            if (sdkType != null && sdkType.ClrType != t)
                            {
                                return sdkType.Guid;
                            }
                        }
                    }

                    // Empty GUID means "no identity"; callers cannot tell this apart from an
                    // unregistered primitive.
                    return Guid.Empty;
                }
            );
        }

        /// <summary>
        /// Gets the type's signature from <see cref="TypeSignatureAttribute"/>.
        /// For list types, returns the element type's signature.
        /// </summary>
        public static uint GetSignature(this MemberInfo member)
        {
            return _signatureCache.GetOrAdd(
                member,
                static m =>
                {
                    if (m.GetCustomAttribute<TypeSignatureAttribute>() is { } typeSignature)
                    {
                        return typeSignature.Signature;
                    }

                    // For list types, use the element type's signature
                    if (m is Type { } type && type.IsListType(out var elementType))
                    {
                        return elementType!.GetSignature();
                    }

                    // Zero marks a type with no signature.
                    return 0;
                }
            );
        }

        /// <summary>
        /// Gets the field's name hash from <see cref="NameHashAttribute"/>, or computes it from the name.
        /// For list types, returns the element type's name hash.
        /// </summary>
        public static uint GetNameHash(this MemberInfo member)
        {
            return _nameHashCache.GetOrAdd(
                member,
                static m =>
                {
                    if (m.GetCustomAttribute<NameHashAttribute>() is { } nameHash)
                    {
                        return nameHash.Hash;
                    }

                    // For list types, use the element type's name hash
                    if (m is Type { } type && type.IsListType(out var elementType))
                    {
                        return elementType!.GetNameHash();
                    }

                    // The hash is over the resolved name, so an OriginalNameAttribute changes it;
                    // a List<T> never reaches here, having taken its element's hash above.
                    return Djb2Hash.HashString32(m.GetName());
                }
            );
        }

        public static bool IsTransient(this MemberInfo member)
        {
            return _isTransientCache.GetOrAdd(
                member,
                static m => m.GetCustomAttribute<IsTransientAttribute>() is not null
            );
        }

        public static TypeInfoAttribute? GetTypeInfoAttribute(this MemberInfo member)
        {
            // Null results are cached too, so missing attributes are looked up only once per
            // member.
            return _typeInfoCache.GetOrAdd(
                member,
                static m => m.GetCustomAttribute<TypeInfoAttribute>()
            );
        }
    }
}
