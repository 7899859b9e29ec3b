/*
 * Tests PcProx through a pcProx directory in the working directory: the card file holds the
 * scanned bits as 0/1 text, and config holds a flag that the scanner writes. The constructor
 * creates the directory before each test and Dispose deletes it afterwards. Watched records every
 * event as a string in a blocking queue. Expect takes those strings in order and waits up to five
 * seconds for each, so the order of events is asserted exactly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using IOT.RFID.USB;

public class PcProxTests : IDisposable {
    readonly BlockingCollection<string> events = new BlockingCollection<string>();

    public PcProxTests() { Directory.CreateDirectory("pcProx"); }

    public void Dispose() { Directory.Delete("pcProx", true); }

    PcProx Watched(PcProx pcProx) {
        pcProx.BeforeConnect += (sender, e) => events.Add("BeforeConnect");
        pcProx.AfterConnect += (sender, e) => events.Add("AfterConnect");
        pcProx.BeforeDisconnect += (sender, e) => events.Add("BeforeDisconnect");
        pcProx.AfterDisconnect += (sender, e) => events.Add("AfterDisconnect");
        pcProx.CardScanned += (sender, e) => events.Add("CardScanned " + pcProx.TagNumber);
        pcProx.DataReceived += (sender, e) => events.Add("DataReceived " + pcProx.TagNumber);
        pcProx.CardRemoved += (sender, e) => events.Add("CardRemoved " + pcProx.CardID);
        pcProx.CardChanged += (sender, e) => events.Add("CardChanged " + pcProx.CardID);
        return pcProx;
    }

    void Expect(params string[] expected) {
        foreach (var name in expected) {
            // If no event arrives within 5000 ms, TryTake returns false and the assertion names
            // the missing event.
            Assert.True(events.TryTake(out var actual, 5000), "no " + name);
            Assert.Equal(name, actual);
        }
    }

    static void PutCard(string bits) { File.WriteAllText("pcProx/card", bits); }

    /// <summary>
    /// Left-pads the binary form to count digits, e.g. Bits(18, 8) is 00010010.
    /// </summary>
    static string Bits(long value, int count) { return Convert.ToString(value, 2).PadLeft(count, '0'); }

    [Fact]
    public void ConnectsWithKeyboardSendsHaltedAndDisconnects() {
        var pcProx = Watched(new PcProx());
        pcProx.Open();
        Assert.True(pcProx.IsOpen);
        Expect("BeforeConnect", "AfterConnect");
        // With the default constructor, Open is expected to write 1, the same value that disabling
        // the keyboard writes below.
        Assert.Equal("1", File.ReadAllText("pcProx/config"));

        pcProx.Close();
        Assert.False(pcProx.IsOpen);
        Assert.False(pcProx.IsRunning());
        Expect("BeforeDisconnect", "AfterDisconnect");
    }

    [Fact]
    public void StaysClosedWithoutAReader() {
        // With no directory there is no reader, so Open must leave IsOpen false. Recreating the
        // directory lets Dispose delete it without a DirectoryNotFoundException.
        Directory.Delete("pcProx", true);
        var pcProx = new PcProx();
        pcProx.Open();
        Assert.False(pcProx.IsOpen);
        Directory.CreateDirectory("pcProx");
    }

    [Fact]
    public void KeyboardEnabledIsStoredInTheReader() {
        using (var pcProx = new PcProx(true)) {
            pcProx.KeyboardEnabled = true;
            // The stored flag is inverted: enabling the keyboard writes 0, and disabling it writes
            // 1.
            Assert.Equal("0", File.ReadAllText("pcProx/config"));
            pcProx.KeyboardEnabled = false;
            Assert.Equal("1", File.ReadAllText("pcProx/config"));
        }
    }

    [Fact]
    public void PollsCardsOnAndOff() {
        using (var pcProx = Watched(new PcProx(true))) {
            // 26 bits: even parity, facility 18, card number, odd parity.
            PutCard("0" + Bits(18, 8) + Bits(4098, 16) + "1");
            Expect("CardScanned 4098", "DataReceived 4098", "CardChanged 4098");
            PutCard("0" + Bits(18, 8) + Bits(77, 16) + "1");
            Expect("CardScanned 77", "DataReceived 77", "CardChanged 77");
            File.Delete("pcProx/card");
            // A deleted card file is read as no card. CardID drops to 0 and CardChanged fires
            // again, without CardScanned or DataReceived.
            Expect("CardRemoved 0", "CardChanged 0");
            Assert.Equal(0, pcProx.CardID);
        }
    }

    [Fact]
    public void KeepsTheLowestBitOfOtherLengths() {
        using (var pcProx = Watched(new PcProx(true))) {
            // Unlike the 26-bit layout, no trailing bit is dropped: 4661 is 0x1235, the lowest 16
            // bits of the value.
            PutCard(Bits(0x2_0000_1235, 34));
            Expect("CardScanned 4661");
        }
    }

    [Fact]
    public void DisposeDisconnects() {
        var pcProx = Watched(new PcProx(true));
        // Dispose without Close still raises both disconnect events, in order.
        pcProx.Dispose();
        Assert.False(pcProx.IsOpen);
        Expect("BeforeDisconnect", "AfterDisconnect");
    }
}
