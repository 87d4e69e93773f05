using System.Runtime.CompilerServices;

namespace OpenFM.Core.Assets;

/// <summary>
/// Output of <see cref="EbxArena.TryReserveSlack"/>: the EBX block image with references
/// redirected into slack reserved in place.
/// </summary>
public sealed class EbxArenaResult
{
    /// <summary>Modified primary block.</summary>
    public required byte[] Bytes { get; init; }

    /// <summary>Commit mode that was used.</summary>
    public required string Mode { get; init; }

    /// <summary>Arena bytes reserved in place.</summary>
    public int ArenaDelta { get; init; }

    /// <summary>Number of references redirected into the slack.</summary>
    public int Fixups { get; init; }

    /// <summary>Non-fatal diagnostics for the per-asset plugin log.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}
