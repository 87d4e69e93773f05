/*
 * Defines the value carried by one field edit and the output of writing an edited asset, both
 * built around EbxField from the type model.
 */
namespace OpenFM.Core.Assets;

/// <summary>One field's edit: the instance it applies to, the field, and the
/// new value.
/// </summary>
public readonly record struct EbxFieldEdit(int InstanceIndex, EbxField Field, object? NewValue);

/// <summary>Result of an edited write: the output bytes, the number of fields
/// written, whether the output is a byte-exact copy of the original, and any
/// notes.
/// </summary>
public sealed class EbxWriteResult
{
    public required byte[] Bytes { get; init; }
    public int FieldsWritten { get; init; }
    public bool ByteExactCopy { get; init; }
    /// <summary>
    /// Defaults to an empty list when no notes are given.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
