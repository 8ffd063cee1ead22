/*
 * Tests the ActiveDirectory helper extensions and the shared dynamic blacklist. The first two
 * tests check the SID and GUID conversions in both directions and that malformed input is
 * rejected. The third test drives the blacklist singleton with a RecordingLogger attached, so it
 * can count the log lines that each change writes.
 */
using System;
using System.Linq;
using Obrotro.DirectoryServices.ActiveDirectory;
using Xunit;

public class HelperTests
{
    [Fact]
    public void SidAndGuidConvertBetweenBytesAndText()
    {
        var sid = "S-1-5-21-1000-2000-3000-1104".ToSid();
        // The buffer is sized from BinaryLength so that GetBinaryForm fills it exactly, and the
        // bytes can then be read back into an equal SID.
        var bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);
        Assert.Equal(sid, bytes.ToSid());

        var guid = "d3b6d0a4-6a1c-4bb1-9d3c-1f2e3a4b5c6d".ToGuid();
        Assert.Equal(guid, guid.ToByteArray().ToGuid());
        // ToByteArray stores the first three GUID groups byte-reversed, so "d3b6d0a4" appears as
        // A4 D0 B6 D3; the last eight bytes keep their text order, each byte written as a
        // backslash and two hex digits.
        Assert.Equal(@"\A4\D0\B6\D3\1C\6A\B1\4B\9D\3C\1F\2E\3A\4B\5C\6D", guid.ToOctet());
    }

    [Fact]
    public void MalformedSidOrGuidTextThrows()
    {
        Assert.ThrowsAny<ArgumentException>(() => "not a sid".ToSid());
        Assert.Throws<FormatException>(() => "not a guid".ToGuid());
        // A GUID needs exactly 16 bytes, so a 15-byte array is rejected.
        Assert.Throws<ArgumentException>(() => new byte[15].ToGuid());
    }

    [Fact]
    public void DynamicBlacklistKeepsNamesOnceInAnyCaseAndLogsEachChange()
    {
        // GetInstance returns one shared object, so the finally block turns debug logging back off
        // for later tests.
        var blacklist = ActiveDirectoryDynamicBlacklist.GetInstance();
        var logger = new RecordingLogger();
        blacklist.ADBlacklistLogger = logger;
        blacklist.ADBlacklistDebug = true;
        try
        {
            blacklist.AddToDynamicBlacklist("dead.example");
            blacklist.AddToDynamicBlacklist("DEAD.example");
            Assert.True(blacklist.IsInDynamicBlacklist("Dead.Example"));
            blacklist.removeNodeFromBlacklist("dead.EXAMPLE");
            Assert.False(blacklist.IsInDynamicBlacklist("dead.example"));

            blacklist.AddToDynamicBlacklist("old.example");
            // The entry was added just before this call, so a threshold of 120 leaves it in place,
            // while -1 counts it as overdue.
            blacklist.removeOverdueNodeFromBlacklist(120);
            Assert.True(blacklist.IsInDynamicBlacklist("old.example"));
            blacklist.removeOverdueNodeFromBlacklist(-1);
            Assert.False(blacklist.IsInDynamicBlacklist("old.example"));

            // Four lines means one add and one remove for each name; the repeated add in other
            // case and the sweep at 120 log nothing that contains either name.
            Assert.Equal(4, logger.Events.Count(e => e.Contains("dead.example") || e.Contains("old.example")));
            Assert.StartsWith("ActiveDirectoryDynamicBlacklist.AddToDynamicBlacklist", logger.Events[0]);
        }
        finally
        {
            blacklist.ADBlacklistDebug = false;
        }
    }
}
