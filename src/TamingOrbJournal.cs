/*
 * Keeps an append-only, hash-chained journal of orb capture and release receipts for one world,
 * and rebuilds in-memory indexes from it to decide which orb actions may start. TryOpen or
 * TryOpenShared opens the file. The constructor replays it through Load, and TrySave appends new
 * receipt versions after checking them against the same indexes. Each record's SHA-256 digest
 * covers the previous digest, so a damaged, truncated or reordered file fails to load instead of
 * being repaired. All state sits behind one lock, and a failed write or Dispose leaves the journal
 * unhealthy for good.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace FeedLikeGrandma
{
    internal sealed class TamingOrbJournal : IDisposable
    {
        /// <summary>
        /// The header is these 15 ASCII bytes, including the trailing NUL, followed by the 8-byte
        /// world uid. Its SHA-256 digest follows it in the file and seeds the record chain, so a
        /// journal opened under another world uid fails the header check.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FLGOrbJournal1\0");
        /// <summary>
        /// There is no byte-order mark, and invalid UTF-8 throws instead of being replaced, so a
        /// corrupted string in a record makes Deserialize fail.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// This is the size of a SHA-256 digest, which is stored after the header and after each
        /// record.
        /// </summary>
        private const int DigestLength = 32;
        /// <summary>
        /// Caps both the serialized record and each Base64 field's length. Load also rejects any
        /// stored length above it before reading the record.
        /// </summary>
        private const int MaximumEntryBytes = 16 * 1024 * 1024;
        internal const string Capture = "capture", Release = "release";
        /// <summary>
        /// A transaction moves from Reserved to Committing and ends in one of the two completed
        /// states; ValidateUpdate decides which moves are allowed.
        /// </summary>
        internal const string Reserved = "Reserved", Committing = "Committing";
        internal const string CompletedSuccess = "CompletedSuccess";
        internal const string CompletedFailure = "CompletedFailure";
        /// <summary>
        /// Appends go to the current position, which Load and IsExactPrefix both leave at the end
        /// of the file.
        /// </summary>
        private readonly FileStream _stream;
        /// <summary>
        /// Set only by TryOpenShared: an exclusive handle on the .lock file that keeps other
        /// openers of the same shared journal out until Dispose.
        /// </summary>
        private FileStream _sharedLease;
        /// <summary>
        /// Read handle on the legacy journal, kept open with read-only sharing until Dispose, so no
        /// one can write to it meanwhile.
        /// </summary>
        private FileStream _legacyGuard;
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the latest version of every transaction, keyed by transaction id; Apply replaces
        /// the stored version outright.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an orb id to the release receipt that blocks every further action on it; a release
        /// leaves only when it ends in CompletedFailure.
        /// </summary>
        private readonly Dictionary<string, Entry> _blockingReleases =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an orb id to a capture still Reserved or Committing; it blocks both kinds of new
        /// action until the capture completes.
        /// </summary>
        private readonly Dictionary<string, Entry> _pendingCaptures =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an orb id to a successful capture; it blocks further captures but not a release,
        /// and nothing in this class removes it.
        /// </summary>
        private readonly Dictionary<string, Entry> _capturedOrbs =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Digest of the last accepted record, or of the header; the next record's digest is
        /// chained from it.
        /// </summary>
        private byte[] _lastDigest = Array.Empty<byte>();
        /// <summary>
        /// Once false it never returns to true, and _error holds the reason that TrySave reports.
        /// </summary>
        private bool _healthy = true; private string _error = string.Empty;

        internal sealed class Entry
        {
            public string OrbId { get; set; } = string.Empty;
            public string TransactionId { get; set; } = string.Empty;
            public string Kind { get; set; } = string.Empty;
            public string State { get; set; } = string.Empty;
            public string RequestData { get; set; } = string.Empty;
            public string PreparedData { get; set; } = string.Empty;
            public string ResultData { get; set; } = string.Empty;
            /// <summary>
            /// The copy is shallow, but every field is an immutable string, so callers can't change
            /// journal state through it.
            /// </summary>
            internal Entry Copy() { return (Entry)MemberwiseClone(); }
        }

        internal long WorldUid { get; }
        internal string FilePath { get { return _stream.Name; } }
        internal bool IsHealthy { get { lock (_gate) return _healthy; } }
        internal string Error { get { lock (_gate) return _error; } }
        /// <summary>
        /// Returns a snapshot of copies taken under the lock, so later saves don't affect an
        /// enumeration in progress.
        /// </summary>
        internal IEnumerable<Entry> Entries
        {
            get
            {
                lock (_gate)
                {
                    List<Entry> copies = new List<Entry>(_entries.Count);
                    foreach (Entry entry in _entries.Values)
                    {
                        copies.Add(entry.Copy());
                    }
                    return copies;
                }
            }
        }
        /// <summary>
        /// Load runs here and throws on any invalid header or record, so a constructed journal
        /// always holds a verified history.
        /// </summary>
        private TamingOrbJournal(FileStream stream, long worldUid, bool created)
        {
            _stream = stream; WorldUid = worldUid; Load(created);
        }
        /// <summary>
        /// Opens or creates &lt;worldUid&gt;.journal in directory. Any failure, including a file
        /// that fails verification, comes back through error instead of being thrown.
        /// </summary>
        internal static bool TryOpen(string directory, long worldUid, out TamingOrbJournal journal, out string error)
        {
            journal = null; FileStream stream = null;
            try
            {
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, worldUid.ToString(CultureInfo.InvariantCulture) + ".journal");
                // Decided before the file is opened: only a file that did not exist gets a fresh
                // header, and an existing empty file fails verification in Load.
                bool created = !File.Exists(path);
                // FileShare.Read lets other handles read the file but not write to it while this
                // journal holds it.
                stream = new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                journal = new TamingOrbJournal(stream, worldUid, created); error = string.Empty; return true;
            }
            catch (Exception exception)
            {
                stream?.Dispose();
                error = "Orb journal could not be opened: " + exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Opens the world's journal in sharedDirectory and honours an older copy in
        /// legacyDirectory, reporting in status how storage was resolved. If a shared file exists,
        /// any legacy file must be a byte prefix of it. If only a legacy file exists, it is
        /// verified, copied to a temporary file, verified again and moved into place. If neither
        /// exists, a new journal is created. Any exception gives status blocked and returns false.
        /// </summary>
        internal static bool TryOpenShared(
            string sharedDirectory, string legacyDirectory, long worldUid,
            out TamingOrbJournal journal, out string status, out string error)
        {
            journal = null; status = "blocked"; error = string.Empty;
            FileStream lease = null, legacy = null, shared = null;
            string temporaryPath = null; bool temporaryPendingMove = false;
            try
            {
                string fileName = worldUid.ToString(CultureInfo.InvariantCulture) + ".journal";
                string sharedPath = Path.GetFullPath(Path.Combine(sharedDirectory, fileName));
                string legacyPath = Path.GetFullPath(Path.Combine(legacyDirectory, fileName));
                // Paths with Windows-style separators are compared case-insensitively, so two
                // spellings of one file count as the same path.
                StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                bool sameFile = sharedPath.Equals(legacyPath, comparison);
                Directory.CreateDirectory(Path.GetDirectoryName(sharedPath));
                // While this FileShare.None handle is held, another open of the same lock file
                // throws, and that opener ends up blocked.
                lease = new FileStream(
                    sharedPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Null here means the file is truly absent; a path that exists but can't be opened
                // throws instead.
                shared = OpenExistingJournal(sharedPath, FileAccess.ReadWrite);
                if (!sameFile) legacy = OpenExistingJournal(legacyPath, FileAccess.Read);
                // The legacy journal is loaded only to verify its history and is not kept, but its
                // stream stays open to become the guard.
                if (legacy != null) new TamingOrbJournal(legacy, worldUid, false);
                if (shared != null)
                {
                    TamingOrbJournal result = new TamingOrbJournal(shared, worldUid, false);
                    // Every digest chains from the one before it, so a byte-for-byte prefix means
                    // the shared file holds the whole legacy history plus any later records.
                    if (legacy != null && !IsExactPrefix(legacy, shared))
                    {
                        throw new InvalidDataException("Legacy and shared Orb journals conflict. " +
                            "The legacy file is not a prefix of the shared history; neither file was replaced or merged.");
                    }

                    journal = result;
                    status = sameFile ? "same_path" : legacy == null
                        ? "shared_existing" : "shared_with_legacy_prefix";
                }
                else if (legacy != null)
                {
                    // A unique name plus CreateNew means the import never overwrites an existing
                    // file.
                    temporaryPath = sharedPath + ".import-" + Guid.NewGuid().ToString("N") + ".tmp";
                    using (FileStream temporary = new FileStream(
                        temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        // From here on the temporary file exists, and the finally block deletes it
                        // unless the move succeeds.
                        temporaryPendingMove = true;
                        legacy.Position = 0;
                        legacy.CopyTo(temporary);
                        temporary.Flush(true);
                        temporary.Position = 0;
                        // Verifies the copy that was flushed to disk, not just the source; the
                        // using block then closes it before the move.
                        new TamingOrbJournal(temporary, worldUid, false);
                    }

                    // File.Move throws if sharedPath already exists, so a journal created
                    // meanwhile is never overwritten.
                    File.Move(temporaryPath, sharedPath);
                    temporaryPendingMove = false;
                    shared = new FileStream(
                        sharedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                    journal = new TamingOrbJournal(shared, worldUid, false);
                    status = "migrated";
                }
                else
                {
                    // CreateNew likewise refuses a file that appeared after OpenExistingJournal
                    // found none.
                    shared = new FileStream(
                        sharedPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                    journal = new TamingOrbJournal(shared, worldUid, true);
                    status = sameFile ? "same_path" : "created_new";
                }
                // The journal now owns the lease and legacy streams. Clearing the locals stops the
                // finally block from closing handles the journal owns.
                journal._sharedLease = lease;
                journal._legacyGuard = legacy;
                shared = null; legacy = null; lease = null;
                return true;
            }
            catch (Exception exception)
            {
                journal = null;
                status = "blocked";
                error = "Orb journal storage could not be opened: " + exception.Message;
                return false;
            }
            finally
            {
                // After success these are all null; after a failure they release whatever was
                // opened.
                CloseQuietly(shared);
                CloseQuietly(legacy);
                CloseQuietly(lease);
                if (temporaryPendingMove && temporaryPath != null)
                {
                    try { File.Delete(temporaryPath); } catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// Returns null only when the path is truly missing; RequireMissingPath makes sure a
        /// not-found error really means the file is absent.
        /// </summary>
        private static FileStream OpenExistingJournal(string path, FileAccess access)
        {
            try
            {
                return new FileStream(path, FileMode.Open, access, FileShare.Read);
            }
            catch (FileNotFoundException) { RequireMissingPath(path); return null; }
            catch (DirectoryNotFoundException) { RequireMissingPath(path); return null; }
        }
        /// <summary>
        /// Walks from path up through its parents to the nearest one that exists. If path itself
        /// exists, or that nearest existing entry is a file, the not-found error was misleading and
        /// an IOException is thrown. For example, for /saves/a/b.journal with /saves present but
        /// /saves/a missing, the walk skips b.journal and a, finds that /saves is a directory, and
        /// returns.
        /// </summary>
        private static void RequireMissingPath(string path)
        {
            for (string current = path; current != null;
                 current = Path.GetDirectoryName(current))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(current);
                    if (current == path || (attributes & FileAttributes.Directory) == 0)
                    {
                        throw new IOException("Orb journal path exists but cannot be opened as a file: " + path);
                    }

                    return;
                }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
            }

            // Nothing exists on the path, up to and including the root.
            throw new DirectoryNotFoundException("Orb journal filesystem root is unavailable: " + path);
        }
        /// <summary>
        /// Compares legacy with the start of shared in 64 KiB chunks, reading shared until it has
        /// as many bytes as each legacy chunk.
        /// </summary>
        private static bool IsExactPrefix(FileStream legacy, FileStream shared)
        {
            if (legacy.Length > shared.Length) return false;
            byte[] left = new byte[65536], right = new byte[65536];
            legacy.Position = 0; shared.Position = 0;
            try
            {
                long remaining = legacy.Length;
                while (remaining > 0)
                {
                    int count = legacy.Read(left, 0,
                        (int)Math.Min(left.Length, remaining));
                    // Lengths were checked up front, so a short read means a file changed during
                    // the comparison.
                    if (count == 0) throw new EndOfStreamException(
                        "Legacy Orb journal changed during comparison.");
                    int offset = 0;
                    while (offset < count)
                    {
                        int other = shared.Read(right, offset, count - offset);
                        if (other == 0) throw new EndOfStreamException(
                            "Shared Orb journal changed during comparison.");
                        offset += other;
                    }
                    for (int index = 0; index < count; index++)
                    {
                        if (left[index] != right[index]) return false;
                    }
                    remaining -= count;
                }
                return true;
            }
            finally
            {
                // Both streams are returned to their ends in every case, because later appends
                // write at the current position.
                legacy.Position = legacy.Length; shared.Position = shared.Length;
            }
        }
        private static void CloseQuietly(FileStream stream)
        {
            try { stream?.Dispose(); } catch (Exception) { }
        }
        internal bool TryGet(string transactionId, out Entry entry)
        { lock (_gate) { Entry value; if (_entries.TryGetValue(transactionId, out value)) { entry = value.Copy(); return true; } entry = null; return false; } }
        internal bool TryGetBlockingRelease(string orbId, out Entry entry)
        { lock (_gate) { Entry value; if (_blockingReleases.TryGetValue(orbId, out value)) { entry = value.Copy(); return true; } entry = null; return false; } }
        /// <summary>
        /// Reports a copy of the receipt that would stop an action of kind nextKind on this orb.
        /// </summary>
        internal bool TryGetBlockingAction(string orbId, string nextKind, out Entry entry)
        {
            lock (_gate) { Entry value; bool found = TryGetBlockingActionCore(orbId, nextKind, out value); entry = value == null ? null : value.Copy(); return found; }
        }
        /// <summary>
        /// Appends a new version of a receipt if it passes validation against the current indexes.
        /// A receipt equal to the stored one succeeds without writing anything. A validation error
        /// leaves the journal usable, but an I/O error marks it unhealthy for good.
        /// </summary>
        internal bool TrySave(Entry entry, out string error)
        {
            lock (_gate)
            {
                if (!_healthy) { error = _error; return false; }
                Entry copy; byte[] bytes;
                try
                {
                    copy = entry.Copy(); Validate(copy); ValidateUpdate(copy);
                    Entry existing;
                    if (_entries.TryGetValue(copy.TransactionId, out existing) && Equal(existing, copy)) { error = string.Empty; return true; }
                    bytes = Serialize(copy);
                }
                catch (Exception exception) { error = "Orb journal rejected the receipt: " + exception.Message; return false; }
                try
                {
                    // Each record is written as a 4-byte length, then the serialized receipt, then
                    // its chained digest.
                    byte[] digest = HashRecord(_lastDigest, bytes);
                    using (BinaryWriter writer = new BinaryWriter(_stream, StrictUtf8, true))
                    {
                        writer.Write(bytes.Length); writer.Write(bytes); writer.Write(digest);
                        writer.Flush();
                    }
                    // Flush(true) forces the data to disk before the in-memory indexes change, so
                    // memory never gets ahead of the file.
                    _stream.Flush(true);
                    Apply(copy); _lastDigest = digest; error = string.Empty; return true;
                }
                catch (Exception exception)
                {
                    // After a failed write the end of the file is uncertain, so every later
                    // TrySave returns this error.
                    _healthy = false; _error = "Orb journal write failed; further actions are blocked: " + exception.Message;
                    error = _error; return false;
                }
            }
        }
        /// <summary>
        /// Each handle is disposed inside its own finally, so one failing dispose still lets the
        /// rest close.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _healthy = false;
                // An earlier write error is kept instead of being overwritten.
                if (string.IsNullOrEmpty(_error)) _error = "Orb journal is closed.";
                try { _stream.Dispose(); }
                finally
                {
                    try { _legacyGuard?.Dispose(); }
                    finally
                    {
                        _legacyGuard = null;
                        _sharedLease?.Dispose();
                        _sharedLease = null;
                    }
                }
            }
        }
        /// <summary>
        /// Builds the expected header from Magic and WorldUid, then either writes it to a new empty
        /// file or checks it against the file. It then replays every record. Each record needs a
        /// length in range, a digest that matches the chain, and the same validation TrySave
        /// applies, so the indexes come out as they were when the records were written.
        /// </summary>
        private void Load(bool created)
        {
            byte[] header; using (MemoryStream memory = new MemoryStream()) { using (BinaryWriter writer = new BinaryWriter(memory, StrictUtf8, true)) { writer.Write(Magic); writer.Write(WorldUid); } header = memory.ToArray(); }
            byte[] headerDigest = Hash(header);
            // Only a newly created, empty file gets a header, and there is nothing to replay.
            if (created && _stream.Length == 0) { _stream.Write(header, 0, header.Length); _stream.Write(headerDigest, 0, headerDigest.Length); _stream.Flush(true); _lastDigest = headerDigest; return; }
            using (BinaryReader reader = new BinaryReader(_stream, StrictUtf8, true))
            {
                if (!EqualBytes(ReadExactly(reader, header.Length), header) || !EqualBytes(ReadExactly(reader, DigestLength), headerDigest))
                    throw new InvalidDataException("Unsupported, damaged, or wrong-world journal header.");
                _lastDigest = headerDigest;
                // Stops at the exact end of the file; a partial last record throws from ReadInt32
                // or ReadExactly.
                while (_stream.Position < _stream.Length)
                {
                    int length = reader.ReadInt32();
                    if (length <= 0 || length > MaximumEntryBytes) throw new InvalidDataException("Invalid journal receipt length.");
                    byte[] bytes = ReadExactly(reader, length);
                    byte[] digest = ReadExactly(reader, DigestLength);
                    // The digest covers the previous digest, so any altered, missing or reordered
                    // record fails here.
                    if (!EqualBytes(HashRecord(_lastDigest, bytes), digest)) throw new InvalidDataException("Journal checksum mismatch; automatic recovery is disabled.");
                    Entry entry = Deserialize(bytes); Validate(entry); ValidateUpdate(entry); Apply(entry); _lastDigest = digest;
                }
            }
        }
        /// <summary>
        /// Checks a blocking release first, then a pending capture, and for a new capture also an
        /// earlier successful capture.
        /// </summary>
        private bool TryGetBlockingActionCore(string orbId, string nextKind, out Entry entry)
        {
            if (nextKind != Capture && nextKind != Release) throw new ArgumentException("Unknown orb action kind.", "nextKind");
            return _blockingReleases.TryGetValue(orbId, out entry)
                || _pendingCaptures.TryGetValue(orbId, out entry)
                || (nextKind == Capture && _capturedOrbs.TryGetValue(orbId, out entry));
        }
        /// <summary>
        /// A new transaction id is refused when its orb is already blocked. For an existing id, the
        /// orb, kind and request are fixed, and a completed version can only be repeated unchanged.
        /// Committing cannot go back to Reserved, and PreparedData is fixed once it is non-empty.
        /// For example, Reserved to CompletedFailure is allowed, but Committing to Reserved is not.
        /// </summary>
        private void ValidateUpdate(Entry entry)
        {
            Entry existing;
            if (!_entries.TryGetValue(entry.TransactionId, out existing))
            {
                Entry blocking;
                if (TryGetBlockingActionCore(entry.OrbId, entry.Kind, out blocking))
                    throw new InvalidDataException("Another receipt already reserves or consumes this orb identity.");
                return;
            }
            if (existing.OrbId != entry.OrbId || existing.Kind != entry.Kind || existing.RequestData != entry.RequestData) throw new InvalidDataException("A transaction's identity and request cannot change.");
            if ((existing.State == CompletedSuccess || existing.State == CompletedFailure) && !Equal(existing, entry)) throw new InvalidDataException("A completed transaction cannot be rewritten.");
            if (existing.State == Committing && entry.State == Reserved) throw new InvalidDataException("A committing transaction cannot return to a reservation.");
            if (!string.IsNullOrEmpty(existing.PreparedData) && existing.PreparedData != entry.PreparedData) throw new InvalidDataException("Prepared creature data cannot change within a transaction.");
        }
        /// <summary>
        /// Updates the indexes from one accepted receipt version. It runs only after validation,
        /// and in TrySave only after the write is on disk.
        /// </summary>
        private void Apply(Entry entry)
        {
            _entries[entry.TransactionId] = entry;
            if (entry.Kind == Release)
            {
                // A failed release frees the orb; a release in any other state keeps it blocked.
                if (entry.State == CompletedFailure) _blockingReleases.Remove(entry.OrbId);
                else _blockingReleases[entry.OrbId] = entry;
            }
            else if (entry.State == Reserved || entry.State == Committing)
            {
                _pendingCaptures[entry.OrbId] = entry;
            }
            else
            {
                // A completed capture leaves the pending set, and only a success records the orb
                // as captured.
                _pendingCaptures.Remove(entry.OrbId);
                if (entry.State == CompletedSuccess) _capturedOrbs[entry.OrbId] = entry;
            }
        }
        /// <summary>
        /// Both ids must be 32-digit GUIDs in format N, kind and state must be among the constants,
        /// and RequestData must be non-empty.
        /// </summary>
        private static void Validate(Entry entry)
        {
            Guid guid;
            if (!Guid.TryParseExact(entry.OrbId, "N", out guid) || !Guid.TryParseExact(entry.TransactionId, "N", out guid) || (entry.Kind != Capture && entry.Kind != Release)
                || (entry.State != Reserved && entry.State != Committing && entry.State != CompletedSuccess && entry.State != CompletedFailure)) throw new InvalidDataException("Invalid orb receipt identity, kind, or state.");
            ValidateData(entry.RequestData, true); ValidateData(entry.PreparedData, false); ValidateData(entry.ResultData, false);
        }
        /// <summary>
        /// Null is rejected, and a non-empty value must decode as Base64; FromBase64String throws
        /// FormatException if it doesn't.
        /// </summary>
        private static void ValidateData(string value, bool required) { if (value == null || (required && value.Length == 0) || value.Length > MaximumEntryBytes) throw new InvalidDataException("Invalid receipt package size."); if (value.Length != 0) Convert.FromBase64String(value); }
        /// <summary>
        /// Writes format byte 1, then the seven fields in order as length-prefixed UTF-8 strings;
        /// Deserialize reads them back in the same order.
        /// </summary>
        private static byte[] Serialize(Entry entry)
        {
            using (MemoryStream memory = new MemoryStream()) { using (BinaryWriter writer = new BinaryWriter(memory, StrictUtf8, true)) { writer.Write((byte)1); writer.Write(entry.OrbId); writer.Write(entry.TransactionId); writer.Write(entry.Kind); writer.Write(entry.State); writer.Write(entry.RequestData); writer.Write(entry.PreparedData); writer.Write(entry.ResultData); } if (memory.Length > MaximumEntryBytes) throw new InvalidDataException("Orb receipt is too large."); return memory.ToArray(); }
        }
        private static Entry Deserialize(byte[] bytes)
        {
            // Rejects any other format byte and any bytes left over after the seventh string.
            using (MemoryStream memory = new MemoryStream(bytes, false)) using (BinaryReader reader = new BinaryReader(memory, StrictUtf8)) { if (reader.ReadByte() != 1) throw new InvalidDataException("Unsupported orb receipt version."); Entry entry = new Entry { OrbId = reader.ReadString(), TransactionId = reader.ReadString(), Kind = reader.ReadString(), State = reader.ReadString(), RequestData = reader.ReadString(), PreparedData = reader.ReadString(), ResultData = reader.ReadString() }; if (memory.Position != memory.Length) throw new InvalidDataException("Unexpected data at the end of an orb receipt."); return entry; }
        }
        /// <summary>
        /// ReadBytes returns fewer bytes at the end of the stream instead of throwing, hence the
        /// length check.
        /// </summary>
        private static byte[] ReadExactly(BinaryReader reader, int length) { byte[] bytes = reader.ReadBytes(length); if (bytes.Length != length) throw new InvalidDataException("Truncated orb journal; automatic recovery is disabled."); return bytes; }
        /// <summary>
        /// The digest input is the previous digest, then a 4-byte length, then the record bytes.
        /// </summary>
        private static byte[] HashRecord(byte[] previous, byte[] bytes) { using (MemoryStream memory = new MemoryStream(previous.Length + 4 + bytes.Length)) { using (BinaryWriter writer = new BinaryWriter(memory, StrictUtf8, true)) { writer.Write(previous); writer.Write(bytes.Length); writer.Write(bytes); } return Hash(memory.ToArray()); } }
        private static byte[] Hash(byte[] bytes) { using (SHA256 hash = SHA256.Create()) return hash.ComputeHash(bytes); }
        private static bool EqualBytes(byte[] left, byte[] right) { if (left.Length != right.Length) return false; for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false; return true; }
        /// <summary>
        /// Compares every field ordinally; TrySave uses it to make repeated saves idempotent, and
        /// ValidateUpdate uses it to freeze completed receipts.
        /// </summary>
        private static bool Equal(Entry left, Entry right) { return left.OrbId == right.OrbId && left.TransactionId == right.TransactionId && left.Kind == right.Kind && left.State == right.State && left.RequestData == right.RequestData && left.PreparedData == right.PreparedData && left.ResultData == right.ResultData; }
    }
}
