/*
 * Read-only views over the asset manager's dictionaries that forward their change notifications,
 * so a view made once keeps showing later adds and removals.
 */
using System.Collections;
using System.Collections.Specialized;
using Sdk.Collections;

namespace Sdk.Assets.Collections;

public class ObservableValuesCollection<TKey, TValue> : IReadOnlyCollection<TValue>, INotifyCollectionChanged
{
    private readonly ObservableDictionary<TKey, TValue> _dictionary;

    public ObservableValuesCollection(ObservableDictionary<TKey, TValue> dictionary)
    {
        _dictionary = dictionary;
        _dictionary.CollectionChanged += (_, e) => CollectionChanged?.Invoke(this, e);
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public int Count => _dictionary.Count;

    public IEnumerator<TValue> GetEnumerator() => _dictionary.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ObservableEbxAssetValuesCollection(ObservableDictionary<string, EbxAssetEntry> dictionary)
    : ObservableValuesCollection<string, EbxAssetEntry>(dictionary);

public sealed class ObservableResAssetValuesCollection(ObservableDictionary<string, ResAssetEntry> dictionary)
    : ObservableValuesCollection<string, ResAssetEntry>(dictionary);

public class ReadOnlyObservableAssetCollection<T> : IReadOnlyCollection<T>, INotifyCollectionChanged
{
    private readonly IReadOnlyCollection<T> _source;

    public ReadOnlyObservableAssetCollection(IReadOnlyCollection<T> source)
    {
        _source = source;
        if (source is INotifyCollectionChanged notifying)
            notifying.CollectionChanged += (_, e) => CollectionChanged?.Invoke(this, e);
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public int Count => _source.Count;

    public IEnumerator<T> GetEnumerator() => _source.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ReadOnlyObservableEbxAssetCollection(ObservableEbxAssetValuesCollection source)
    : ReadOnlyObservableAssetCollection<EbxAssetEntry>(source);

public sealed class ReadOnlyObservableResAssetCollection(ObservableResAssetValuesCollection source)
    : ReadOnlyObservableAssetCollection<ResAssetEntry>(source);

public sealed class ReadOnlyObservableLegacyDictionaryValues(ObservableDictionary<ulong, LegacyFileEntry> dictionary)
    : ReadOnlyObservableAssetCollection<LegacyFileEntry>(new ObservableValuesCollection<ulong, LegacyFileEntry>(dictionary));
