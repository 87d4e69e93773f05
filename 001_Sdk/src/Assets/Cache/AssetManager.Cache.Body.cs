namespace Sdk.Assets.Cache;

internal sealed partial class AssetManagerCacheReader
{
    private sealed unsafe partial class BodyPipeline
    {
        /// <summary>The body bytes [start, end), waiting until the decompressor has produced them.</summary>
        public ReadOnlySpan<byte> GetRange(int start, int end)
        {
            if (start < 0 || end < start || end > _size)
                throw new InvalidDataException($"Cache range {start}..{end} is outside the body.");

            var spinner = new SpinWait();
            while (Volatile.Read(ref _bytesAvailable) < end)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                spinner.SpinOnce();
            }

            Exception? error = Volatile.Read(ref _error);
            if (error != null)
                throw new InvalidDataException("The cache body could not be decompressed.", error);

            return new ReadOnlySpan<byte>(_buffer + start, end - start);
        }
    }
}
