/*
 * Common entry of the partition writers. CreateWriter picks the layout from the engine version,
 * the same threshold the readers use: the pre-2020 layout below 2020, RIFF from then on.
 */
using Sdk.Ebx.Serialization.Legacy;
using Sdk.Ebx.Serialization.Riff;
using Sdk.Games;

namespace Sdk.Ebx.Serialization;

public abstract class BaseEbxPartitionWriter : IDisposable
{
    protected readonly Stream _stream;
    private readonly bool _leaveOpen;

    protected BaseEbxPartitionWriter(Stream outStream, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(outStream);
        _stream = outStream;
        _leaveOpen = leaveOpen;
    }

    /// <summary>By default the caller keeps the stream, which is left after the written partition.</summary>
    public static BaseEbxPartitionWriter CreateWriter(Stream outStream, FileSystem? fs, Version frostbiteVersion, bool leaveOpen = true)
    {
        if (frostbiteVersion < FrostbiteVersions.V2020_0)
            return new EbxPartitionWriter(outStream, leaveOpen);
        return new EbxPartitionImageWriter(outStream, fs, leaveOpen);
    }

    public abstract void WritePartition(EbxPartition partition);

    public void Dispose()
    {
        if (!_leaveOpen)
            _stream.Dispose();
        GC.SuppressFinalize(this);
    }
}
