/*
 * Holds an in-memory document that is either a keyed object (an ordered list of name/value
 * elements) or an array (an ordered list of values), never both. Each constructor fills exactly
 * one backing list and leaves the other null, and IsObject, IsArray, Count and the throwing
 * Elements and Items accessors all rely on that. Lookups scan the elements in order and match
 * names ordinally, so the first match wins. Every add or set passes the value through
 * SanitizeValue, so unsigned 32- and 64-bit integers are stored as their signed counterparts
 * before they reach the writer.
 */
using System;
using System.Collections.Generic;

namespace Sdk.DbObject;

public sealed class DbObject
{
    /// <summary>
    /// Non-null only for object-kind instances; the two lists are mutually exclusive, so a null
    /// here means _items is set.
    /// </summary>
    private readonly List<DbObjectElement>? _elements;
    private readonly List<object>? _items;

    /// <summary>
    /// Whether this db object represents an array.
    /// </summary>
    public bool IsArray
    {
        get
        {
            return _items != null;
        }
    }

    /// <summary>
    /// Whether this db object represents an object.
    /// </summary>
    public bool IsObject
    {
        get
        {
            return _elements != null;
        }
    }

    /// <summary>
    /// List representing the elements of the db object.
    /// Throws if this object is actually an Array instead of an Object.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when calling on a DbObject representing an array.</exception>
    public List<DbObjectElement> Elements
    {
        get => _elements ?? throw new InvalidOperationException("This DbObject is an array, not an object.");
    }

    /// <summary>
    /// List representing the items of the db object.
    /// Throws if this object is actually an Object instead of an Array.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when calling on a DbObject representing an object.</exception>
    public List<object> Items
    {
        get => _items ?? throw new InvalidOperationException("This DbObject is an object, not an array.");
    }

    /// <summary>
    /// The element or item count of the DbObject.
    /// </summary>
    public int Count
    {
        // The null-forgiving operators hold because construction guarantees exactly one list is
        // non-null, so an instance that is not an array falls through to _elements.
        get => IsArray ? _items!.Count : _elements!.Count;
    }

    /// <summary>
    /// Internal constructor to initialize an object-type DbObject.
    /// </summary>
    /// <param name="elements">The list of DbObjectElement to initialize with.</param>
    /// <exception cref="ArgumentNullException">Thrown when the elements list is null.</exception>
    internal DbObject(List<DbObjectElement> elements)
    {
        _elements = elements ?? throw new ArgumentNullException(nameof(elements));
    }

    /// <summary>
    /// Internal constructor to initialize an array-type DbObject.
    /// </summary>
    /// <param name="items">The list of objects to initialize with.</param>
    /// <exception cref="ArgumentNullException">Thrown when the items list is null.</exception>
    internal DbObject(List<object> items)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
    }

    /// <summary>
    /// Factory method to create a new DbObject as an object.
    /// </summary>
    /// <param name="capacity">The initial capacity of the internal list.</param>
    /// <returns>A new DbObject instance representing an object.</returns>
    public static DbObject CreateObject(int capacity = 0) => new(new List<DbObjectElement>(capacity));

    /// <summary>
    /// Factory method to create a new DbObject as an array.
    /// </summary>
    /// <param name="capacity">The initial capacity of the internal list.</param>
    /// <returns>A new DbObject instance representing an array.</returns>
    public static DbObject CreateArray(int capacity = 0) => new(new List<object>(capacity));

    /// <summary>
    /// Finds the first element with the given field name.
    /// </summary>
    /// <param name="fieldName">The name of the field to find.</param>
    /// <returns>The element or null if not found.</returns>
    /// <exception cref="ArgumentNullException">Thrown if fieldName is null.</exception>
    public DbObjectElement? FindElement(string fieldName)
    {
        // Reading Elements below throws InvalidOperationException for an array-kind instance, so
        // lookups only work on objects. AddValue allows duplicate names, and this linear scan
        // returns the earliest one.
        ArgumentNullException.ThrowIfNull(fieldName);

        foreach (var element in Elements)
        {
            if (string.Equals(element.FieldName, fieldName, StringComparison.Ordinal))
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the value of the first matching field or a default value.
    /// </summary>
    /// <typeparam name="T">The type to cast the value to.</typeparam>
    /// <param name="fieldName">The field to retrieve.</param>
    /// <returns>The value converted to T, or default(T) if the field doesn't exist.</returns>
    public T? GetValue<T>(string fieldName) => GetValue(fieldName, default(T));

    /// <summary>
    /// Gets the value of the first matching field or a default value.
    /// </summary>
    /// <typeparam name="T">The type to cast the value to.</typeparam>
    /// <param name="fieldName">The field to retrieve.</param>
    /// <param name="defaultValue">The value to return if the field doesn't exist.</param>
    /// <returns>The value converted to T, or defaultValue if the field doesn't exist.</returns>
    public T GetValue<T>(string fieldName, T defaultValue)
    {
        var element = FindElement(fieldName);

        if (element == null)
        {
            return defaultValue;
        }

        // FindElement returns a nullable struct, so the first .Value unwraps it and the second
        // reads the stored object.
        var rawValue = element.Value.Value;

        // If the value represents the expected type, cast or convert appropriately
        if (rawValue is T typedValue)
        {
            return typedValue;
        }

        // When the stored type differs, Convert.ChangeType converts through IConvertible using the
        // invariant culture: a stored int 5 read as long gives 5L, and a stored string "2.5" read
        // as double gives 2.5. A value that cannot convert, such as a byte[] read as int, throws
        // InvalidCastException, and a stored long 5000000000 read as int throws OverflowException.
        return (T)Convert.ChangeType(
                rawValue,
                typeof(T),
                System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries to get the value of the first matching field.
    /// </summary>
    /// <param name="fieldName">The field to retrieve.</param>
    /// <param name="value">The out parameter in which to store the value of the field, null if not found.</param>
    /// <returns>True if the field exists.</returns>
    public bool TryGetValue(string fieldName, out object? value)
    {
        // Unlike GetValue, no conversion happens here; the raw stored object is returned, in its
        // signed form if it was added as uint or ulong.
        var element = FindElement(fieldName);

        if (element != null)
        {
            value = element.Value.Value;

            return true;
        }

        value = null;

        return false;
    }

    /// <summary>
    ///  Adds a new field-value pair.
    /// </summary>
    /// <param name="fieldName">The name of the field to add.</param>
    /// <param name="value">The value of the field to set.</param>
    /// <exception cref="ArgumentNullException">Thrown if the field name is null.</exception>
    public void AddValue(string fieldName, object value)
    {
        // There is no duplicate check: adding an existing name appends a second element that
        // FindElement, GetValue and SetValue never reach, because they stop at the first match.
        ArgumentNullException.ThrowIfNull(fieldName);

        // SanitizeValue stores a uint as int and a ulong as long by explicit cast; in an unchecked
        // context, uint 4294967295 becomes -1.
        Elements.Add(new(fieldName, SanitizeValue(value)));
    }

    /// <summary>
    /// Appends to the array list; when this instance is an object, the Items accessor throws
    /// InvalidOperationException.
    /// </summary>
    public void AddItem(object value)
    {
        Items.Add(SanitizeValue(value));
    }

    /// <summary>
    ///  Adds a new field-value pair or updates the value if the field already exists.
    /// </summary>
    /// <param name="fieldName">The name of the field to add or update.</param>
    /// <param name="newValue">The new value of the field (ignored if null).</param>
    /// <exception cref="ArgumentNullException">Thrown if the field name is null.</exception>
    public void SetValue(string fieldName, object? newValue)
    {
        ArgumentNullException.ThrowIfNull(fieldName);

        // A null value leaves the document unchanged rather than removing or nulling the field.
        if (newValue == null)
        {
            return;
        }

        // Only the first element with a matching name is replaced, and in place, so field order is
        // kept and later duplicates stay untouched.
        var sanitizedValue = SanitizeValue(newValue);

        // Try to find the existing field index.
        for (int i = 0; i < Elements.Count; i++)
        {
            if (string.Equals(Elements[i].FieldName, fieldName, StringComparison.Ordinal))
            {
                Elements[i] = new(fieldName, sanitizedValue);
                return;
            }
        }

        // With no match, the element is appended at the end, as AddValue does.
        Elements.Add(new(fieldName, sanitizedValue));
    }

    /// <summary>
    /// Determines whether a field with the given name exists.
    /// </summary>
    /// <param name="fieldName">The name of the field to check.</param>
    /// <returns>True if the field exists; otherwise, false.</returns>
    public bool HasValue(string fieldName)
    {
        // FindElement returns a nullable struct, so HasValue here is the Nullable property, true
        // when some element matched.
        return FindElement(fieldName).HasValue;
    }

    /// <summary>
    /// Converts unsigned integral values to signed ones.
    /// </summary>
    /// <param name="value">The value to sanitize.</param>
    private static object? SanitizeValue(object value) => value is uint valueAsUint ? (int)valueAsUint : value is ulong valueAsULong ? (long)valueAsULong : value;
}
