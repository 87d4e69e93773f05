/*
 * Caches decoded mod icons per ulong key through weak references, so an unused image can be
 * collected and is rebuilt from the supplied buffer on the next request; while an image lives,
 * later buffers are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Media;

namespace Modding;

internal sealed class ModIconCache
{
    private readonly ConcurrentDictionary<ulong, IconEntry> _icons = new();

    internal ImageSource GetOrAdd(ulong key, byte[] buffer)
        => _icons.GetOrAdd(key, _ => new IconEntry()).GetOrCreate(buffer);

    private sealed class IconEntry
    {
        private readonly Lock _gate = new();
        private WeakReference<ImageSource>? _image;

        internal ImageSource GetOrCreate(byte[] buffer)
        {
            var cached = _image;
            if (cached is not null && cached.TryGetTarget(out var image))
                return image;

            // The recheck under the lock keeps concurrent callers for one key from creating two
            // images.
            lock (_gate)
            {
                cached = _image;
                if (cached is not null && cached.TryGetTarget(out image))
                    return image;

                var created = ModDetails.LoadImage(buffer, 96);
                _image = new WeakReference<ImageSource>(created);
                return created;
            }
        }
    }
}
