/*
 * Turns an audio asset payload into an AudioInfo, then completes it from the sample stream.
 * TryReadInfo reads only the asset payload and yields the chunk GUIDs and an optional total size,
 * with the codec still unknown. The caller fetches chunk bytes, FindStreamChunk picks the first
 * chunk that begins with an EA-SPS header, and Enrich copies in codec, rate, channels, sample
 * count and looping. ExtractRaw trims that chunk to the known size for saving, and TryConvertToWav
 * passes the saved file to vgmstream-cli to produce a WAV. The class keeps no state; everything
 * travels through arguments.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace OpenFM.Core.Assets;

/// <summary>
/// Audio wave EBX (ea/audio) parsing and extraction.
/// The control/metadata sits in the EBX. The actual sample data is one (occasionally several) chunks
/// stored separately, each of which starts with an EA-SPS header block ('H').
///
/// The payload layout read here:
///   * at 0: "SBle" / "SBbe" magic. It also selects the byte order of every field below.
///   * at 10: u16 number of descriptor pointers.
///   * at 24: u32 offset of the descriptor pointer table (8 bytes per entry).
///   * at 32: u32 offset of the chunk-GUID array (16 bytes per GUID).
///   * a "DSet" descriptor holds the chunk count at +56 and the field count at +60. Its 24-byte field
///     entries start at +72. The FieldChunkSize entry holds the total audio byte size as a u64 at +8.
/// </summary>
public static class AudioResource
{
    /// <summary>The ResType carried by audio wave assets.</summary>
    public const uint NewWaveResType = 0xB2C465F6;

    /// <summary>"SBle" read little-endian: the payload magic for little-endian assets.</summary>
    private const uint MagicSBle = 0x656C4253;

    /// <summary>"SBbe" read little-endian: the big-endian variant. The header fields are then read with
    /// the matching endianness, so the same codepath covers both.</summary>
    private const uint MagicSBbe = 0x65624253;

    /// <summary>Type hash of the DataSetArrayDescriptor ("DSet") that holds the chunk list.</summary>
    private const uint DsetChunks = 0xA28D4A0D;

    /// <summary>Name hash of the descriptor field that holds the total audio byte size.</summary>
    private const uint FieldChunkSize = 0xDC19107B;

    /// <summary>ResTypes classified as audio.</summary>
    private static readonly uint[] SoundFamily = { NewWaveResType, 0x5297A88F, 0x68FC328C, 0xAA8C66B5 };

    /// <summary>Returns true for resTypes that should be classified as audio.</summary>
    public static bool IsAudioResType(uint resType) => Array.IndexOf(SoundFamily, resType) >= 0;

    /// <summary>Parses an audio EBX asset (resMeta = payload-metadata slot, payload = inline EBX stream) into
    /// an <see cref="AudioInfo"/>. Returns false when the payload doesn't have the SBle/SBbe shape, or when
    /// it lists no chunk GUID.</summary>
    public static bool TryReadInfo(uint resType, ReadOnlySpan<byte> resMeta, ReadOnlySpan<byte> payload, out AudioInfo? info)
    {
        info = null;
        // Forty bytes covers every fixed read below, since the u32 at 32 ends at byte 36, so no
        // helper can run off the span before the later bounds checks apply.
        if (payload.Length < 40) return false;                                     // need at least magic + dataOfs + idOff

        // The magic is always read little-endian because it only selects the byte order; every
        // later field goes through the U16/U32/U64 helpers with that flag.
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        if (magic != MagicSBle && magic != MagicSBbe) return false;
        bool be = magic == MagicSBbe;

        ushort pointerCount = U16(payload, 10, be);
        uint dsetOfs = U32(payload, 24, be);
        uint idOfs = U32(payload, 32, be);
        // The GUID array must start inside the payload; each GUID is still bounds-checked in the
        // loop below.
        if (idOfs >= payload.Length) return false;

        // Walk the descriptor pointers to find the DSet descriptor, which gives the chunk count and the
        // total data size. If none is found the chunk count stays 1 and the size stays 0.
        int chunkCount = 1;
        long dataSize = 0;
        // Each pointer-table entry is 8 bytes, but only its first u32 is used, as the descriptor's
        // offset from the payload start.
        for (int i = 0; i < pointerCount; i++)
        {
            long descOfs = dsetOfs + i * 8L;
            // Once a table entry lies past the end, every later entry does too, so the walk stops
            // instead of skipping.
            if (descOfs + 8 > payload.Length) break;
            uint descOfsField = U32(payload, (int)descOfs, be);
            // A descriptor needs 72 bytes in range to cover the type at +8 and the counts at +56
            // and +60; a shorter one is skipped and the next pointer is tried.
            if (descOfsField + 72 > payload.Length) continue;
            uint descType = U32(payload, (int)descOfsField + 8, be);
            if (descType != DsetChunks) continue;
            // The chunk count is at +56 and the field count at +60. The 24-byte field entries start at +72.
            chunkCount = Math.Max(1, (int)U16(payload, (int)descOfsField + 56, be));
            int fieldCount = U16(payload, (int)descOfsField + 60, be);
            for (int f = 0; f < fieldCount; f++)
            {
                int nameAbs = (int)descOfsField + 72 + f * 24;
                // Each field entry is 24 bytes: the name hash at +0, the type byte at +5, a u16 at
                // +6 and the u64 size at +8.
                if (nameAbs + 24 > payload.Length) break;
                uint nameHash = U32(payload, nameAbs, be);
                if (nameHash != FieldChunkSize) continue;
                // Type byte and the u16 after it must both be 0. The total byte count is the u64 at +8.
                byte type = payload[nameAbs + 5];
                ushort count = U16(payload, nameAbs + 6, be);
                // On a mismatch the field scan stops and dataSize stays 0, which Enrich and
                // ExtractRaw treat as unknown because they only use a size above 0.
                if (type != 0 || count != 0) break; // sanity: it's not the field we expect
                dataSize = (long)U64(payload, nameAbs + 8, be);
                break;
            }
            // This line is reached only after a DSet matched, so descriptors listed after the
            // first DSet are never examined.
            break; // only the first DSet in the file is consumed
        }

        // IdOffset list: one 16-byte GUID per chunk.
        var ids = new List<Guid>(chunkCount);
        // Empty GUIDs are dropped, so ChunkIds can be shorter than chunkCount: with a count of 3
        // and GUIDs [empty, A, B], ChunkIds is [A, B] and ChunkId is A.
        for (int i = 0; i < chunkCount; i++)
        {
            int idAbs = (int)idOfs + i * 16;
            // A GUID that runs past the payload end stops the loop, and the GUIDs already read are
            // kept.
            if (idAbs + 16 > payload.Length) break;
            Guid g = new(payload.Slice(idAbs, 16));
            if (g != Guid.Empty) ids.Add(g);
        }
        // With no usable GUID there is no chunk to read samples from, so the asset is rejected.
        if (ids.Count == 0) return false;

        // SampleRate and Channels stay 0 until Enrich fills them from the stream header.
        info = new AudioInfo(
            ResType: resType,
            Codec: "?",                    // codec is in the chunk's EA-SPS header, not here
            SampleRate: 0,
            Channels: 0,
            ChunkId: ids[0],
            DataSize: dataSize)
            { ChunkIds = ids };
        return true;
    }

    /// <summary>Maps the EA-SPS codec id (bits 24-27 of the header's first word) to a short label.</summary>
    public static string CodecName(int codec) => codec switch
    {
        0x02 => "PCM16BE",
        0x03 => "EA-XMA",
        0x04 => "EA-XAS",
        0x05 => "EALayer3 v1",
        0x06 => "EALayer3 v2 PCM",
        0x07 => "EALayer3 v2 Spike",
        0x08 => "GC-ADPCM",
        0x09 => "EASpeex",
        0x0A => "EATrax",
        0x0B => "EAMP3",
        0x0C => "EAOpus",
        0x0D => "EAATRAC9",
        0x0E => "EAOpusM",
        0x0F => "EAOpusMU",
        _ => $"EAAC 0x{codec:X2}",
    };

    // ------------------------------------------------------------------------------ chunk decode
    /// <summary>True if the decompressed chunk is at least 12 bytes long and starts with the EA-SPS
    /// header byte 'H' (0x48).</summary>
    public static bool IsSpsStream(ReadOnlySpan<byte> chunkBytes)
    {
        // Twelve bytes is the smallest header TryReadSpsHeader can parse, so shorter chunks are
        // rejected here as well.
        if (chunkBytes.Length < 12) return false;
        if (chunkBytes[0] != 0x48) return false;             // 'H'
        return true;
    }

    /// <summary>Picks the chunk whose decompressed content is the EA-SPS stream from a wave's chunk list.
    /// Each chunk is read in order and the first one that <see cref="IsSpsStream"/> accepts is returned.</summary>
    public static (int Index, byte[] Bytes)? FindStreamChunk(AudioInfo info, Func<Guid, byte[]?> readChunk)
    {
        // Chunks are tried in ChunkIds order and the search stops at the first match, so later
        // chunks are never fetched; AudioChunkIndex.ReadChunkBytes fits the readChunk signature,
        // and a null result from it is skipped.
        for (int i = 0; i < info.ChunkIds.Count; i++)
        {
            var bytes = readChunk(info.ChunkIds[i]);
            if (bytes is not null && IsSpsStream(bytes)) return (i, bytes);
        }
        return null;
    }

    /// <summary>Reads the EA-SPS header fields from a chunk's decompressed bytes:
    ///   bytes 1-3 (BE u24): header block length, must be ≥ 12 and within the chunk
    ///   bytes 4-7 (BE u32): codec (bits 24-27) | channelCount-1 (bits 18-23) | sampleRate (bits 0-17)
    ///   bytes 8-11 (BE u32): loopFlag (bit 29) | sample count (bits 0-28)
    /// Returns false if the chunk doesn't look like SPS or the sample rate is 0.</summary>
    public static bool TryReadSpsHeader(ReadOnlySpan<byte> chunkBytes, out string codec, out int sampleRate,
        out int channels, out long sampleCount, out bool loops)
    {
        codec = "?"; sampleRate = 0; channels = 0; sampleCount = 0; loops = false;
        // This repeats the IsSpsStream test so the method can be given bytes that were not checked
        // beforehand.
        if (chunkBytes.Length < 12 || chunkBytes[0] != 0x48) return false;

        // The block length is a 24-bit big-endian value in bytes 1-3; it only decides validity,
        // and the two header words are always read from the fixed offsets 4 and 8.
        int frameLen = (chunkBytes[1] << 16) | (chunkBytes[2] << 8) | chunkBytes[3];
        if (frameLen < 12 || frameLen > chunkBytes.Length) return false;

        // Both words are big-endian whatever byte order the asset payload used.
        uint w0 = BinaryPrimitives.ReadUInt32BigEndian(chunkBytes.Slice(4));
        uint w4 = BinaryPrimitives.ReadUInt32BigEndian(chunkBytes.Slice(8));

        // Worked example: w0 = 0x0C04BB80 gives codec 0x0C (EAOpus), a channel field of 1 and so 2
        // channels, and a rate of 0xBB80 = 48000; w4 = 0x20017700 sets the loop bit with 96000
        // samples.
        int codecId = (int)((w0 >> 24) & 0xF);
        // Channels are stored minus one, so a field of 0 means mono and the range is 1 to 64.
        int ch = (int)((w0 >> 18) & 0x3F) + 1;
        int sr = (int)(w0 & 0x3FFFF);
        bool loop = ((w4 >> 29) & 1) != 0;
        long cl = w4 & 0x1FFFFFFF;

        codec = CodecName(codecId);
        channels = ch;
        sampleRate = sr;
        loops = loop;
        sampleCount = cl;
        // All outputs are assigned even when the rate is 0, but the false return makes Enrich
        // ignore them.
        return sr > 0;
    }

    /// <summary>Returns a copy of <paramref name="info"/> enriched from the chunk's EA-SPS header: codec,
    /// sample rate, channel count, sample count/duration and looping. ResType and the GUIDs stay as they are.
    /// DataSize falls back to the chunk length when it was unknown.</summary>
    public static AudioInfo Enrich(AudioInfo info, ReadOnlySpan<byte> chunkBytes)
    {
        // If the header does not parse, the input record comes back unchanged, so Codec stays "?"
        // and the numbers stay 0.
        if (!TryReadSpsHeader(chunkBytes, out var codec, out var rate, out var ch, out var n, out var loop)) return info;
        // Duration is samples divided by rate, so 96000 samples at 48000 Hz gives 2.0 seconds;
        // DataSize keeps the asset's value when it is positive and otherwise takes the chunk
        // length.
        return info with
        {
            Codec = codec, SampleRate = rate, Channels = ch, SampleCount = n, Looping = loop,
            DurationSeconds = rate > 0 ? (double)n / rate : 0,
            DataSize = info.DataSize > 0 ? info.DataSize : chunkBytes.Length,
        };
    }

    /// <summary>Returns the raw EA-SPS bytes of a chunk that starts with the 0x48 header byte. When DataSize
    /// is known and fits in the chunk, only that many bytes are returned. Otherwise the whole chunk is
    /// returned.</summary>
    public static byte[] ExtractRaw(AudioInfo info, ReadOnlySpan<byte> chunkBytes)
    {
        // An empty chunk is rejected before byte 0 is indexed.
        if (chunkBytes.Length == 0) throw new InvalidDataException("Audio chunk is empty.");
        if (chunkBytes[0] != 0x48)
            throw new InvalidDataException(
                $"Chunk does not start with an EA-SPS header block (first byte 0x{chunkBytes[0]:X2}, expected 0x48) — " +
                "this is likely the wave's prefetch blob or an undecompressed read; pick the stream chunk with FindStreamChunk.");
        // The asset's size trims trailing bytes only when it fits: a DataSize of 5000 with a
        // 6000-byte chunk returns 5000 bytes, while 7000 or 0 returns all 6000.
        long len = info.DataSize > 0 && info.DataSize <= chunkBytes.Length ? info.DataSize : chunkBytes.Length;
        return chunkBytes[..(int)len].ToArray();
    }

    /// <summary>Locates a vgmstream-cli executable. The caller's hints are checked first, then the
    /// application directory, then the copy bundled with FIFA Editor Tool v2.0.4. Returns null when none
    /// exists.</summary>
    public static string? TryFindVgmstreamCli(params string[] extraHints)
    {
        // The collection initializer appends after the caller's hints, so caller paths are checked
        // first, then the two application-directory locations, then the fixed path.
        var hints = new List<string>(extraHints)
        {
            Path.Combine(AppContext.BaseDirectory, "vgmstream", "vgmstream-cli.exe"),
            Path.Combine(AppContext.BaseDirectory, "vgmstream-cli.exe"),
            // Bundled inside FIFA Editor Tool v2.0.4 under "FIFA Editor Tool Data/vgmstream/".
            @"C:\Users\telmelin\Desktop\Code\Mod Manager\FIFA Editor Tool v2.0.4\FIFA Editor Tool Data\vgmstream\vgmstream-cli.exe",
        };
        // File.Exists is the only test, so the first existing path wins, and null means none of
        // the paths exists.
        return hints.FirstOrDefault(File.Exists);
    }

    /// <summary>Decodes an extracted EA-SPS .raw file to a .wav via vgmstream-cli. Returns true when the
    /// tool exited with code 0 and the .wav exists. The captured stdout/stderr, or the error, is returned
    /// in <paramref name="log"/>.</summary>
    public static bool TryConvertToWav(string vgmstreamCliPath, string spsPath, string wavPath, out string log)
    {
        log = "";
        // A missing tool is reported through log before any process is started.
        if (!File.Exists(vgmstreamCliPath)) { log = "vgmstream-cli not found: " + vgmstreamCliPath; return false; }
        try
        {
            // Shell execution is turned off so the output streams can be redirected and captured
            // into log.
            var psi = new ProcessStartInfo
            {
                FileName = vgmstreamCliPath,
                // -o writes the output path explicitly so we know what to look for; the input is the raw bytes.
                ArgumentList = { "-o", wavPath, spsPath },
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            // Standard output and standard error are read concurrently, and both are joined into
            // log once the process has exited.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();
            // The wait is capped at 60 seconds; a process still running then leaves HasExited
            // false, and the call returns false.
            p.WaitForExit(60_000);
            if (p.HasExited) log = stdoutTask.Result + stderrTask.Result;
            // A zero exit code is not enough on its own; the WAV must also exist at wavPath.
            return p.HasExited && p.ExitCode == 0 && File.Exists(wavPath);
        }
        catch (Exception ex) { log = ex.Message; return false; }
    }

    // -------------------------------------------------------------------------- helpers
    private static ushort U16(ReadOnlySpan<byte> b, int o, bool be) =>
        be ? BinaryPrimitives.ReadUInt16BigEndian(b[o..]) : BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);
    /// <summary>
    /// Each helper slices from the offset to the end, so BinaryPrimitives throws when fewer bytes
    /// remain than the value needs.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> b, int o, bool be) =>
        be ? BinaryPrimitives.ReadUInt32BigEndian(b[o..]) : BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    private static ulong U64(ReadOnlySpan<byte> b, int o, bool be) =>
        be ? BinaryPrimitives.ReadUInt64BigEndian(b[o..]) : BinaryPrimitives.ReadUInt64LittleEndian(b[o..]);
}
