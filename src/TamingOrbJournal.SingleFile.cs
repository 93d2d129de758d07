/*
 * Keeps an append-only, hash-chained file of orb capture and release receipts for one world, and
 * replays that file into in-memory indexes when it is opened. TryOpen opens the file, and the
 * constructor's Load either writes a fresh header or verifies the header and every record,
 * throwing on any damage. TrySave checks a receipt against the current indexes, then appends it
 * and flushes it to disk, and applies it to memory only after that, so memory never runs ahead of
 * the file. All state sits behind one lock and readers receive copies. After a failed write or
 * Dispose, the journal refuses every later save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FeedLikeGrandma
{
    internal sealed class TamingOrbJournal : IDisposable
    {
        /// <summary>
        /// Header prefix: together with the world id it is hashed to seed the digest chain, so a
        /// journal written for another world or format fails to load.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FLGOrbJournal1\0");
        /// <summary>
        /// Writes no BOM and throws on invalid bytes, so a damaged string inside a record fails the
        /// load instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// These exact strings are written to disk as Kind and State, so renaming one makes
        /// existing journals fail validation on load.
        /// </summary>
        internal const string Capture = "capture", Release = "release", Reserved = "Reserved", Committing = "Committing", CompletedSuccess = "CompletedSuccess", CompletedFailure = "CompletedFailure";
        /// <summary>
        /// DigestLength is the SHA-256 output size. MaximumEntryBytes caps each data field's
        /// character count, each serialized record, and the length prefixes accepted on load.
        /// </summary>
        private const int DigestLength = 32, MaximumEntryBytes = 16 * 1024 * 1024;
        private readonly FileStream _stream; private readonly object _gate = new object();
        /// <summary>
        /// Every receipt, keyed by TransactionId; the last saved version replaces earlier ones.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by OrbId: release receipts in any state except CompletedFailure, so a reserved,
        /// committing or successful release blocks every new action on that orb.
        /// </summary>
        private readonly Dictionary<string, Entry> _blockingReleases = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by OrbId: capture receipts still Reserved or Committing; they block any new action
        /// on the orb until the capture completes.
        /// </summary>
        private readonly Dictionary<string, Entry> _pendingCaptures = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by OrbId: successfully completed captures; they block only a new Capture, so a
        /// Release of that orb stays possible.
        /// </summary>
        private readonly Dictionary<string, Entry> _capturedOrbs = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Digest of the header or of the last verified or written record; it is chained into the
        /// next record's hash.
        /// </summary>
        private byte[] _lastDigest = Array.Empty<byte>();
        /// <summary>
        /// Once _healthy is false it is never set back, and TrySave returns _error without touching
        /// the file.
        /// </summary>
        private bool _healthy = true; private string _error = string.Empty;

        /// <summary>
        /// Load can throw; TryOpen catches that and disposes the stream.
        /// </summary>
        private TamingOrbJournal(FileStream stream, long worldUid, bool created)
        { _stream = stream; WorldUid = worldUid; Load(created); }

        /// <summary>
        /// Receipt record. The journal copies entries on the way in and on the way out, so callers
        /// cannot alter indexed state.
        /// </summary>
        internal sealed class Entry
        {
            public string OrbId { get; set; } = string.Empty; public string TransactionId { get; set; } = string.Empty;
            public string Kind { get; set; } = string.Empty; public string State { get; set; } = string.Empty;
            public string RequestData { get; set; } = string.Empty; public string PreparedData { get; set; } = string.Empty; public string ResultData { get; set; } = string.Empty;
            /// <summary>
            /// The copy is shallow, but every field is an immutable string, so it shares nothing
            /// mutable with the original.
            /// </summary>
            internal Entry Copy() => (Entry)MemberwiseClone();
        }

        internal long WorldUid { get; } internal bool IsHealthy { get { lock (_gate) { return _healthy; } } }
        internal string Error { get { lock (_gate) { return _error; } } }
        /// <summary>
        /// The snapshot is built under the lock, so a caller can enumerate it while saves continue.
        /// </summary>
        internal IEnumerable<Entry> Entries { get { lock (_gate) { var list = new List<Entry>(_entries.Count); foreach (var entry in _entries.Values) list.Add(entry.Copy()); return list; } } }

        /// <summary>
        /// The file is "&lt;worldUid&gt;.journal", e.g. 42.journal for world 42. FileShare.Read
        /// lets other readers in but refuses a second writer. Any exception, including a damaged
        /// file found by Load, yields false with the message, and the stream is disposed.
        /// </summary>
        internal static bool TryOpen(string directory, long worldUid, out TamingOrbJournal journal, out string error)
        {
            journal = null; FileStream stream = null;
            try
            {
                Directory.CreateDirectory(directory); string path = Path.Combine(directory, worldUid.ToString(CultureInfo.InvariantCulture) + ".journal");
                // created is computed before the open, because OpenOrCreate makes the file and
                // Load needs to know whether a zero length is expected.
                bool created = !File.Exists(path); stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                journal = new TamingOrbJournal(stream, worldUid, created); error = string.Empty; return true;
            }
            catch (Exception ex) { if (stream != null) stream.Dispose(); error = "Orb journal could not be opened: " + ex.Message; return false; }
        }

        internal bool TryGet(string transactionId, out Entry entry)
        {
            lock (_gate) { if (_entries.TryGetValue(transactionId, out Entry found)) { entry = found.Copy(); return true; } entry = null; return false; }
        }

        internal bool TryGetBlockingRelease(string orbId, out Entry entry)
        {
            lock (_gate) { if (_blockingReleases.TryGetValue(orbId, out Entry found)) { entry = found.Copy(); return true; } entry = null; return false; }
        }

        internal bool TryGetBlockingAction(string orbId, string nextKind, out Entry entry)
        {
            lock (_gate) { bool found = TryGetBlockingActionCore(orbId, nextKind, out Entry matched); entry = matched?.Copy(); return found; }
        }

        /// <summary>
        /// Returns true when the receipt is durably stored or was already stored identically;
        /// validation failures return false and leave the journal usable.
        /// </summary>
        internal bool TrySave(Entry entry, out string error)
        {
            lock (_gate)
            {
                if (!_healthy) { error = _error; return false; }
                byte[] bytes;
                try
                {
                    // Copying first means later changes to the caller's object cannot alter what
                    // is validated and stored.
                    entry = entry.Copy(); Validate(entry); ValidateUpdate(entry);
                    // Re-saving an identical receipt succeeds without writing, so retries do not
                    // grow the file.
                    if (_entries.TryGetValue(entry.TransactionId, out Entry existing) && Equal(existing, entry)) { error = string.Empty; return true; }
                    bytes = Serialize(entry);
                }
                catch (Exception ex) { error = "Orb journal rejected the receipt: " + ex.Message; return false; }

                // From here on, any failure marks the journal unhealthy: bytes may already have
                // reached the file, and later chained records would no longer line up with it.
                try
                {
                    // The digest covers the previous digest, so each record depends on every
                    // record before it.
                    byte[] digest = HashRecord(_lastDigest, bytes);
                    // leaveOpen keeps _stream alive when the writer is disposed. On disk a record
                    // is a 4-byte length, the record bytes, then the 32-byte digest.
                    using (var writer = new BinaryWriter(_stream, StrictUtf8, true)) { writer.Write(bytes.Length); writer.Write(bytes); writer.Write(digest); writer.Flush(); }
                    // Flush(true) pushes the data to disk before Apply, so an entry visible in
                    // memory is already in the file.
                    _stream.Flush(true); Apply(entry); _lastDigest = digest; error = string.Empty; return true;
                }
                catch (Exception ex) { _healthy = false; _error = "Orb journal write failed; further actions are blocked: " + ex.Message; error = _error; return false; }
            }
        }

        public void Dispose()
        { lock (_gate) { _healthy = false; if (string.IsNullOrEmpty(_error)) _error = "Orb journal is closed."; _stream.Dispose(); } }

        private void Load(bool created)
        {
            // Header bytes are the magic bytes followed by the 8-byte world id, with no length
            // prefix.
            byte[] header; using (var bytes = new MemoryStream()) { using var writer = new BinaryWriter(bytes, StrictUtf8, true); writer.Write(Magic); writer.Write(WorldUid); header = bytes.ToArray(); }
            byte[] digest = Hash(header);
            // Only a newly created empty file gets a header. An existing empty file falls through
            // and fails as truncated.
            if (created && _stream.Length == 0) { _stream.Write(header, 0, header.Length); _stream.Write(digest, 0, digest.Length); _stream.Flush(true); _lastDigest = digest; return; }
            using var reader = new BinaryReader(_stream, StrictUtf8, true);
            // The header and its stored digest must both match, so a journal for a different world
            // id fails here.
            if (!EqualBytes(ReadExactly(reader, header.Length), header) || !EqualBytes(ReadExactly(reader, DigestLength), digest)) throw new InvalidDataException("Unsupported, damaged, or wrong-world journal header.");
            _lastDigest = digest;
            // Each record goes through the same Validate and ValidateUpdate as TrySave, so the
            // file loads only if every receipt would have been accepted in that order. The loop
            // ends at end of file, so later writes append.
            while (_stream.Position < _stream.Length)
            {
                // The length is bounded before ReadExactly allocates a buffer of that size.
                int length = reader.ReadInt32(); if (length <= 0 || length > MaximumEntryBytes) throw new InvalidDataException("Invalid journal receipt length.");
                byte[] bytes = ReadExactly(reader, length); byte[] storedDigest = ReadExactly(reader, DigestLength);
                if (!EqualBytes(HashRecord(_lastDigest, bytes), storedDigest)) throw new InvalidDataException("Journal checksum mismatch; automatic recovery is disabled.");
                Entry entry = Deserialize(bytes); Validate(entry); ValidateUpdate(entry); Apply(entry); _lastDigest = storedDigest;
            }
        }

        /// <summary>
        /// Lookup order is release block, then pending capture, then, for a Capture only, completed
        /// capture. Example: an orb with a successful capture returns false for Release and true
        /// for Capture.
        /// </summary>
        private bool TryGetBlockingActionCore(string orbId, string nextKind, out Entry entry)
        {
            if (nextKind != Capture && nextKind != Release) throw new ArgumentException("Unknown orb action kind.", nameof(nextKind));
            return _blockingReleases.TryGetValue(orbId, out entry) || _pendingCaptures.TryGetValue(orbId, out entry) || (nextKind == Capture && _capturedOrbs.TryGetValue(orbId, out entry));
        }

        /// <summary>
        /// A new transaction must not hit an existing block. An existing transaction may only move
        /// forward with the same identity and request; it is not checked against the blocks, which
        /// would contain itself.
        /// </summary>
        private void ValidateUpdate(Entry entry)
        {
            if (!_entries.TryGetValue(entry.TransactionId, out Entry existing))
            {
                if (TryGetBlockingActionCore(entry.OrbId, entry.Kind, out _)) throw new InvalidDataException("Another receipt already reserves or consumes this orb identity.");
                return;
            }
            if (existing.OrbId != entry.OrbId || existing.Kind != entry.Kind || existing.RequestData != entry.RequestData) throw new InvalidDataException("A transaction's identity and request cannot change.");
            if ((existing.State == CompletedSuccess || existing.State == CompletedFailure) && !Equal(existing, entry)) throw new InvalidDataException("A completed transaction cannot be rewritten.");
            // Allowed paths include Reserved→Committing→CompletedSuccess and
            // Reserved→CompletedFailure directly; Committing→Reserved is refused.
            if (existing.State == Committing && entry.State == Reserved) throw new InvalidDataException("A committing transaction cannot return to a reservation.");
            // PreparedData may be filled once, going from empty to a value, and cannot change
            // afterwards.
            if (!string.IsNullOrEmpty(existing.PreparedData) && existing.PreparedData != entry.PreparedData) throw new InvalidDataException("Prepared creature data cannot change within a transaction.");
        }

        private void Apply(Entry entry)
        {
            _entries[entry.TransactionId] = entry;
            // A failed release removes the block, so the orb can be acted on again; any other
            // release state sets or replaces the block.
            if (entry.Kind == Release)
                if (entry.State == CompletedFailure) _blockingReleases.Remove(entry.OrbId); else _blockingReleases[entry.OrbId] = entry;
            else if (entry.State == Reserved || entry.State == Committing) _pendingCaptures[entry.OrbId] = entry;
            else { _pendingCaptures.Remove(entry.OrbId); if (entry.State == CompletedSuccess) _capturedOrbs[entry.OrbId] = entry; }
        }

        /// <summary>
        /// GUID "N" format means exactly 32 hex digits with no hyphens. RequestData must be
        /// non-empty; the other two data fields may be empty.
        /// </summary>
        private static void Validate(Entry entry)
        {
            if (!Guid.TryParseExact(entry.OrbId, "N", out _) || !Guid.TryParseExact(entry.TransactionId, "N", out _) || (entry.Kind != Capture && entry.Kind != Release)
                || (entry.State != Reserved && entry.State != Committing && entry.State != CompletedSuccess && entry.State != CompletedFailure)) throw new InvalidDataException("Invalid orb receipt identity, kind, or state.");
            ValidateData(entry.RequestData, true); ValidateData(entry.PreparedData, false); ValidateData(entry.ResultData, false);
        }
        private static void ValidateData(string value, bool required)
        { if (value == null || (required && value.Length == 0) || value.Length > MaximumEntryBytes) throw new InvalidDataException("Invalid receipt package size.");
            // The decoded bytes are discarded: the call only checks that the value is valid Base64
            // and throws FormatException if it is not.
            if (value.Length != 0) Convert.FromBase64String(value); }
        /// <summary>
        /// Format is a version byte of 1, then seven length-prefixed UTF-8 strings in fixed order;
        /// Deserialize must read them in the same order.
        /// </summary>
        private static byte[] Serialize(Entry entry)
        { using var output = new MemoryStream(); using (var writer = new BinaryWriter(output, StrictUtf8, true))
            { writer.Write((byte)1); writer.Write(entry.OrbId); writer.Write(entry.TransactionId); writer.Write(entry.Kind); writer.Write(entry.State);
                writer.Write(entry.RequestData); writer.Write(entry.PreparedData); writer.Write(entry.ResultData); }
            // This check limits the whole record, not just single fields, matching the length
            // limit Load enforces.
            if (output.Length > MaximumEntryBytes) throw new InvalidDataException("Orb receipt is too large."); return output.ToArray(); }
        /// <summary>
        /// Reads the fields in Serialize's order and rejects trailing bytes, so each record must
        /// parse to exactly its stored length.
        /// </summary>
        private static Entry Deserialize(byte[] bytes)
        { using var input = new MemoryStream(bytes, false); using var reader = new BinaryReader(input, StrictUtf8); if (reader.ReadByte() != 1) throw new InvalidDataException("Unsupported orb receipt version.");
            var entry = new Entry { OrbId = reader.ReadString(), TransactionId = reader.ReadString(), Kind = reader.ReadString(), State = reader.ReadString(),
                RequestData = reader.ReadString(), PreparedData = reader.ReadString(), ResultData = reader.ReadString() }; if (input.Position != input.Length) throw new InvalidDataException("Unexpected data at the end of an orb receipt."); return entry; }
        /// <summary>
        /// ReadBytes returns a shorter array at end of stream instead of throwing, so the length
        /// check is what detects truncation.
        /// </summary>
        private static byte[] ReadExactly(BinaryReader reader, int length) { byte[] bytes = reader.ReadBytes(length); if (bytes.Length != length) throw new InvalidDataException("Truncated orb journal; automatic recovery is disabled."); return bytes; }
        /// <summary>
        /// Hashes the previous digest's raw bytes, then a 4-byte record length, then the record.
        /// Including the length ties the digest to the record's boundaries as well as its content.
        /// </summary>
        private static byte[] HashRecord(byte[] previous, byte[] bytes)
        { using var output = new MemoryStream(previous.Length + 4 + bytes.Length); using (var writer = new BinaryWriter(output, StrictUtf8, true)) { writer.Write(previous); writer.Write(bytes.Length); writer.Write(bytes); } return Hash(output.ToArray()); }
        private static byte[] Hash(byte[] bytes) { using var sha = SHA256.Create(); return sha.ComputeHash(bytes); }
        private static bool EqualBytes(byte[] left, byte[] right) { if (left.Length != right.Length) return false; for (int i=0;i<left.Length;i++) if (left[i]!=right[i]) return false; return true; }
        /// <summary>
        /// Ordinal comparison of all seven fields; TrySave uses it to skip identical re-saves, and
        /// ValidateUpdate uses it to keep completed receipts fixed.
        /// </summary>
        private static bool Equal(Entry left, Entry right) => left.OrbId == right.OrbId && left.TransactionId == right.TransactionId && left.Kind == right.Kind && left.State == right.State && left.RequestData == right.RequestData && left.PreparedData == right.PreparedData && left.ResultData == right.ResultData;
    }
}
