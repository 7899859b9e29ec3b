/*
 * Tests Phidget through the phidget-rfid file, which the Phidgets RFID class treats as the reader.
 * That class counts as attached while the file exists and polls it every 100 ms. It raises a tag
 * event whenever the trimmed text changes to something non-empty.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using IOT.RFID.USB;

public class PhidgetTests : IDisposable {
    const string ReaderFile = "phidget-rfid";

    public void Dispose() { File.Delete(ReaderFile); }

    [Fact]
    public void ReadsEachNewTagUntilDisposed() {
        // The file must exist before construction, since the constructor waits for the reader to
        // attach. Empty text means no tag.
        File.WriteAllText(ReaderFile, "");
        var reads = new BlockingCollection<string>();
        var phidget = new Phidget();
        phidget.DataReceived += (sender, e) =>
            reads.Add(phidget.TagNumber + " " + Encoding.ASCII.GetString(phidget.LastTransfer) + " " + Encoding.ASCII.GetString(phidget.LastID));
        Assert.True(phidget.IsOpen);
        Assert.True(phidget.IsRunning());

        foreach (var tag in new[] { "0108ABCDEF", "4400E1F2" }) {
            File.WriteAllText(ReaderFile, tag);
            Assert.True(reads.TryTake(out var read, 5000));
            // Each tag string comes back unchanged as the tag number and, in ASCII, as both
            // LastTransfer and LastID.
            Assert.Equal(tag + " " + tag + " " + tag, read);
        }

        phidget.Dispose();
        Assert.False(phidget.Antenna);
        Assert.False(phidget.IsRunning());
        Assert.False(phidget.IsOpen);
    }

    [Fact]
    public void ThrowsWhenNoReaderAttaches() {
        File.Delete(ReaderFile);
        Assert.Throws<TimeoutException>(() => new Phidget());
    }
}
