namespace OpenFM.Core.Assets;

/// <summary>One hashed key → localized string.</summary>
public sealed record LocEntry(ulong Key, string Value);
