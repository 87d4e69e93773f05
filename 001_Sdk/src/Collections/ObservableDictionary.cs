using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Sdk.Collections;

/// <summary>
/// A dictionary that implements <see cref="INotifyCollectionChanged"/> and
/// <see cref="INotifyPropertyChanged"/> for data binding.
/// Supports bulk-load suppression via <see cref="SuppressNotifications"/>.
/// </summary>
public sealed class ObservableDictionary<TKey, TValue> :
    IDictionary<TKey, TValue>,
    INotifyCollectionChanged,
    INotifyPropertyChanged
    where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> _dictionary;

    /// <summary>
    /// The event args never change, so shared static instances avoid an allocation on every change.
    /// </summary>
    private static readonly PropertyChangedEventArgs _countPropertyChangedEventArgs = new("Count");
    private static readonly NotifyCollectionChangedEventArgs _resetCollectionChangedEventArgs =
        new(NotifyCollectionChangedAction.Reset);

    /// <summary>When <see langword="true"/>, all collection-changed and property-changed events are suppressed.</summary>
    public bool SuppressNotifications { get; set; }

    /// <summary>Raised when the contents of the dictionary change.</summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>Raised when a property value changes (only "Count" is relevant).</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Initialises a new instance with default equality comparer.</summary>
    public ObservableDictionary()
    {
        _dictionary = new Dictionary<TKey, TValue>();
    }

    /// <summary>Initialises a new instance with the specified equality comparer.</summary>
    public ObservableDictionary(IEqualityComparer<TKey> comparer)
    {
        _dictionary = new Dictionary<TKey, TValue>(comparer);
    }

    /// <summary>Initialises a new instance with the specified initial capacity.</summary>
    public ObservableDictionary(int capacity)
    {
        _dictionary = new Dictionary<TKey, TValue>(capacity);
    }

    /// <summary>Initialises a new instance with the specified capacity and equality comparer.</summary>
    public ObservableDictionary(int capacity, IEqualityComparer<TKey> comparer)
    {
        _dictionary = new Dictionary<TKey, TValue>(capacity, comparer);
    }

    /// <summary>Gets or sets the value for the specified key.</summary>
    public TValue this[TKey key]
    {
        get => _dictionary[key];
        set
        {
            // The old value is captured before the overwrite so that Replace can report it.
            bool isNew = !_dictionary.TryGetValue(key, out TValue? oldValue);
            _dictionary[key] = value;

            if (SuppressNotifications)
            {
                return;
            }

            // Count changes only when a key is added. A replace raises just CollectionChanged.
            if (isNew)
            {
                if (CollectionChanged is not null)
                {
                    // The Add and Remove events carry only the value, not the key or an index.
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add, value));
                }

                if (PropertyChanged is not null)
                {
                    OnPropertyChanged(_countPropertyChangedEventArgs);
                }
            }
            else if (CollectionChanged is not null)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace, value, oldValue));
            }
        }
    }

    /// <summary>Gets the collection of keys.</summary>
    public ICollection<TKey> Keys => _dictionary.Keys;

    /// <summary>Gets the collection of values.</summary>
    public ICollection<TValue> Values => _dictionary.Values;

    /// <summary>Gets the number of key/value pairs.</summary>
    public int Count => _dictionary.Count;

    /// <summary>Always <see langword="false"/>.</summary>
    public bool IsReadOnly => false;

    /// <summary>Adds a key/value pair to the dictionary.</summary>
    public void Add(TKey key, TValue value)
    {
        // Dictionary.Add throws on a duplicate key, before any event is raised.
        _dictionary.Add(key, value);

        if (!SuppressNotifications)
        {
            if (CollectionChanged is not null)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add, value));
            }

            if (PropertyChanged is not null)
            {
                OnPropertyChanged(_countPropertyChangedEventArgs);
            }
        }
    }

    /// <summary>Adds a key/value pair to the dictionary.</summary>
    public void Add(KeyValuePair<TKey, TValue> item)
    {
        Add(item.Key, item.Value);
    }

    /// <summary>Removes the key/value pair for the specified key.</summary>
    public bool Remove(TKey key)
    {
        if (!_dictionary.Remove(key, out TValue? removedValue))
        {
            return false;
        }

        if (!SuppressNotifications)
        {
            if (CollectionChanged is not null)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Remove, removedValue));
            }

            if (PropertyChanged is not null)
            {
                OnPropertyChanged(_countPropertyChangedEventArgs);
            }
        }

        return true;
    }

    /// <summary>Removes the entry when both key and value match.</summary>
    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
        // Values are compared with the default comparer, not the dictionary's key comparer.
        if (!_dictionary.TryGetValue(item.Key, out TValue? value) ||
            !EqualityComparer<TValue>.Default.Equals(value, item.Value))
        {
            return false;
        }

        return Remove(item.Key);
    }

    /// <summary>Removes all entries from the dictionary.</summary>
    public void Clear()
    {
        // Reset and Count are raised even when the dictionary was already empty.
        _dictionary.Clear();

        if (!SuppressNotifications)
        {
            if (CollectionChanged is not null)
            {
                OnCollectionChanged(_resetCollectionChangedEventArgs);
            }

            if (PropertyChanged is not null)
            {
                OnPropertyChanged(_countPropertyChangedEventArgs);
            }
        }
    }

    /// <summary>Determines whether the dictionary contains the specified key.</summary>
    public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

    /// <summary>Determines whether the dictionary contains the specified key/value pair.</summary>
    public bool Contains(KeyValuePair<TKey, TValue> item) =>
        _dictionary.Contains(item);

    /// <summary>
    /// Gets the value associated with the specified key.
    /// Returns the default value and <see langword="false"/> if the key is absent.
    /// </summary>
    public bool TryGetValue(TKey key, out TValue value) =>
        _dictionary.TryGetValue(key, out value!);

    /// <summary>Copies the entries to an array starting at the given index.</summary>
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) =>
        ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).CopyTo(array, arrayIndex);

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Gets a reference to the value associated with the specified key, or adds a default value
    /// if the key is absent. Provides in-place mutation without a separate lookup + store.
    /// </summary>
    public ref TValue GetValueRefOrAddDefault(TKey key, out bool exists)
    {
        // Changes made through the returned reference, including an added key, raise no events.
        return ref CollectionsMarshal.GetValueRefOrAddDefault(_dictionary, key, out exists);
    }

    /// <summary>
    /// Trims the excess capacity from the internal dictionary.
    /// </summary>
    public void TrimExcess() => _dictionary.TrimExcess();

    /// <summary>Re-enables notifications and fires Reset + Count events.</summary>
    public void RaiseBulkLoadComplete()
    {
        // Notifications are re-enabled first, and the events fire even when no handler changes
        // were suppressed.
        SuppressNotifications = false;
        OnCollectionChanged(_resetCollectionChangedEventArgs);
        OnPropertyChanged(_countPropertyChangedEventArgs);
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        => CollectionChanged?.Invoke(this, e);

    private void OnPropertyChanged(PropertyChangedEventArgs e)
        => PropertyChanged?.Invoke(this, e);
}
