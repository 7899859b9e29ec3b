// A stand-in for the Phidgets .NET library and its RFID reader, with only the members that
// src/RFID.cs uses. The reader is the file "phidget-rfid" in the working directory: it is
// attached while the file exists, and the file's text, trimmed, is the tag in the antenna's
// field (empty: none).
using System;
using System.IO;
using System.Threading;

namespace Phidgets {
    public class RFID {
        const string ReaderFile = "phidget-rfid";

        private Timer _watch;
        private string _inField = string.Empty;

        public bool Antenna { get; set; }
        public bool LED { get; set; }

        public bool Attached {
            get { return _watch != null && File.Exists(ReaderFile); }
        }

        public event Events.TagEventHandler Tag;

        public void open() {
            _watch = new Timer(Poll, null, 0, 100);
        }

        public void waitForAttachment(int milliseconds) {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!Attached) {
                if (DateTime.UtcNow >= deadline) {
                    throw new TimeoutException("The RFID reader did not attach within " + milliseconds + " ms.");
                }
                Thread.Sleep(10);
            }
        }

        public void close() {
            if (_watch != null) {
                _watch.Dispose();
                _watch = null;
            }
        }

        private void Poll(object state) {
            string tag;
            try {
                tag = Antenna && Attached ? File.ReadAllText(ReaderFile).Trim() : string.Empty;
            }
            catch (IOException) {
                return;     // the file is being written or removed: look again on the next poll
            }
            lock (this) {
                if (tag == _inField) { return; }
                _inField = tag;
            }
            if (tag.Length > 0 && Tag != null) {
                Tag(this, new Events.TagEventArgs(tag));
            }
        }
    }
}

namespace Phidgets.Events {
    public delegate void TagEventHandler(object sender, TagEventArgs e);

    public class TagEventArgs : EventArgs {
        public TagEventArgs(string tag) { Tag = tag; }

        public string Tag { get; private set; }
    }
}
