/*
 * Tests TI2000 against a Python script started for each test on the COM1 name in the working
 * directory. Each line typed into the script's standard input becomes a tag read. For each request
 * it receives, the script prints one word to standard output, such as continuous, version or
 * single. Reader waits for the port to appear, and its Dispose runs only after the port using it
 * is closed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IOT.RFID.Serial;

public class TI2000Tests {
    // The stand-in reader at COM1, the default port, in the working directory. It is disposed
    // only after the port that uses it is closed.
    sealed class Reader : IDisposable {
        readonly Process process = Process.Start(new ProcessStartInfo(
            "python3", Path.Combine(AppContext.BaseDirectory, "ti2000_reader.py") + " COM1") {
            RedirectStandardInput = true, RedirectStandardOutput = true
        });

        /// <summary>
        /// Waiting up to five seconds for the COM1 file keeps the port from being opened before the
        /// script has created it.
        /// </summary>
        public Reader() { Assert.True(SpinWait.SpinUntil(() => File.Exists("COM1"), 5000)); }

        public void Type(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public string Line() {
            var line = process.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(5000), "the reader printed nothing");
            return line.Result;
        }

        /// <summary>
        /// Closing standard input ends the script's input, and ReadToEnd then returns everything it
        /// printed until it exits.
        /// </summary>
        public string Rest() {
            process.StandardInput.Close();
            return process.StandardOutput.ReadToEnd();
        }

        public void Dispose() { Rest(); process.WaitForExit(); }
    }

    [Fact]
    public void ReadsTagFramesInContinuousMode() {
        using (var reader = new Reader()) {
            var reads = new BlockingCollection<string>();
            // Built with ContinuousNormalMode, the scanner reaches the reader without an explicit
            // Open, and the reader prints continuous first.
            using (var ti2000 = new TI2000(TI2000.ContinuousNormalMode)) {
                ti2000.DataReceived += (sender, e) =>
                    reads.Add(Convert.ToHexString(ti2000.LastTransfer) + " " + Convert.ToHexString(ti2000.LastID));
                Assert.Equal("continuous", reader.Line());

                reader.Type("0102030405060708");
                Assert.True(reads.TryTake(out var read, 5000));
                // The frame is 01 09 0C, then the eight ID bytes, then one closing byte that
                // differs between the two tags (0D, then 0C). LastID holds only the eight ID
                // bytes.
                Assert.Equal("01090C01020304050607080D 0102030405060708", read);
                reader.Type("A1B2C3D4E5F60719");
                Assert.True(reads.TryTake(out read, 5000));
                Assert.Equal("01090CA1B2C3D4E5F607190C A1B2C3D4E5F60719", read);
            }
        }
    }

    [Fact]
    public void IsRunningAsksForTheVersionThenRestoresTheMode() {
        using (var reader = new Reader())
        using (var ti2000 = new TI2000 { ReadTimeout = 500 }) {
            ti2000.Open();
            Assert.True(ti2000.IsRunning());
            // ReadTimeout is expected to be 500 again after IsRunning, and the reader should see a
            // version request followed by a return to continuous mode.
            Assert.Equal(500, ti2000.ReadTimeout);
            Assert.Equal("version", reader.Line());
            Assert.Equal("continuous", reader.Line());
        }
    }

    [Fact]
    public void IsNotRunningWithThePortClosed() {
        // Without Open the port stays closed, so IsRunning must be false even with no reader
        // process.
        Assert.False(new TI2000().IsRunning());
    }

    [Fact]
    public void DisposeSwitchesToSingleReadOnceBeforeClosing() {
        using (var reader = new Reader()) {
            var ti2000 = new TI2000();
            ti2000.Open();
            ti2000.Dispose();
            Assert.False(ti2000.IsOpen);
            Assert.Equal("single", reader.Line());
            // An empty rest shows that single was sent only once and nothing followed it.
            Assert.Equal("", reader.Rest());
        }
    }
}
