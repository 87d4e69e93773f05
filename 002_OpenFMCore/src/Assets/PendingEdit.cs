/*
 * Defines the edits an editor collects and a mod packer turns into archive entries, along with
 * their save format. Each subclass supplies an AssetId, a Kind, Emit to add its entries to a
 * FifaModDocument, and Write to serialize itself. EbxEdit adds a static Read that consumes fields
 * in the order Write produced them. Byte blobs are stored as a 7-bit-encoded length followed by
 * the raw bytes.
 */
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Core.IO;
using System.Security.Cryptography;

namespace OpenFM.Core.Assets;

/// <summary>
/// One user edit, ready to be packed into a .fifamod. The editor accumulates these; the mod packer
/// consumes them.
/// </summary>
public abstract class PendingEdit
{
    public abstract string AssetId { get; }
    public abstract EditKind Kind { get; }
    /// <summary>Append this edit's archive entries to the document.</summary>
    public abstract void Emit(FifaModDocument doc);
    public string? DisplayName { get; set; }

    // ---- persistence (so edits survive exit/reopen) ---------------------------------

    /// <summary>Append a serialized copy of this edit to <paramref name="w"/>.</summary>
    public abstract void Write(FifaBinaryWriter w);

    // ---- helpers ----------------------------------------------------

    protected static byte[] Compress(byte[] raw) => Compression.CompressLeviathanFastest(raw);
    protected static byte[] Sha1Of(byte[] b) => SHA1.HashData(b);
    /// <summary>
    /// ReadBlob reads exactly this layout, so the length prefix and the byte write must change
    /// together with it.
    /// </summary>
    protected static void WriteBlob(FifaBinaryWriter w, byte[] b) { w.Write7BitEncodedInt(b.Length); w.WriteBytes(b); }
    protected static byte[] ReadBlob(FifaBinaryReader r) => r.ReadBytes(r.Read7BitEncodedInt());
}

/// <summary>An EBX that already exists in the shipped game — a replacement/patch.</summary>
public sealed class EbxEdit : PendingEdit
{
    /// <summary>Full EBX name.</summary>
    public required string Name { get; init; }
    /// <summary>Decompressed EBX bytes. Emitted Leviathan-compressed.</summary>
    public required byte[] Data { get; init; }

    /// <summary>
    /// Lowercasing gives names that differ only in letter case the same asset id.
    /// </summary>
    public override string AssetId => "ebx:" + Name.ToLowerInvariant();
    public override EditKind Kind => EditKind.EbxModified;

    /// <summary>
    /// The document receives the compressed bytes together with the uncompressed size.
    /// </summary>
    public override void Emit(FifaModDocument doc)
        => doc.AddEbx(Name, Compress(Data), checked((uint)Data.Length), EbxFlags.IsDirectlyModified);

    public override void Write(FifaBinaryWriter w)
    {
        w.WriteLengthPrefixedString(Name);
        WriteBlob(w, Data);
    }

    /// <summary>
    /// Reads name and then blob, matching Write; a field added to Write needs a matching read here.
    /// </summary>
    public static EbxEdit Read(FifaBinaryReader r) => new()
    {
        Name = r.ReadLengthPrefixedString(),
        Data = ReadBlob(r),
    };
}
