/*
 * Records one custom script edit aimed at a player or a team kit and carries it through the edit
 * pipeline. AssetId and Kind identify the edit, Emit appends it to the document's player or kit
 * script list, and Write and Read store it as two length-prefixed strings. IsKit is not written,
 * so a reader must pass it in from the surrounding framing.
 */
using OpenFM.Core.Format;
using OpenFM.Core.IO;

namespace OpenFM.Core.Assets;

/// <summary>
/// A player (or goalkeeper-kit) custom LUA entry. Player LUA is keyed by the player's
/// <b>name</b> and kit LUA by a <b>team ULC</b>; the studio keys these on the player's/team's
/// caption rather than a database offset.
/// </summary>
public sealed class LuaEdit : PendingEdit
{
    public const byte PlayerLuaKind = 7;
    public const byte PlayerKitLuaKind = 8;

    /// <summary>The target: a player's name (player LUA) or a team's ULC (kit LUA).</summary>
    public required string TargetName { get; init; }
    /// <summary>The LUA script text.</summary>
    public required string Script { get; init; }
    /// <summary>
    /// True = goalkeeper-kit LUA (keyed by team); false = player-custom LUA (keyed by player name).
    /// </summary>
    public required bool IsKit { get; init; }

    /// <summary>
    /// The trimmed, lower-cased name is used only in AssetId, so "  Some Team " and "some team"
    /// give the same id. Emit and Write still use TargetName exactly as given.
    /// </summary>
    private string NormName => TargetName.Trim().ToLowerInvariant();

    /// <summary>"playerlua:" or "playerkitlua:" + the case-insensitive target name.</summary>
    public override string AssetId => (IsKit ? "playerkitlua:" : "playerlua:") + NormName;
    /// <summary><see cref="EditKind.PlayerLua"/> or <see cref="EditKind.PlayerKitLua"/>.</summary>
    public override EditKind Kind => IsKit ? EditKind.PlayerKitLua : EditKind.PlayerLua;

    /// <summary>Adds a LUA target on the player or kit list.</summary>
    public override void Emit(FifaModDocument doc)
    {
        // Each emitted target carries a single script, so emitting two edits for the same name
        // adds two separate targets.
        var t = new LuaTarget { Key = TargetName };
        t.Scripts.Add(Script);
        (IsKit ? doc.PlayerKitLua : doc.PlayerLua).Add(t);
    }

    /// <summary>Encodes the target + script as length-prefixed strings.</summary>
    public override void Write(FifaBinaryWriter w) { w.WriteLengthPrefixedString(TargetName); w.WriteLengthPrefixedString(Script); }
    /// <summary>Decodes a LUA edit; <paramref name="isKit"/> from the framing <see cref="Kind"/>.</summary>
    public static LuaEdit Read(FifaBinaryReader r, bool isKit) => new() { TargetName = r.ReadLengthPrefixedString(), Script = r.ReadLengthPrefixedString(), IsKit = isKit };

    /// <summary>Convenience: a player LUA edit keyed by the player's name.</summary>
    public static LuaEdit Player(string targetName, string script) => new() { TargetName = targetName, Script = script, IsKit = false };
    /// <summary>Convenience: a kit (goalkeeper) LUA edit keyed by the team ULC.</summary>
    public static LuaEdit Kit(string targetName, string script) => new() { TargetName = targetName, Script = script, IsKit = true };
}
