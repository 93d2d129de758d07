/*
 * Tests that check three things: the feeding rules parser, the taming orb journal on disk, and the
 * orb data reader. Each test builds its input in memory or in a fresh temporary folder, so no test
 * depends on another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FeedLikeGrandma;
using FeedLikeGrandma.OrbDiagnostics;
using Xunit;

public class RulesAndDataTests
{
    [Fact]
    public void ParserReadsTwoCreaturesAndReportsAMalformedFieldWithItsLine()
    {
        // Warnings and errors are collected in these lists rather than thrown, so a bad field in
        // one creature doesn't stop the rest of the text from being read.
        var warnings = new List<string>();
        var errors = new List<string>();
        RawFeedConfig config = FeedingYamlParser.Parse(
            "Boar:\n  consumeItems:\n    - Raspberry\n  tame: 60, 1800, false, true\nWolf:\n  consumeItems:\n    - RawMeat, 2\n  tame: 60, abc, false, true\n",
            warnings, errors);

        // Wolf still counts as one of the two rules despite its bad field, and the lookups by
        // "boar" and "Boar" expect creature names to match regardless of case.
        Assert.Equal(2, config.Rules.Count);
        Assert.Equal("Raspberry", config.Rules["boar"].Foods[0].PrefabName);
        Assert.Equal(1800f, config.Rules["Boar"].Tame.TamingTime);
        Assert.Contains(errors, e => e.StartsWith("Line 8") && e.Contains("tame.tamingTime"));
    }

    [Fact]
    public void JournalReadsEntriesBackAfterReopeningAndRefusesADamagedFile()
    {
        // A fresh GUID folder per run means no journal left over from an earlier run can be read
        // back.
        string directory = Path.Combine(Path.GetTempPath(), "flg-journal-" + Guid.NewGuid().ToString("N"));
        var entry = new TamingOrbJournal.Entry
        {
            OrbId = Guid.NewGuid().ToString("N"), TransactionId = Guid.NewGuid().ToString("N"),
            Kind = TamingOrbJournal.Capture, State = TamingOrbJournal.Reserved,
            RequestData = Convert.ToBase64String(new byte[] { 1, 2, 3 })
        };
        // The 42 is used in the file name, so the journal lands in "42.journal", which is the file
        // damaged below.
        Assert.True(TamingOrbJournal.TryOpen(directory, 42, out TamingOrbJournal journal, out _));
        using (journal) Assert.True(journal.TrySave(entry, out _));

        Assert.True(TamingOrbJournal.TryOpen(directory, 42, out journal, out string error), error);
        using (journal)
        {
            Assert.True(journal.TryGet(entry.TransactionId, out TamingOrbJournal.Entry read));
            Assert.Equal(entry.RequestData, read.RequestData);
            // The saved entry is a Reserved capture, so this orb should report a blocking capture
            // action after the reopen.
            Assert.True(journal.TryGetBlockingAction(entry.OrbId, TamingOrbJournal.Capture, out _));
        }

        string path = Path.Combine(directory, "42.journal");
        byte[] bytes = File.ReadAllBytes(path);
        // Flipping every bit of the last byte changes the content without changing the length, so
        // opening should fail on the checksum rather than on a short read.
        bytes[bytes.Length - 1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.False(TamingOrbJournal.TryOpen(directory, 42, out _, out error));
        Assert.Contains("checksum", error);
    }

    private static string Payload(int version)
    {
        // BinaryWriter writes each string with a length prefix, and the leading int is the version
        // that the reader checks.
        using var memory = new MemoryStream();
        using (var w = new BinaryWriter(memory, Encoding.UTF8, true))
        {
            w.Write(version); w.Write("Wolf"); w.Write("Rex"); w.Write(2); w.Write(40f); w.Write(80f); w.Write(false); w.Write("");
            w.Write(10L); w.Write(20L); w.Write(0.5f); w.Write(0f); w.Write(0); w.Write(0f); w.Write(""); w.Write(""); w.Write(false);
        }
        return Convert.ToBase64String(memory.ToArray());
    }

    [Fact]
    public void OrbDataReaderReadsAPayloadAndRefusesUnsupportedOrOversizeOnes()
    {
        string orb = Guid.NewGuid().ToString("N");
        var facts = OrbDataReader.Read(new Dictionary<string, string> { ["flg.tame.orbId"] = orb, ["flg.tame.payload"] = Payload(3) });
        Assert.Equal("valid", facts["payload.status"]);
        Assert.Equal("Wolf", facts["payload.prefab"]);
        Assert.Equal("2", facts["payload.level"]);
        Assert.Equal("true", facts["orbId.validGuidN"]);

        Assert.Equal("unsupported", OrbDataReader.Read(new Dictionary<string, string> { ["flg.tame.payload"] = Payload(9) })["payload.status"]);
        // (MaxDecodedBytes + 2) / 3 * 4 is the Base64 length of exactly MaxDecodedBytes bytes, and
        // the extra 4 characters decode to 3 more bytes. With a limit of 300, for example, that is
        // 400 + 4 = 404 characters, or 303 bytes, so the reader is expected to refuse it without
        // decoding it.
        string huge = new string('A', (OrbDataReader.MaxDecodedBytes + 2) / 3 * 4 + 4);
        Assert.Equal("uninspected_oversize", OrbDataReader.Read(new Dictionary<string, string> { ["flg.tame.payload"] = huge })["payload.status"]);
    }
}
