/*
 * Holds at most one pending edit per asset, with undo and redo stacks of before/after states.
 * Every commit (Stage, Revert, Clear) goes through Apply, which sets the map, pushes the change
 * and raises AssetChanged. Undo and Redo move one Change between the stacks and restore its Before
 * or After. BuildDocument turns the held edits into a mod document in a fixed kind-then-id order.
 * Save and Load write and read a binary project: magic, version, project info, then each edit as a
 * kind byte, a label and its payload.
 */
using OpenFM.Core.Format;
using OpenFM.Core.IO;

namespace OpenFM.Core.Assets
{
    /// <summary>
    /// The staging area for a <c>.oem</c> project — the catalogue's edits, held until export. The
    /// full design lives in <c>docs/editor-plan.md</c>; this is its current shape.
    ///
    /// <para><b>Only what's been touched is ever held.</b> Today every edit is a whole asset, so the
    /// overlay is a per-asset map — but it <i>exports</i> as the <c>.fifamod</c> delta format, so it
    /// is deliberately not a DBA-level diff (that's the planned <c>AssetStore</c> boundary).</para>
    ///
    /// <para>Edits are committed per asset through <see cref="Stage"/>, which records an undo step.</para>
    /// </summary>
    public sealed class EditOverlay
    {
        /// <summary>
        /// Ordinal keys, so asset ids that differ only in case are separate edits; staging the same
        /// id again replaces the held edit rather than adding a second one.
        /// </summary>
        private readonly Dictionary<string, PendingEdit> _edits = new(StringComparer.Ordinal);

        // Before/after keyed by asset: what Stage replaced goes back on Undo, and what Undo took back
        // goes on again on Redo. States, not gestures — see Change.
        private readonly Stack<Change> _undo = new();
        /// <summary>
        /// Every fresh commit empties this stack, so a later Redo can never put back an After that
        /// would silently overwrite a newer edit.
        /// </summary>
        private readonly Stack<Change> _redo = new();

        /// <summary>Raised once per asset whose staged state actually changed.</summary>
        public event Action<string>? AssetChanged;

        /// <summary>Identity of the whole build — it heads the document and rides in the <c>.oem</c>.</summary>
        public ModProjectInfo Info { get; set; } = new();

        /// <summary>Every staged edit, keyed by <see cref="PendingEdit.AssetId"/>.</summary>
        public IReadOnlyCollection<PendingEdit> Edits => _edits.Values;

        public int Count => _edits.Count;
        public bool IsEmpty => _edits.Count == 0;

        /// <summary>
        /// Dirty only means an edit is held: an edit whose content equals the untouched asset still
        /// counts.
        /// </summary>
        public bool IsDirty(string assetId) => _edits.ContainsKey(assetId);

        /// <summary>
        /// Null for a clean asset.
        /// </summary>
        public PendingEdit? Get(string assetId) => _edits.GetValueOrDefault(assetId);

        // The tree and grids ask what is changed: every modified node carries the accent.
        public IReadOnlySet<string> ModifiedAssetIds => _edits.Keys.ToHashSet(StringComparer.Ordinal);

        // ——— Staging ———

        /// <summary>
        /// Commits one edit as <i>one</i> undo step. Staging a <i>different</i> kind for the same asset
        /// replaces the whole edit — its undo entry records that, and so does redo after it.
        /// </summary>
        public void Stage(PendingEdit edit)
        {
            // before stays null when the asset was clean, so undoing this step removes the edit
            // instead of restoring an older one.
            _edits.TryGetValue(edit.AssetId, out var before);
            Apply(new Change(edit.AssetId, before, edit));
            _redo.Clear();
        }

        /// <summary>Removes the edit for one asset; <c>false</c> if it wasn't dirty.</summary>
        public bool Revert(string assetId)
        {
            // Nothing to revert means no undo step is recorded and no event is raised.
            if (!_edits.TryGetValue(assetId, out var before)) return false;

            Apply(new Change(assetId, before, null));
            _redo.Clear();
            return true;
        }

        /// <summary>Drops every staged edit, one undo step per asset.</summary>
        public void Clear()
        {
            // The keys are copied first because Apply removes entries from _edits inside the loop.
            // With three dirty assets this records three undo steps, so one Undo brings back only
            // one of them.
            foreach (var id in _edits.Keys.ToArray())
                Apply(new Change(id, _edits[id], null));

            _redo.Clear();
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        /// <summary>Steps one edit back.</summary>
        public bool Undo()
        {
            // An empty history returns false and raises no event.
            if (_undo.Count == 0) return false;

            var change = _undo.Pop();
            // A null Before removes the edit, so undoing the first Stage of an asset makes it
            // clean again.
            Set(change.AssetId, change.Before);
            _redo.Push(change);
            AssetChanged?.Invoke(change.AssetId);
            return true;
        }

        public bool Redo()
        {
            if (_redo.Count == 0) return false;

            var change = _redo.Pop();
            // A null After, from a Revert or Clear step, removes the edit again.
            Set(change.AssetId, change.After);
            _undo.Push(change);
            AssetChanged?.Invoke(change.AssetId);
            return true;
        }

        /// <summary>
        /// The state is set before the change is pushed and the event raised, so handlers that call
        /// Get or IsDirty already see the new state.
        /// </summary>
        private void Apply(Change c)
        {
            Set(c.AssetId, c.After);
            _undo.Push(c);
            AssetChanged?.Invoke(c.AssetId);
        }

        /// <summary>
        /// Null means clean: the entry is removed, and a null value is never stored, so Edits and
        /// Count only ever see real edits.
        /// </summary>
        private void Set(string assetId, PendingEdit? value)
        {
            if (value is null) _edits.Remove(assetId);
            else _edits[assetId] = value;
        }

        /// <summary>
        /// One committed edit as a state transition: <i>this</i> asset <i>was</i> that and is <i>now</i>
        /// this — or, <i>absent</i> in one of the two, added or reverted.
        /// </summary>
        private readonly record struct Change(string AssetId, PendingEdit? Before, PendingEdit? After);

        // ——— Export ———

        /// <summary>
        /// Builds a complete FMOD document (the existing write path) out of the staged edits — header,
        /// asset list, matching delta payloads. The edits go in a fixed canonical order (EBX, then RES,
        /// then chunk, then legacy, then the rest), each sorted by asset id so the file is identical to
        /// the same project exported from anywhere else.
        /// </summary>
        public FifaModDocument BuildDocument()
        {
            var doc = FifaModDocument.NewMod(Info.GameName, Info.GameVersion, Info.Title, Info.Author, Info.Version);
            doc.MainCategory = Info.MainCategory;
            doc.Description = Info.Description;

            // Each edit adds its own asset entries and payloads to doc, in the order
            // OrderedForEmit gives.
            foreach (var edit in OrderedForEmit())
                edit.Emit(doc);

            return doc;
        }

        /// <summary>The document, serialised — feed it to <see cref="ApplyPreview.BuildMemorySource"/>.</summary>
        public byte[] ExportBytes() => FifaModWriter.ToBytes(BuildDocument(), false);

        public void ExportToFile(string fifamodPath)
        {
            // File.Create truncates an existing file, and the document is built before anything is
            // written to it.
            using var stream = File.Create(fifamodPath);
            FifaModWriter.Write(BuildDocument(), stream);
        }

        private IEnumerable<PendingEdit> OrderedForEmit()
        {
            // Kinds not listed here all rank 4 and are ordered only by asset id among themselves.
            // For example, an AssetAdded edit on "a" follows a ChunkModified edit on "z".
            int Rank(PendingEdit e) => e.Kind switch
            {
                EditKind.EbxModified => 0,
                EditKind.ResReplaced => 1,
                EditKind.ChunkModified => 2,
                EditKind.Legacy => 3,
                _ => 4,
            };

            // The ordinal tie-break makes the output independent of the order in which edits were
            // staged.
            return _edits.Values.OrderBy(Rank).ThenBy(e => e.AssetId, StringComparer.Ordinal);
        }

        // ——— Save / load (.oem) ———

        public const uint OemMagic = 0x504D454F; // "OEMP"
        /// <summary>
        /// Load accepts only this exact value.
        /// </summary>
        public const byte OemVersion = 1;

        /// <summary>Saves the project — the staged edits plus the build identity the export needs.</summary>
        public void Save(string oemPath)
        {
            using var stream = File.Create(oemPath);
            Save(stream);
        }

        /// <summary>
        /// The layout is a little-endian magic, a version byte, the Info fields in this order, a
        /// 7-bit-encoded edit count, and then one record per edit.
        /// </summary>
        public void Save(Stream stream)
        {
            var writer = new FifaBinaryWriter(stream);
            writer.WriteUInt32LittleEndian(OemMagic);
            writer.WriteByte(OemVersion);

            writer.WriteLengthPrefixedString(Info.GameName);
            writer.WriteUInt32LittleEndian(Info.GameVersion);
            writer.WriteLengthPrefixedString(Info.Title);
            writer.WriteLengthPrefixedString(Info.Author);
            writer.WriteLengthPrefixedString(Info.Version);
            writer.WriteLengthPrefixedString(Info.Description);
            // The category is stored as a single byte, and Load casts it back.
            writer.WriteByte((byte)Info.MainCategory);

            // Sorting by id means the same set of edits always saves to the same bytes, whatever
            // order they were staged in.
            var ordered = _edits.Values.OrderBy(e => e.AssetId, StringComparer.Ordinal).ToArray();
            // The 7-bit count takes one byte for up to 127 edits and two bytes for up to 16383.
            writer.Write7BitEncodedInt(ordered.Length);
            foreach (var edit in ordered)
            {
                // This byte selects the reader in Load's switch, so each kind written here needs a
                // matching case there.
                writer.WriteByte((byte)edit.Kind);
                // The importer's label for this edit — written right before its payload.
                writer.WriteLengthPrefixedString(edit.DisplayName ?? "");
                // The payload has no length prefix, so Load depends on each Read consuming exactly
                // what the matching Write produced.
                edit.Write(writer);
            }
        }

        public static EditOverlay Load(string oemPath)
        {
            using var stream = File.OpenRead(oemPath);
            return Load(stream);
        }

        /// <summary>
        /// Reads fields in the order Save wrote them. The returned overlay has empty undo and redo
        /// stacks.
        /// </summary>
        public static EditOverlay Load(Stream stream)
        {
            var reader = new FifaBinaryReader(stream);

            var magic = reader.ReadUInt32LittleEndian();
            if (magic != OemMagic)
                throw new InvalidDataException("Not an OpenEditor project (.oem) — bad magic.");

            var version = reader.ReadByte();
            if (version is not OemVersion)
                throw new InvalidDataException($"Unsupported .oem version {version} (expected {OemVersion}).");

            // Object initializers assign in textual order, so these reads run in the same sequence
            // as Save's writes.
            var overlay = new EditOverlay
            {
                Info = new ModProjectInfo
                {
                    GameName = reader.ReadLengthPrefixedString(),
                    GameVersion = reader.ReadUInt32LittleEndian(),
                    Title = reader.ReadLengthPrefixedString(),
                    Author = reader.ReadLengthPrefixedString(),
                    Version = reader.ReadLengthPrefixedString(),
                    Description = reader.ReadLengthPrefixedString(),
                    MainCategory = (ModMainCategory)reader.ReadByte(),
                },
            };

            var count = reader.Read7BitEncodedInt();
            for (var i = 0; i < count; i++)
            {
                // An unknown kind byte throws and aborts the whole load, so no partial overlay is
                // returned.
                var kind = (EditKind)reader.ReadByte();
                // Save writes a null label as an empty string, and the check below keeps it from
                // being restored as one.
                var displayName = reader.ReadLengthPrefixedString();

                var edit = kind switch
                {
                    EditKind.EbxModified => (PendingEdit)EbxEdit.Read(reader),
                    EditKind.ResReplaced => ResReplaceEdit.Read(reader),
                    EditKind.ChunkModified => ChunkEdit.Read(reader),
                    EditKind.Legacy => LegacyEdit.Read(reader),
                    EditKind.AssetAdded => AddedAssetEdit.Read(reader),
                    EditKind.LocaleIni => LocaleIniEdit.Read(reader),
                    EditKind.PlayerLua => LuaEdit.Read(reader, isKit: false),
                    EditKind.PlayerKitLua => LuaEdit.Read(reader, isKit: true),
                    _ => throw new InvalidDataException($"Unknown .oem edit kind {(byte)kind}."),
                };

                // The label isn't part of the edit's own bytes, so it is restored from beside them.
                if (!string.IsNullOrEmpty(displayName)) edit.DisplayName = displayName;

                // The edit is assigned directly rather than through Apply, so loading records no
                // undo steps and raises no events. If the file repeats an asset id, the later
                // record wins.
                overlay._edits[edit.AssetId] = edit;
            }

            return overlay;
        }
    }
}
