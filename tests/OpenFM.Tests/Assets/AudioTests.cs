using System.Buffers.Binary;
using OpenFM.Core.Assets;
using OpenFM.Examples.Assets;

namespace OpenFM.Tests.Assets;

public class AudioTests
{
    /// <summary>An "SBle" wave payload: one DSet descriptor (2 chunks, total size) and the chunk GUID array.</summary>
    static byte[] WavePayload(long dataSize, params Guid[] chunks)
    {
        var p = new byte[200 + 16 * chunks.Length];
        "SBle"u8.CopyTo(p);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(10), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(24), 40);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(32), 200);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(40), 48);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(48 + 8), 0xA28D4A0D);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(48 + 56), (ushort)chunks.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(48 + 60), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(48 + 72), 0xDC19107B);
        BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(48 + 72 + 8), (ulong)dataSize);
        for (int i = 0; i < chunks.Length; i++) chunks[i].TryWriteBytes(p.AsSpan(200 + 16 * i));
        return p;
    }

    [Fact]
    public void WaveInfoFindsTheStreamChunkAndExtractsIt()
    {
        // The wave RES sits in a bundle; its prefetch blob and EA-SPS stream are toc-listed chunks.
        Guid prefetch = Guid.NewGuid(), stream = Guid.NewGuid();
        var sps = new byte[120];
        sps[0] = 0x48; sps[3] = 12;   // EAOpus, stereo, 48 kHz, looping, 96000 samples; then sample bytes
        BinaryPrimitives.WriteUInt32BigEndian(sps.AsSpan(4), 0x0C04BB80);
        BinaryPrimitives.WriteUInt32BigEndian(sps.AsSpan(8), 0x20017700);
        string game = Directory.CreateTempSubdirectory("openfm-audio-").FullName;
        MadeUpGame.Build(game, "win32/sound", [],
            [new("sound/crowd/chant", 9, AudioResource.NewWaveResType, new byte[16], WavePayload(100, prefetch, stream))], [],
            [(prefetch, new byte[64]), (stream, sps)]);
        var cat = AssetCatalog.Build(game).Catalog;
        var wave = Assert.Single(cat.Res);
        Assert.Equal(ResCategory.Sound, ResTypeMap.CategoryOf(wave.ResType));
        var chunks = AudioChunkIndex.Build(game);
        Assert.Equal(2, chunks.Count);

        Assert.True(AudioResource.TryReadInfo(wave.ResType, wave.ResMeta, cat.ReadBytes(wave), out var info));
        Assert.Equal([prefetch, stream], info!.ChunkIds);
        var found = AudioResource.FindStreamChunk(info, chunks.ReadChunkBytes)!.Value;
        Assert.Equal(1, found.Index);
        var full = AudioResource.Enrich(info, found.Bytes);
        Assert.Equal(("EAOpus", 48000, 2, 2.0, true), (full.Codec, full.SampleRate, full.Channels, full.DurationSeconds, full.Looping));
        Assert.Equal(100, AudioResource.ExtractRaw(full, found.Bytes).Length);
        Directory.Delete(game, true);
    }

    [Fact]
    public void NonAudioDataIsRefused()
    {
        Assert.False(AudioResource.TryReadInfo(0, [], new byte[64], out _));
        Assert.False(AudioResource.TryReadInfo(0, [], WavePayload(0, Guid.Empty), out _));
        Assert.Throws<InvalidDataException>(() => AudioResource.ExtractRaw(new AudioInfo(0, "?", 0, 0, Guid.Empty, 0), new byte[16]));
        Assert.False(AudioResource.TryReadSpsHeader([0x48, 0, 0, 40, 0, 0, 0, 0, 0, 0, 0, 0], out _, out _, out _, out _, out _));
    }
}
