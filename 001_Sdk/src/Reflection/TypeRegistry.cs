/*
 * The types EBX data can name. The game's generated SDK types are registered by the host
 * (RegisterAssembly or Register); data-defined types (TypeInfoAsset) are added while assets are
 * indexed. Lookups go by name, name hash or type GUID.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Sdk.IO;

namespace Sdk.Reflection;

public static class TypeRegistry
{
    private static readonly ConcurrentDictionary<string, ITypeInfo> ByName = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<uint, ITypeInfo> ByNameHash = new();
    private static readonly ConcurrentDictionary<Guid, ITypeInfo> ByGuid = new();

    /// <summary>Registers every type in the assembly that carries a TypeInfo or TypeGuid attribute.</summary>
    public static void RegisterAssembly(Assembly assembly)
    {
        foreach (Type type in assembly.GetTypes())
        {
            if (type.GetCustomAttribute<TypeInfoAttribute>() != null || type.GetCustomAttribute<TypeGuidAttribute>() != null)
                Register(type);
        }
    }

    public static ITypeInfo Register(Type type) => Add(new SdkTypeInfo(type));

    private static ITypeInfo Add(ITypeInfo typeInfo)
    {
        ByName[typeInfo.Name] = typeInfo;
        ByNameHash[typeInfo.NameHash] = typeInfo;
        if (typeInfo.Guid != Guid.Empty)
            ByGuid[typeInfo.Guid] = typeInfo;
        return typeInfo;
    }

    public static ITypeInfo? GetType(string name) => name != null && ByName.TryGetValue(name, out ITypeInfo t) ? t : null;

    public static ITypeInfo? GetType(uint nameHash) => ByNameHash.TryGetValue(nameHash, out ITypeInfo t) ? t : null;

    public static ITypeInfo? GetType(Guid guid) => ByGuid.TryGetValue(guid, out ITypeInfo t) ? t : null;

    public static Type? GetClrType(string name) => GetType(name)?.ClrType;

    public static IEnumerable<ITypeInfo> GetNamedTypes() => ByName.Values;

    public static bool IsTypeOrSubclassOf(string typeName, string baseTypeName) => IsTypeOrSubclassOf(typeName, GetClrType(baseTypeName));

    public static bool IsTypeOrSubclassOf(string typeName, Type? baseType)
    {
        Type? type = GetClrType(typeName);
        return type != null && baseType != null && (type == baseType || type.IsSubclassOf(baseType));
    }

    public static object? CreateInstance(Guid guid) => GetType(guid)?.CreateInstance();

    public static object? CreateInstance(uint nameHash) => GetType(nameHash)?.CreateInstance();

    /// <summary>
    /// Adds a data-defined type from a TypeInfoAsset's primary instance: its Name (or TypeName)
    /// property names the type, and the asset's primary instance GUID is its type GUID.
    /// </summary>
    public static void AddTypeInfoAsset(Guid guid, object primaryInstance)
    {
        PropertyInfo? nameProperty = primaryInstance.GetType().GetProperty("TypeName") ?? primaryInstance.GetType().GetProperty("Name");
        if (nameProperty?.GetValue(primaryInstance) is not string name || string.IsNullOrEmpty(name) || ByName.ContainsKey(name))
            return;
        Add(new DataDefinedTypeInfo(name, Hash.Djb2Hash.HashString32(name), guid));
    }

    /// <summary>The cache's type section: a count, then name, name hash and GUID of each data-defined type.</summary>
    public static void ReadCache(ref SpanReader reader)
    {
        int count = reader.Read7BitEncodedInt();
        for (int i = 0; i < count; i++)
        {
            string name = reader.ReadLengthPrefixedAsciiString();
            uint nameHash = reader.ReadUInt32LittleEndian();
            Guid guid = reader.ReadGuidLittleEndian();
            if (!ByName.ContainsKey(name))
                Add(new DataDefinedTypeInfo(name, nameHash, guid));
        }
    }

    /// <summary>Writes what ReadCache reads.</summary>
    public static void WriteCache(FileWriter writer)
    {
        DataDefinedTypeInfo[] types = ByName.Values.OfType<DataDefinedTypeInfo>().ToArray();
        writer.Write7BitEncodedInt(types.Length);
        foreach (DataDefinedTypeInfo type in types)
        {
            writer.WriteLengthPrefixedString(type.Name);
            writer.WriteUInt32LittleEndian(type.NameHash);
            writer.WriteGuid(type.Guid);
        }
    }
}
