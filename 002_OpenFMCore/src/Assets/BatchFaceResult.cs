namespace OpenFM.Core.Assets;

/// <summary>
/// Outcome of a batch face re-linking pass: how many folders were scanned, how many faces matched, how
/// many edits were built, and which items were skipped.
/// </summary>
public sealed record BatchFaceResult(int FoldersScanned, int FacesMatched, int EditsBuilt,
                                     IReadOnlyList<string> Skipped);
