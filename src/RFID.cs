/*
 * Puts three kinds of RFID reader behind one interface: a serial reader built on SerialPort, a USB
 * reader driven through native calls, and a reader from the Phidgets library. Each implementation
 * keeps the data of the last tag, shows it as bytes and as a tag number string, and raises its own
 * DataReceived event after storing a new read. The serial reader copies a fixed 12-byte frame
 * whenever the port signals that enough bytes are waiting. The USB reader polls the device on a
 * 250 ms timer and raises events only when the card ID changes. The Phidget reader reacts to the
 * library's Tag event.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;

namespace IOT.RFID.Serial {
    /// <summary>
    /// Shared contract for the readers, so callers can open, close and receive tags without knowing
    /// which device is in use. What IsOpen and IsRunning check is up to each implementation.
    /// </summary>
    public interface ITagScanner : IDisposable {
        [Description("A byte array containing the all of the data of the last transponder scanned.")]
        byte[] LastTransfer { get; }
        [Description("A byte array containing the ID of the last transponder scanned.")]
        byte[] LastID { get; }
        string TagNumber { get; }

        void Open();
        void Close();
        /// <summary>
        /// Each implementation raises this only after it has stored the new tag, so handlers can
        /// read LastTransfer, LastID and TagNumber straight away.
        /// </summary>
        event EventHandler DataReceived;

        bool IsOpen { get; }
        bool IsRunning();

    }

    public class TI2000: SerialPort, ITagScanner {

        /// <summary>
        /// These getters return the static arrays themselves, so every instance writes these same
        /// bytes to the port.
        /// </summary>
        public static byte[] ContinuousNormalMode { get { return _continuousNormalMode; } }
        public static byte[] SingleReadMode { get { return _singleReadMode; } }
        public static byte[] SoftwareVersion { get { return _softwareVersion; } }

        /// <summary>
        /// Set before Close is called in Dispose, so a nested call to Dispose during Close does not
        /// write the command again or call Close again.
        /// </summary>
        bool isClosing = false;

        /// <summary>
        /// Its size matches ReceivedBytesThreshold. Each read overwrites this array in place, and
        /// LastTransfer hands out this same array.
        /// </summary>
        private byte[] _lastTransfer = new byte[12];
        private bool _clearBuffer = true;
        private byte[] _defaultMode = ContinuousNormalMode;

        private static byte[] _continuousNormalMode = new byte[] { 0x01, 0x02, 0x09, (byte)'2', (byte)'9' };
        private static byte[] _singleReadMode = new byte[] { 0x01, 0x02, 0x08, (byte)'2', (byte)'8' };
        private static byte[] _softwareVersion = new byte[] { 0x01, 0x02, 0x0B, (byte)'2', (byte)';' };

        public TI2000() : base() {
            SetDefaultProperties();
        }

        /// <summary>
        /// Opens the port with the settings from the parameterless constructor, stores the command
        /// as DefaultMode so IsRunning restores it later, and then writes it. A null argument fails
        /// at Length, after the port has already been opened.
        /// </summary>
        public TI2000(byte[] InitialWrite) : this() {
            Open();
            DefaultMode = InitialWrite;
            Write(InitialWrite, 0, InitialWrite.Length);
        }

        /// <summary>
        /// On an explicit dispose of an open port, writes the SingleReadMode command before
        /// closing. The base Dispose runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (this.IsOpen) {
                    if (!isClosing) {
                        Write(SingleReadMode, 0, SingleReadMode.Length);
                        isClosing = true;
                        this.Close();
                    }
                }
            }
            base.Dispose(disposing);
        }

        [Description("A byte array containing the all of the data of the last transponder scanned.")]
        public byte[] LastTransfer {
            get { return _lastTransfer; }
        }

        [Description("A byte array containing the ID of the last transponder scanned.")]
        public byte[] LastID {
            get {
                var result = new byte[8];
                // Copies the 8 bytes at offsets 3 through 10 of the 12-byte frame into a new
                // array, so callers cannot change LastTransfer through the result.
                Array.Copy(LastTransfer, 3, result, 0, 8);
                return result;
            }
        }

        public virtual string TagNumber {
            // Decodes all 12 bytes of the frame, leading bytes included. Any byte above 127
            // becomes '?' in the ASCII decoding.
            get { return Encoding.ASCII.GetString(_lastTransfer); }
        }

        [Browsable(true)]
        [Category("Behavior")]
        [DefaultValue(true)]
        [Description("Indicates if the buffer is discarded after being read. The read data is available through the LastTransfer property")]
        public bool ClearBufferOnRead {
            // Read by the data handler after each frame is copied.
            get { return _clearBuffer; }
            set { _clearBuffer = value; }
        }

        [Description("A byte array that determines what should be sent to the reader after testing if it is running")]
        public byte[] DefaultMode {
            get { return _defaultMode; }
            set {
                _defaultMode = value;
            }
        }

        protected virtual void SetDefaultProperties() {
            // The port raises its data event only once at least 12 bytes are waiting, one full
            // frame for _lastTransfer.
            this.ReceivedBytesThreshold = 12;
            // Subscribes to the base event by name, because the DataReceived declared below hides
            // it.
            base.DataReceived += new SerialDataReceivedEventHandler(TI2000_DataReceived);
        }

        /// <summary>
        /// Sends the SoftwareVersion query and checks the reply's checksum within a 100 ms read
        /// timeout. A timeout or any other exception leaves the result false.
        /// </summary>
        public bool IsRunning() {
            var oldTimeout = ReadTimeout;
            bool result = false;

            try {
                ReadTimeout = 100;
                Write(SoftwareVersion, 0, SoftwareVersion.Length);

                // Discard STX
                ReadByte();
                var length = ReadByte();
                
                // The checksum starts from the length byte and XORs in each payload byte. For
                // length 3 with bytes a, b and c, the reply passes if the next byte equals
                // 3^a^b^c.
                var checksum = length;
                
                for (var i = 0; i < length; i++) {
                    checksum ^= ReadByte();
                }

                result = checksum == ReadByte();
                //Swallow the software version.
            }
            catch {
            }
            finally {
                // As long as the port is still open we should leave it as it was
                try {
                    // Restores the caller's timeout and sends DefaultMode, so the reader goes back
                    // to the mode it was set to before the query.
                    ReadTimeout = oldTimeout;
                    if (this.IsOpen) {
                        Write(DefaultMode, 0, DefaultMode.Length);
                    }
                }
                catch { }   // Ignore any issues here, they are a bonus
            }

            return result;
        }

        /// <summary>
        /// Hides SerialPort.DataReceived. Code that holds this object as a SerialPort still
        /// subscribes to the raw port event, not to this one.
        /// </summary>
        public new event EventHandler DataReceived;

        /// <summary>
        /// Runs on the thread the port uses for its data event. It fills the shared frame buffer,
        /// can drop any bytes left in the input buffer so the next frame starts fresh, and then
        /// notifies subscribers.
        /// </summary>
        private void TI2000_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            Read(_lastTransfer, 0, _lastTransfer.Length);
            if (ClearBufferOnRead) {
                this.DiscardInBuffer();
            }
            if (this.DataReceived != null) {
                this.DataReceived.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Explicit implementations that forward to SerialPort's own Open, Close and IsOpen.
        /// </summary>
        void ITagScanner.Open() { this.Open(); }
        void ITagScanner.Close() { this.Close(); }

        bool ITagScanner.IsOpen { get { return this.IsOpen; } }
    }
}

namespace RFID {
    /// <summary>
    /// Declarations for native functions in pcProxAPI.dll. PcProx treats a USBConnect result above
    /// zero as success, and treats the GetActiveID32 result as a bit count.
    /// </summary>
    public static class PcProxWrapper {
        [DllImport("pcProxAPI.dll")]
        public static extern ushort USBConnect(ref long deviceID);

        [DllImport("pcProxAPI.dll")]
        public static extern ushort USBDisconnect();

        [DllImport("pcProxAPI.dll")]
        public static extern short GetActiveID(byte[] buffer, short BufferMaxSize);

        [DllImport("pcProxAPI.dll")]
        public static extern short GetActiveID32(byte[] buffer, short BufferMaxSize);

        [DllImport("pcProxAPI.dll")]
        public static extern bool HaltKBSends(bool dontUseKeyboard);

        [DllImport("pcProxAPI.dll")]
        public static extern ushort ReadCfg();

        [DllImport("pcProxAPI.dll")]
        public static extern ushort WriteCfg();

        [DllImport("pcProxAPI.dll")]
        public static extern ushort setCfgFlags_bHaltKBSnd(short dontUseKeyboard);
    }
}

namespace IOT.RFID.USB {
    /// <summary>
    /// Polls a USB reader through the native functions and keeps CardID up to date. It raises scan,
    /// removal and change events when the polled ID differs from the stored one.
    /// </summary>
    public class PcProx : IOT.RFID.Serial.ITagScanner{

        private int _cardID = 0;
        private bool _connected = false;
        private bool _keyboardEnabled = false;

        /// <summary>
        /// Created disabled in the constructor. Each assignment to Connected enables it only when
        /// the reader is connected and AutoPoll is true.
        /// </summary>
        protected System.Timers.Timer CardCheckTimer;

        /// <summary>
        /// Setting this raises no events. Only the timer handler compares IDs and raises them.
        /// </summary>
        public virtual int CardID {
            get { return _cardID; }
            set { _cardID = value; }
        }

        public virtual string TagNumber {
            get{
                // The decimal card ID, or "0" when no card is present.
                return string.Format("{0}", CardID);
            }
        }

        /// <summary>
        /// Read only when Connected is assigned and in IsRunning. Changing it alone neither starts
        /// nor stops the timer.
        /// </summary>
        public virtual bool AutoPoll { get; set; }

        public virtual bool Connected {
            get { return _connected; }
            set {
                // Connects only if not already connected. The keyboard flag is then written to the
                // device config even when the native connect failed.
                if (value && !this.Connected) {
                    this.OnBeforeConnect();
                    long deviceID = 0;
                    _connected = global::RFID.PcProxWrapper.USBConnect(ref deviceID) > 0;
                    KeyboardEnabled = false;
                    this.OnAfterConnect();
                }
                else if (!value) {
                    _connected = value;
                    this.OnBeforeDisconnect();
                    global::RFID.PcProxWrapper.USBDisconnect();
                    this.OnAfterDisconnect();
                }
                CardCheckTimer.Enabled = Connected && AutoPoll;
            }
        }

        public virtual bool KeyboardEnabled {
            get { return _keyboardEnabled; }
            set {
                // Reads the device config, sets the halt flag (1 to disable the keyboard, 0 to
                // enable it), and writes the config back. The stored value changes whatever the
                // native calls return.
                global::RFID.PcProxWrapper.ReadCfg();
                global::RFID.PcProxWrapper.setCfgFlags_bHaltKBSnd((short)(value ? 0 : 1));
                global::RFID.PcProxWrapper.WriteCfg();
                _keyboardEnabled = value;
            }
        }

        public event EventHandler<EventArgs> BeforeConnect;
        public event EventHandler<EventArgs> AfterConnect;
        public event EventHandler<EventArgs> BeforeDisconnect;
        public event EventHandler<EventArgs> AfterDisconnect;
        public event EventHandler<EventArgs> CardChanged;
        public event EventHandler<EventArgs> CardScanned;
        public event EventHandler<EventArgs> CardRemoved;

        public PcProx() {
            this.CardID = 0;
            this.AutoPoll = true;
            // The timer is built here, before the chained constructor assigns Connected, which
            // touches the timer. Its Elapsed handler runs on thread-pool threads, so every card
            // event fires there.
            this.CardCheckTimer = new System.Timers.Timer(250) {
                Enabled = false, AutoReset = true
            };
            this.CardCheckTimer.Elapsed += CardCheckTimer_Elapsed;
        }
        public PcProx(bool connecteImmediately) : this() {
            this.Connected = connecteImmediately;
        }

        private bool disposed = false;

        /// <summary>
        /// Passes false, so the finalizer only marks the object disposed and makes no native
        /// disconnect call.
        /// </summary>
        ~PcProx() {
            Dispose(false);
        }

        public int GetActiveID() {
            int id = 0;
            
            if (Connected) {
                var buffer = new byte[32];
                var data = 0;
                int realId = 0;
                
                var sz = global::RFID.PcProxWrapper.GetActiveID32(buffer, 32);
                // Keeps every non-zero byte of the whole buffer, so zero bytes inside the ID are
                // dropped from LastTransfer.
                lastTransfer = (from b in buffer where b != 0 select b).ToArray();
                
                // Takes sz/8+1 bytes and reverses them, so buffer[0] becomes the least significant
                // byte. For 26 bits that is 4 bytes.
                buffer = (from b in buffer.Take((sz/8 + 1)).Reverse() select b).ToArray();

                if (sz > 0) {
                    for (int i = 0; i < buffer.Length; i++) {
                        // Folds the bytes into an int, most significant first. With only 32 bits,
                        // just the last four bytes folded in are kept.
                        data = (data << 8) | buffer[i];
                    }

                    if (sz == 26) {
                        // For 26 bits, drops the lowest bit before masking. For example, bytes
                        // 0x35, 0x12, 0, 0 give 0x1235, shifted to 0x91A, so the ID is 2330.
                        realId = data >> 1;
                    }
                    else {
                        realId = data;
                    }
                    id = realId & 0xffff;
                }
            }
            return id;
        }

        /// <summary>
        /// The timer is stopped while polling so that a slow native call cannot overlap the next
        /// tick. It is restarted afterwards while still connected, even if the poll finds no change.
        /// </summary>
        void CardCheckTimer_Elapsed(object sender, ElapsedEventArgs e) {
            CardCheckTimer.Enabled = false;
            int oldCardId = this.CardID;
            int newCardId = GetActiveID();
            // An unchanged ID raises nothing. Going straight from one card to another raises
            // CardScanned and then CardChanged, with no CardRemoved in between.
            if(oldCardId != newCardId) {
                CardID = newCardId;
                if(newCardId == 0) {
                    OnCardRemoved();
                }
                else {
                    OnCardScanned();
                }
                OnCardChanged();
            }
            CardCheckTimer.Enabled = Connected;
        }

        /// <summary>
        /// Null until the first GetActiveID call made while connected.
        /// </summary>
        private byte[] lastTransfer;

        public byte[] LastTransfer {
            get { return lastTransfer; }
        }

        public byte[] LastID {
            // Returns the same array as LastTransfer, not a copy.
            get { return lastTransfer; }
        }

        public void Open() {
            this.Connected = true;
        }

        public void Close() {
            this.Connected = false;
        }

        public bool IsOpen {
            get { return this.Connected; }
        }

        public bool IsRunning() {
            // Checks only the local flags and never queries the device.
            return this.Connected && this.AutoPoll;
        }

        protected virtual void OnBeforeConnect() {
            DoEventIfDeclared<EventArgs>(BeforeConnect);
        }

        protected virtual void OnAfterConnect() {
            DoEventIfDeclared<EventArgs>(AfterConnect);
        }

        protected virtual void OnBeforeDisconnect() {
            DoEventIfDeclared<EventArgs>(BeforeDisconnect);
        }

        protected virtual void OnAfterDisconnect() {
            DoEventIfDeclared<EventArgs>(AfterDisconnect);
        }

        protected virtual void OnCardChanged() {
            DoEventIfDeclared<EventArgs>(CardChanged);
        }

        protected virtual void OnCardScanned() {
            DoEventIfDeclared<EventArgs>(CardScanned);
            // Only scans reach ITagScanner subscribers. Removals and plain changes raise only the
            // class's own events.
            if(this.DataReceived != null) {
                this.DataReceived.Invoke(this, new EventArgs());
            }
        }

        protected virtual void OnCardRemoved() {
            DoEventIfDeclared<EventArgs>(CardRemoved);
        }

        /// <summary>
        /// The delegate is passed by value, so the null check and the call use the same snapshot of
        /// subscribers. Each call creates a fresh T.
        /// </summary>
        protected void DoEventIfDeclared<T>(EventHandler<T> triggeredEvent) where T : EventArgs, new() {
            if(triggeredEvent != null) {
                triggeredEvent(this, new T());
            }
        }

        public event EventHandler DataReceived;


        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. An explicit dispose assigns Connected
        /// false, which disconnects natively and disables the timer.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    this.Connected = false;
                }
                disposed = true;
            }
        }

    }

    /// <summary>
    /// Wraps the Phidgets RFID class. Each tag event stores the tag string and raises DataReceived.
    /// </summary>
    public class Phidget : Phidgets.RFID, IOT.RFID.Serial.ITagScanner {

        public Phidget() {
            this.Tag += new Phidgets.Events.TagEventHandler(Phidget_Tag);
            // Subscribes before opening so that no tag event after attachment is missed. Open
            // waits up to 5000 ms for the device.
            Open();
        }

        void Phidget_Tag(object sender, Phidgets.Events.TagEventArgs e) {
            lastTransfer = e.Tag;
            if (this.DataReceived != null) {
                this.DataReceived.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Empty until the first tag arrives, so both byte properties return an empty array until
        /// then. Each call returns a new array.
        /// </summary>
        protected string lastTransfer = string.Empty;
        public byte[] LastTransfer { get { return System.Text.Encoding.ASCII.GetBytes(lastTransfer); } }
        public byte[] LastID { get { return System.Text.Encoding.ASCII.GetBytes(lastTransfer); } }

        public virtual string TagNumber {
            get { return lastTransfer; }
        }

        public void Open() {
            base.open();
            // Waits for the device to attach before switching on the antenna and the LED.
            base.waitForAttachment(5000);
            base.Antenna = true;
            base.LED = true;
        }

        public void Close() {
            base.Antenna = false;
            base.LED = false;
            base.close();
        }

        public event EventHandler DataReceived;

        public bool IsOpen {
            get { return base.Attached; }
        }

        public bool IsRunning() {
            // True only while the device is attached and its antenna is on.
            return base.Antenna && base.Attached;
        }

        public void Dispose() {
            // Close runs only while a device is attached; a detached device is still closed.
            if (this.IsOpen) { this.Close(); } else { base.close(); }
        }
    }

}
