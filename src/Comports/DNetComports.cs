/*
 * Reads the serial ports listed in the SERIALCOMM registry map, classifies each as conventional or
 * one of several USB-serial driver types, and reports added and removed ports to a callback.
 * ComportClass attaches to the host form's window to catch WM_DEVICECHANGE and also polls on a
 * timer; both paths end in FindComports, which compares the new list with the previous
 * CurrentComPorts under a static lock. The Show flags decide which types are kept, and changing
 * one rescans without raising an event. Public methods can also delete virtual-port values from
 * SERIALCOMM and dump its contents as text.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.Security.Permissions;
using System.Linq;
using System.Timers;
using System.Windows.Forms;

/// <summary>
/// ComPort class for advanced ComPort information
/// </summary>
public struct TComPort : IComparable
{
    /// <summary>
    /// Port number parsed from a "COMn" registry value; FindComports leaves it 0 when the value
    /// lacks the COM prefix or any digits.
    /// </summary>
    public int ComNr;
    public TPortTypes ComType;

    /// <summary>
    /// Ports are ordered by ComNr, which is what Ports.Sort in FindComports relies on. obj must be
    /// a boxed TComPort, otherwise the unboxing cast throws.
    /// </summary>
    public int CompareTo(object obj)
    {
        TComPort Port = (TComPort)obj;

        int x = ComNr.CompareTo(Port.ComNr);
        if (x == 0)
        {
            x = ComNr.CompareTo(Port.ComNr);
        }
        return x;
    }
}

namespace Comports
{
    /// <summary>
    /// DeviceMonitor exception class
    /// </summary>
    public class DeviceMonitorException : ApplicationException
    {
        public DeviceMonitorException(string aMessage) : base(aMessage)
        {
        }
    }

    /// <summary>
    /// DeviceMonitor class for advanced Comport information and port event monitoring
    /// </summary>
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    class ComportClass : NativeWindow
    {
        #region Type declarations

        /// <summary>
        /// Mirrors the header at the start of a device-change broadcast (size, device type,
        /// reserved); WndProc reads it from LParam only to check Type.
        /// </summary>
        public struct BroadcastHeader
        {
            public int Size;
            public ComportClass.DeviceType Type;
            private int Reserved;
        }

        /// <summary>
        /// WParam codes of WM_DEVICECHANGE; WndProc acts on NodesChanged, Arrival and
        /// RemoveComplete and passes the rest through untouched.
        /// </summary>
        public enum DeviceEvent
        {
            NodesChanged = 0x0007,
            Arrival = 0x8000,
            QueryRemove = 0x8001,
            QueryRemoveFailed = 0x8002,
            RemovePending = 0x8003,
            RemoveComplete = 0x8004,
            Specific = 0x8005,
            Custom = 0x8006,
        }

        /// <summary>
        /// Device class in the broadcast header; only Port leads WndProc to rescan.
        /// </summary>
        public enum DeviceType
        {
            OEM = 0,
            DeviceNode = 1,
            Volume = 2,
            Port = 3,
            Net = 4,
        }

        public struct Port
        {
            public int Size;
            public ComportClass.DeviceType Type;
            private int Reserved;
        }

        /// <summary>
        /// Receives the full sorted port list, then the ports added and the ports removed since the
        /// previous reported change.
        /// </summary>
        public delegate void ComportEvent(TComPort[] CurrentComports, TComPort[] NewComports, TComPort[] RemovedComports);

        #endregion Type declarations

        #region Constants and fields

        /// <summary>
        /// Characters CheckDecimalNumber keeps; everything else is dropped.
        /// </summary>
        private const string DecString = "0123456789";

        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// After NodesChanged the timer is reset to this interval, so a rescan follows 500 ms later
        /// instead of after the full CheckInterval; OnTimedEvent restores CheckInterval.
        /// </summary>
        private const int USBSerWaitTime = 500;  // Just to make sure the driver gets in place!
        /// <summary>
        /// Polling period in milliseconds between background rescans.
        /// </summary>
        public const int CheckInterval = 5000;
        /// <summary>
        /// When true, the next FindComports only rebuilds CurrentComPorts, computing no new or
        /// removed ports and raising no event; FindComports clears it at the end.
        /// </summary>
        private bool IgnoreNewOrRemoved;
        /// <summary>
        /// Static, so every instance shares one lock, serializing scans and registry deletions
        /// across instances.
        /// </summary>
        private static System.Object CheckLocker = new System.Object();


        /// <summary>
        /// Its Elapsed handler runs on the parent form's thread because SynchronizingObject is set
        /// to the form.
        /// </summary>
        private System.Timers.Timer aTimer;

        /// <summary>
        /// Change sets from the latest scan that found differences; they keep their old contents
        /// when a scan finds none, and are passed to the callback.
        /// </summary>
        private TComPort[] TNewComports;
        private TComPort[] TRemovedComports;

        private ComportEvent ChangedComportsEventLocal;

        /// <summary>
        /// Port list of the last scan, sorted by ComNr; it is the baseline the next scan is
        /// compared against.
        /// </summary>
        private TComPort[] CurrentComPorts;
        private bool fShowConventional = true;
        private bool fShowUSBSer = true;
        private bool fShowFTDI = true;
        private bool fShowProlific = true;
        private bool fShowSilabSER = true;
        /// <summary>
        /// WndProc ignores device-change messages while this is false; timer polling continues
        /// regardless.
        /// </summary>
        public bool UpdatingEnabled;                   // To prevent port checks when disabled

        /// <summary>
        /// OnTimedEvent re-enables the timer only while this is true, so clearing it stops polling
        /// after the next tick.
        /// </summary>
        public bool ComportIntervalCheckEnabled = true;
        /// <summary>
        /// Form whose window handle this instance attaches to and whose thread runs the timer
        /// ticks.
        /// </summary>
        private Form parent;
        #endregion Constants and fields

        #region Properties

        /// <summary>
        /// Setting a different callback empties the baseline and rescans, so unless
        /// IgnoreNewOrRemoved is pending the new callback is called at once with every visible port
        /// as new; with COM1 and COM3 present it receives both in NewComports.
        /// </summary>
        public ComportEvent ChangedComportsEvent
        {

            get { return ChangedComportsEventLocal; }
            set
            {
                if (ChangedComportsEventLocal != value)
                {
                    ArrayList Ports = new ArrayList();
                    Ports.Clear();
                    CurrentComPorts = (TComPort[])Ports.ToArray(typeof(TComPort));
                    ChangedComportsEventLocal = value;

                    FindComports();

                }
            }
        }

        /// <summary>
        /// Each read rescans the registry first, which can also fire the change callback.
        /// </summary>
        public TComPort[] FoundComPorts
        {
            get
            {
                FindComports();
                return CurrentComPorts;
            }
        }

        /// <summary>
        /// Changing the flag rescans with IgnoreNewOrRemoved set, so ports that the filter hides or
        /// reveals are not reported as removed or new.
        /// </summary>
        public bool ShowConventional
        {

            get { return fShowConventional; }
            set
            {
                if (fShowConventional != value)
                {
                    fShowConventional = value;
                    IgnoreNewOrRemoved = true;
                    FindComports();
                }
            }
        }

        /// <summary>
        /// Same filtering pattern as ShowConventional, for ports whose value name contains USBSER.
        /// </summary>
        public bool ShowUSBSer
        {

            get { return fShowUSBSer; }
            set
            {
                if (fShowUSBSer != value)
                {
                    fShowUSBSer = value;
                    IgnoreNewOrRemoved = true;
                    FindComports();
                }
            }
        }

        /// <summary>
        /// Same filtering pattern, for ports classified as FTDI (value name containing VCP).
        /// </summary>
        public bool ShowFTDI
        {

            get { return fShowFTDI; }
            set
            {
                if (fShowFTDI != value)
                {
                    fShowFTDI = value;
                    IgnoreNewOrRemoved = true;
                    FindComports();
                }
            }
        }


        /// <summary>
        /// Same filtering pattern, for Prolific ports found by name or by the Ser2pl enumeration.
        /// </summary>
        public bool ShowProlific
        {

            get { return fShowProlific; }
            set
            {
                if (fShowProlific != value)
                {
                    fShowProlific = value;
                    IgnoreNewOrRemoved = true;
                    FindComports();
                }
            }
        }

        /// <summary>
        /// Same filtering pattern, for ports whose value name contains SILABSER.
        /// </summary>
        public bool ShowSilabSER
        {

            get { return fShowSilabSER; }
            set
            {
                if (fShowSilabSER != value)
                {
                    fShowSilabSER = value;
                    IgnoreNewOrRemoved = true;
                    FindComports();
                }
            }
        }


        #endregion Properties

        /// <summary>
        /// Create a new instance
        /// </summary>
        public ComportClass()
        {
            // Binds to the currently active form; construction before any form is active throws
            // DeviceMonitorException.
            if (Form.ActiveForm != null)
            {
                parent = Form.ActiveForm;
            }
            else
            {
                throw new DeviceMonitorException("There is no active form!");
            }

            parent = Form.ActiveForm;
            Initialize();
        }

        /// <summary>
        /// Create a new instance
        /// </summary>
        public ComportClass(Form aForm)
        {
            // A null form is rejected with DeviceMonitorException before anything is hooked.
            if (aForm != null)
            {
                parent = aForm;
            }
            else
            {
                throw new DeviceMonitorException("Invalid handle!");
            }

            parent = aForm;
            Initialize();
        }

        private void Initialize()
        {
            ArrayList Ports = new ArrayList();
            // The flags already default to true, so these setters find no change and do not rescan
            // here.
            ShowConventional = true;
            ShowUSBSer = true;
            ShowFTDI = true;
            ShowProlific = true;
            ShowSilabSER = true;

            // Handle events keep the attachment current if the form's handle is recreated; an
            // existing handle is attached at once.
            parent.HandleCreated += new EventHandler(OnHandleCreated);
            parent.HandleDestroyed += new EventHandler(OnHandleDestroyed);
            if (parent.IsHandleCreated)
                AssignHandle(parent.Handle);

            UpdatingEnabled = true;
            Ports.Clear();
            // Starting from an empty baseline with IgnoreNewOrRemoved set lets the first scan fill
            // CurrentComPorts without reporting every port as new.
            CurrentComPorts = (TComPort[])Ports.ToArray(typeof(TComPort));

            IgnoreNewOrRemoved = true;

            FindComports();
            // The change arrays start empty so the callback receives empty arrays rather than
            // null.
            TNewComports = (TComPort[])Ports.ToArray(typeof(TComPort));
            TRemovedComports = (TComPort[])Ports.ToArray(typeof(TComPort));

           aTimer = new System.Timers.Timer(100000);
            aTimer.Stop();
            // Polling interval is CheckInterval; each tick is marshalled to the parent form's
            // thread before the timer starts.
            aTimer.Interval = ComportClass.CheckInterval;
            aTimer.Elapsed += OnTimedEvent;
            aTimer.SynchronizingObject = parent;
            ComportIntervalCheckEnabled = true;
            aTimer.Start();





        }

        /// <summary>
        /// Gets ComNr from registry
        /// </summary>
        private int GetComportNr(string RegKey)
        {
            // Reads PortName from the device's "Device Parameters" key under HKLM and returns the
            // number after "COM", e.g. "COM7" gives 7; returns -1 when the key is missing or the
            // value lacks the prefix. A non-numeric remainder makes Int32.Parse throw.
            string tempString;

            RegistryKey Key = Registry.LocalMachine;

            if (RegKey.LastIndexOf('\\') != RegKey.Length) // There must be a backslash at the end before 'Device Parameters' is added
                RegKey = RegKey + '\\';

            Key = Key.OpenSubKey(RegKey + "Device Parameters");
            if (Key != null)
            {
                tempString = (string)Key.GetValue("PortName", "");
                Key.Close();
                if (tempString.IndexOf("COM") == 0)
                {
                    tempString = tempString.Remove(0, 3);
                    return Int32.Parse(tempString, System.Globalization.NumberStyles.Integer);
                }
            }
            return -1;
        }

        /// <summary>
        /// Checks if a valid ComNr is used in the present registry
        /// </summary>
        private bool CheckValidComportNr(int ComNr)
        {
            // Returns true only when some SERIALCOMM value starts with "COM" followed by the
            // number; the test is a prefix match, so ComNr 1 also matches a value of COM12. Zero
            // or negative numbers return false without reading the registry.
            string tempString;
            int i;
            bool PortFound = false;
            StringCollection RegValues = new StringCollection();

            if (ComNr <= 0)
                return false;

            RegistryKey Key = Registry.LocalMachine;

            Key = Key.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (Key != null)
            {
                RegValues.Clear();
                RegValues.AddRange(Key.GetValueNames());

                i = 0;
                PortFound = false;
                while (i < RegValues.Count && !PortFound)
                {
                    tempString = (string)Key.GetValue(RegValues[i], "");
                    PortFound = tempString.IndexOf("COM" + ComNr.ToString()) == 0;
                    i++;
                }
                Key.Close();
            }

            return PortFound;
        }

        /// <summary>
        /// Finds Prolific USB-SER ComPorts in registry
        /// </summary>
        /// <returns>List of comports</returns>
        private TComPort[] FindProlificPorts()
        {
            // Walks the numbered values "0", "1", ... under the Ser2pl service's Enum key in
            // ControlSet001 and stops at the first missing or empty one. Each "USB\A\B" path is
            // split into "A" and "B" to locate the device's key; its port is kept only if the
            // number is positive and also listed in SERIALCOMM.
            int i, RegPort;
            string DeviceName;
            string DeviceName2;
            string RegPath;
            TComPort tPort;
            ArrayList Ports = new ArrayList();
            Ports.Clear();

            i = 0;
            RegistryKey Key = Registry.LocalMachine;

            Key = Key.OpenSubKey("SYSTEM\\ControlSet001\\Services\\Ser2pl\\Enum");
            if (Key != null)
            {
                RegPath = (string)Key.GetValue(i.ToString(), "");
                while (RegPath != "")
                {
                    if (RegPath.IndexOf("USB\\") == 0)
                    {
                        RegPath = RegPath.Remove(0, 4);
                        // Requires a non-empty first segment before the backslash; paths without
                        // one are skipped.
                        if (RegPath.IndexOf("\\") > 0)
                        {
                            DeviceName = RegPath.Remove(RegPath.IndexOf("\\"));
                            DeviceName2 = RegPath.Remove(0, RegPath.IndexOf("\\") + 1);
                            RegPort = GetComportNr("SYSTEM\\ControlSet001\\Enum\\USB\\" + DeviceName + "\\" + DeviceName2);
                            if (RegPort > 0 && CheckValidComportNr(RegPort))
                            {
                                tPort.ComNr = RegPort;
                                tPort.ComType = TPortTypes.Prolific;
                                Ports.Add(tPort);
                            }
                        }
                    }
                    i++;
                    RegPath = (string)Key.GetValue(i.ToString(), "");

                }
                Key.Close();
            }

            return (TComPort[])Ports.ToArray(typeof(TComPort));
        }

        /// <summary>
        /// Checks if a ComNr exists in the Prolific backup
        /// </summary>
        private bool CheckProlific(int ComNr)
        {
            // Rebuilds the Prolific list from the registry on every call, then searches it
            // linearly by number.
            int i;
            bool found;
            TComPort[] Ports;

            Ports = FindProlificPorts();
            i = 0;
            found = false;
            while (i < Ports.Count() && !found)
            {
                found = Ports[i].ComNr == ComNr;
                i++;
            }
            return found;
        }

        /// <summary>
        /// Checks if port exists in a List of CompPorts
        /// </summary>
        private bool CheckPortInComlist(int ComNr, TComPort[] ComList)
        {
            // Linear search matching ComNr only; the port type is ignored. An empty list returns
            // false.
            int i;
            bool found;

            i = 0;
            found = false;
            while (i < ComList.Count() && !found)
            {
                found = ComList[i].ComNr == ComNr;
                i++;
            }
            return found;
        }

        /// <summary>
        /// Returns Comport type based on port name
        /// </summary>
        private TPortTypes GetPortType(string PortName)
        {
            // Expects an uppercased registry value name. Checks run in order and the last match
            // wins, so a name containing both VCP and PROLIFICSERIAL is Prolific; IndexOf > 0
            // means a name that starts with the substring does not match.
            TPortTypes Type = TPortTypes.Conventional;

            if (PortName.IndexOf("USBSER") > 0)
            {
                Type = TPortTypes.USBSER;
            }

            if (PortName.IndexOf("VCP") > 0)
            {
                Type = TPortTypes.FTDI;
            }

            if (PortName.IndexOf("SILABSER") > 0)
            {
                Type = TPortTypes.SilabSER;
            }

            if (PortName.IndexOf("PROLIFICSERIAL") > 0)
            {
                Type = TPortTypes.Prolific;
            }


            return Type;
        }


        /// <summary>
        /// Returns a string with decimal numbers
        /// </summary>
        private string CheckDecimalNumber(string NumberString)
        {
            // Keeps only the digits in order, e.g. "3 (x)" becomes "3"; input without digits
            // returns an empty string.
            int i;
            string DecimalString;

          

            DecimalString = "";

            for (i = 0; i < NumberString.Length; i++)
            {
                if (DecString.IndexOf(NumberString[i]) >= 0)
                    DecimalString = DecimalString + NumberString[i];
            }
            return DecimalString;

        }
        /// <summary>
        /// Retrieves the systems current ComPort information
        /// </summary>
        private void FindComports()
        {
            int i;
            bool OK, StillPresent;
            TComPort[] tComports;
            TComPort[] tPrComports;
            ArrayList Ports;
            ArrayList NewPorts;
            ArrayList RemovedPorts;
            TComPort Port = new TComPort();


            // The Prolific list is read before the scan so conventional-named entries can be
            // reclassified; tComports keeps the previous list for the comparison.
            lock (CheckLocker)
            {

                tPrComports = FindProlificPorts();
                tComports = CurrentComPorts;
                Ports = new ArrayList();
                NewPorts = new ArrayList();
                RemovedPorts = new ArrayList();
                Ports.Clear();
                NewPorts.Clear();
                RemovedPorts.Clear();

                // CurrentComPorts is empty while the scan runs; if the SERIALCOMM key is missing
                // it stays empty and no change is reported.
                CurrentComPorts = (TComPort[])Ports.ToArray(typeof(TComPort));
                RegistryKey Key = Registry.LocalMachine;
                Key = Key.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"); //2000/XP
                if (Key != null)
                {
                    String[] RegValues = Key.GetValueNames();
                    i = 0;
                    while (i < RegValues.Length)
                    {
                        // Reset for each value, so a value without a COM prefix or digits yields
                        // port 0 (TryParse also writes 0 on failure).
                        Port.ComNr = 0;
                        String PortType = RegValues[i];
                        i++;
                        // Comport number
                        string tempString = (String)Key.GetValue(PortType);
                        if (tempString.IndexOf("COM") == 0)
                        {
                            // Every "COM" is removed and the remaining digits parsed, e.g. "COM12"
                            // gives 12.
                            tempString = tempString.Replace("COM", "");
                            tempString = CheckDecimalNumber(tempString);
                            int.TryParse(tempString, out Port.ComNr);
                        }

                        // Comport type

                        OK = false;
                        PortType = PortType.ToUpper();

                        Port.ComType = GetPortType(PortType);  //Only determines types by name
                        // A conventional-looking entry whose number appears in the Ser2pl
                        // enumeration is counted as Prolific.
                        if (Port.ComType == TPortTypes.Conventional && CheckPortInComlist(Port.ComNr, tPrComports))
                            Port.ComType = TPortTypes.Prolific;


                        if (ShowConventional && Port.ComType == TPortTypes.Conventional)
                        {
                            OK = true;
                        }

                        if (ShowUSBSer && Port.ComType == TPortTypes.USBSER)
                        {
                            OK = true;
                        }

                        if (ShowFTDI && Port.ComType == TPortTypes.FTDI)
                        {
                            OK = true;
                        }
                        if (ShowProlific && Port.ComType == TPortTypes.Prolific)
                        {
                            OK = true;
                        }

                        if (ShowSilabSER && Port.ComType == TPortTypes.SilabSER)
                        {
                            OK = true;
                        }


                        // Comport allowed?
                        if (OK)
                        {
                            // Contains compares whole structs, so a port whose number stays but
                            // whose type changes counts as new, and its old entry as removed.
                            if (!IgnoreNewOrRemoved && !tComports.Contains(Port))
                            {
                                NewPorts.Add(Port);
                            }
                            Ports.Add(Port);
                        }
                    }
                    Key.Close();
                    // Sorted by ComNr through TComPort.CompareTo before becoming the new baseline.
                    Ports.Sort();
                    CurrentComPorts = (TComPort[])Ports.ToArray(typeof(TComPort));

                    if (!IgnoreNewOrRemoved)
                    {
                        for (i = 0; i < tComports.Length; i++)
                        {
                            StillPresent = CurrentComPorts.Contains(tComports[i]);
                            if (!StillPresent)
                            {
                                RemovedPorts.Add(tComports[i]);
                            }
                        }

                        // The change arrays are replaced only when something changed, so the
                        // callback receives this scan's sets.
                        if (NewPorts.Count > 0 || RemovedPorts.Count > 0)
                        {
                            TNewComports = (TComPort[])NewPorts.ToArray(typeof(TComPort));
                            TRemovedComports = (TComPort[])RemovedPorts.ToArray(typeof(TComPort));
                        }
                        // The callback runs inside the lock and only when at least one port was
                        // added or removed.
                        if (ChangedComportsEventLocal != null)
                        {
                            if (NewPorts.Count > 0 || RemovedPorts.Count > 0)
                                ChangedComportsEventLocal(CurrentComPorts, TNewComports, TRemovedComports);
                        }
                    }
                }
                // Cleared even when the registry key was missing, so the suppression lasts for
                // exactly one scan.
                IgnoreNewOrRemoved = false;
            }
        }

        /// <summary>
        /// Called when a window handle is created (used when the component is not bound to any form)
        /// </summary>
        internal void OnHandleCreated(object sender, EventArgs e)
        {
            // Attaches to the recreated handle and resumes polling.
            AssignHandle(((Form)sender).Handle);
            aTimer.Start();
        }

        /// <summary>
        /// Called when the window handle is destroyed (used when the component is not bound to any form)
        /// </summary>
        internal void OnHandleDestroyed(object sender, EventArgs e)
        {
            // Detaches before the handle disappears and stops polling until a new handle is
            // created.
            ReleaseHandle();
            aTimer.Stop();
        }



        /// <summary>
        /// Filters the Windows messages sent to the window
        /// </summary>
        [PermissionSet(SecurityAction.Demand,Name="FullTrust")]
        protected override void WndProc(ref Message aMessage)
        {
            BroadcastHeader Header;
            DeviceEvent Message;

            // To speed things up...
            if (aMessage.Msg == WM_DEVICECHANGE && UpdatingEnabled == true)
            {
                // For WM_DEVICECHANGE, WParam carries the event code.
                Message = (DeviceEvent)(aMessage.WParam.ToInt32());

                // Device-node changes do not scan directly; the timer is shortened so the scan
                // runs USBSerWaitTime later on the timer path.
                if (Message == DeviceEvent.NodesChanged)
                {
                    aTimer.Stop();
                    aTimer.Interval = USBSerWaitTime;
                    aTimer.Start();

                }


                if (Message == DeviceEvent.Arrival || Message == DeviceEvent.RemoveComplete)
                {

                    // For Arrival and RemoveComplete, LParam points to a broadcast header; only
                    // its Type field is used.
                    Header = (BroadcastHeader)Marshal.PtrToStructure(aMessage.LParam, typeof(BroadcastHeader));

                    if (Header.Type == DeviceType.Port)
                    {

                        // Only port-class devices trigger an immediate rescan.
                        FindComports();
                    }




                }
                }

            // Every message, handled or not, is passed on to the form's default processing.
            base.WndProc(ref aMessage);
        }


        /// <summary>
        /// Called when the Elapsed event of the check timer is raised
        /// </summary>
        private void OnTimedEvent(object sender, EventArgs e)
        {
            // The timer is disabled during the scan so ticks cannot pile up, and the interval
            // returns to CheckInterval after a NodesChanged shortened it.
            aTimer.Enabled = false;
            aTimer.Interval = ComportClass.CheckInterval;
            FindComports();
            aTimer.Enabled = ComportIntervalCheckEnabled; //Set to false when using VCP enable
        }

        ~ComportClass()
        {

        }
    

        #region public methods

        /// <summary>
        /// Rescans first, then uses the first entry with that number; any type other than
        /// Conventional counts as virtual. Returns false when the number is not listed, including
        /// when its type is hidden by a Show flag.
        /// </summary>
        public bool IsVirtualComport(int ComNr) {
            int i = 0;
            FindComports();

            while (i < CurrentComPorts.Length) {
                if (CurrentComPorts[i].ComNr == ComNr) {
                    return CurrentComPorts[i].ComType != TPortTypes.Conventional;
                }
                i++;
            }
            return false;
        }

        /// <summary>
        /// Opens SERIALCOMM for writing and stops at the first value whose number equals ComNr,
        /// deleting it only if it is not conventional. Deletion errors are swallowed, so true means
        /// a value was actually deleted.
        /// </summary>
        public bool RemoveVirtualComport(int ComNr) {

            int i;
            bool OK = false;
            bool Deleted = false;
            TComPort[] tPrComports;
            TComPort tPort;

            lock (CheckLocker)
            {
            tPrComports = FindProlificPorts();
                i = 0;

                RegistryKey Key = Registry.LocalMachine;
                Key = Key.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", true); //2000/XP
                if (Key != null)
                {
                    String[] RegValues = Key.GetValueNames();
                    i = 0;

                    OK = false;
                    Deleted = false;
                    while (i < RegValues.Length && !OK)
                    {
                        tPort.ComNr = 0;
                        String PortType = RegValues[i];
                        // Comport number
                        string tempString = (String)Key.GetValue(PortType);
                        if (tempString.IndexOf("COM") == 0)
                        {
                            tempString = tempString.Replace("COM", "");
                            // Convert.ToInt16 throws on a remainder that is not a plain number,
                            // e.g. "COM3a".
                            tPort.ComNr = System.Convert.ToInt16(tempString);
                        }

                        // Comport type
                        PortType = PortType.ToUpper();

                        tPort.ComType = GetPortType(PortType);  //Only determines types by name
                        if (tPort.ComType == TPortTypes.Conventional && CheckPortInComlist(tPort.ComNr, tPrComports))
                            tPort.ComType = TPortTypes.Prolific;

                        // Right comport?
                        OK = tPort.ComNr == ComNr;
                        if (OK && tPort.ComType != TPortTypes.Conventional)
                        {
                            try
                            {
                                Key.DeleteValue(RegValues[i]);
                                Deleted = true;
                            }
                            catch
                            {
                            }
                        }

                        i++;
                    }
                    Key.Close();
                }
            }
            // Rescan runs after the lock is released and reports the removed port through the
            // callback.
            FindComports();
            return Deleted;
        }
            /// <summary>
            /// Delete all virtual comports from the registry
            /// </summary>
            public bool RemoveVirtualComports () {

            // Applies the same classification to every SERIALCOMM value and deletes each
            // non-conventional one; returns true if at least one deletion succeeded.
            int i;
            bool Deleted = false;
            TComPort[] tPrComports;
            TComPort tPort;

            lock (CheckLocker)
            {
                tPrComports = FindProlificPorts();
                i = 0;

                RegistryKey Key = Registry.LocalMachine;
                Key = Key.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", true); //2000/XP
                if (Key != null)
                {
                    String[] RegValues = Key.GetValueNames();

                    for (i = 0; i < RegValues.Length; i++) {
                        tPort.ComNr = 0;
                        String PortType = RegValues[i];

                        // Comport number
                        string tempString = (String)Key.GetValue(PortType);
                        if (tempString.IndexOf("COM") == 0)
                        {
                            tempString = tempString.Replace("COM", "");
                            tPort.ComNr = System.Convert.ToInt16(tempString);
                        }

                        // Comport type
                        PortType = PortType.ToUpper();
                        tPort.ComType = GetPortType(PortType);  //Only determines types by name
                        if (tPort.ComType == TPortTypes.Conventional && CheckPortInComlist(tPort.ComNr, tPrComports))
                            tPort.ComType = TPortTypes.Prolific;

                        // Virtual comport?
                        if (tPort.ComType != TPortTypes.Conventional) {
                            try
                            {
                                Key.DeleteValue(RegValues[i]);
                                Deleted = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                    Key.Close();
                }
            }
            // Rescan after the deletions so CurrentComPorts and the callback reflect them.
            FindComports();

        return Deleted;
        }
            /// <summary>
            /// Gets a dump from the registry, remember that DLLs and drivers can restore values in registry
            /// </summary>
            public string RegistryComportDump()
            {
                // Produces one "name<TAB>value" line per SERIALCOMM value, joined with CRLF and
                // with no trailing newline; an empty key gives an empty string and a missing key
                // gives the failure text.
                int i;
                string Dump;

                lock (CheckLocker)
                {
                    Dump = "";
                    RegistryKey key = Registry.LocalMachine;
                    key = key.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
                    if (key != null)
                    {
                        String[] RegValues = key.GetValueNames();
                        i = 0;
                        while (i < RegValues.Length)
                        {
                            String RegName = RegValues[i];
                            i++;
                            string Value = (String)key.GetValue(RegName);
                            Dump = Dump + RegName + '\t' + Value;
                            if (i < RegValues.Length)
                                Dump = Dump + "\r\n";
                        }
                        key.Close();
                        return Dump;
                    }
                    return "Registry com-port dump failed";
                }
            }
        #endregion public methods

    }
}
