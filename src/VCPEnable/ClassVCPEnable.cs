/*
 * Switches the virtual serial port setting of adapter instances by rewriting the ConfigData value
 * under each instance's Device Parameters key to 20 (on) or 16 (off), and repeats this whenever
 * the form's window receives a node-change broadcast. VCPEnableClass attaches to the form's window
 * handle as soon as it has one and releases it when the handle is destroyed, so broadcasts
 * reach WndProc only while the form has a handle. Three settings structs, fixed at construction,
 * choose which passes run. One pass covers every instance under FTDIMainKey, one covers only
 * instances whose HardwareID has a given REV, and one covers only the instances listed under
 * FTDIBusMainKey. Each pass counts only the keys it actually rewrote, and AutoCheckVCPs hands the
 * totals to ChangedVCPEvent.
 */
using System;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows.Forms;
using Message = System.Windows.Forms.Message;

public enum TPortTypes {
    Conventional = 0,
    USBSER = 1,
    FTDI = 2,
    Prolific = 3,
    SilabSER = 4
}

/// <summary>
/// Enable decides whether the pass runs at all; OnOff picks the value written, where true writes 20
/// and false writes 16.
/// </summary>
public struct EnableVCPStatus {
    public bool Enable;
    public bool OnOff;
}

/// <summary>
/// REV is matched as four uppercase hex digits after "REV_" in the HardwareID text, so 0x500 is
/// searched for as "REV_0500".
/// </summary>
public struct EnableVCPFilterStatus {
    public bool Enable;
    public bool OnOff;
    public ushort REV;
}

/// <summary>
/// UseFilter makes the connected pass use the REV-checking overload, so a listed instance is
/// changed only if its HardwareID also matches REV.
/// </summary>
public struct EnableConnectVCPStatus {
    public bool Enable;
    public bool OnOff;
    public bool UseFilter;
    public ushort REV;
}

namespace VCPEnable {
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    internal class VCPEnableClass : NativeWindow {

        /// <summary>
        /// Holds a Count value and values named "0", "1", and so on, each an instance path; the
        /// connected passes keep only the part after the last backslash and look it up under
        /// FTDIMainKey.
        /// </summary>
        private const string FTDIBusMainKey = @"SYSTEM\ControlSet001\services\FTDIBUS\Enum";
        /// <summary>
        /// Each subkey under this key is treated as one port instance; both SetVCPState overloads
        /// build their paths beneath it.
        /// </summary>
        private const string FTDIMainKey = @"SYSTEM\ControlSet001\Enum\USB\VID_0403&PID_6001";
        private const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// These three settings are copied in once at construction and read again on every
        /// AutoCheckVCPs pass; nothing in the class changes them later.
        /// </summary>
        private EnableVCPStatus EnableAll;
        private EnableConnectVCPStatus EnableConnected;
        private EnableVCPFilterStatus EnableFiltered;

        private Form parent;

        /// <summary>
        /// Receives, for one AutoCheckVCPs pass, how many instances were written to 20 and how many
        /// to 16.
        /// </summary>
        public delegate void VCPChangeEvent(int EnabledPorts, int DisabledPorts);
        private VCPChangeEvent ChangedVCPEventLocal;
        /// <summary>
        /// Holds a single delegate; setting it replaces any earlier handler instead of adding
        /// another.
        /// </summary>
        public VCPChangeEvent ChangedVCPEvent {
            get {
                return (ChangedVCPEventLocal);
            }

            set {
                ChangedVCPEventLocal = value;
            }
        }

        //
        // Constructors
        //
        public VCPEnableClass(Form aForm, EnableVCPStatus EnableAllVCPs, EnableConnectVCPStatus EnableConnectedVCPs) {
            // A null form is rejected before any event is hooked, so no half-built object is left
            // subscribed.
            if (aForm != null) {
                parent = aForm;
            } else {
                throw new DeviceMonitorException("Invalid handle!");
            }
            parent = aForm;
            //
            // Hook form's WndProc-messages to the hooked NativeWindow's WndProc.
            // The form's WndProc won't get messages if they're handled by overridden function.
            // Connect to form's HandleCreated and HandleDestroyed events.
            //
            parent.HandleCreated += OnHandleCreated;
            // The window is subclassed only after the form has a handle; if the handle is
            // recreated, OnHandleCreated attaches to the new one.
            parent.HandleDestroyed += OnHandleDestroyed;
            if (parent.IsHandleCreated) {
                AssignHandle(parent.Handle);
            }

            EnableAll = EnableAllVCPs;
            EnableConnected = EnableConnectedVCPs;
            // This constructor always turns the REV-filtered pass off; REV is still set so the
            // field never holds zero.
            EnableFiltered.Enable = false;
            EnableFiltered.REV = 0x500;
            // The all-instances pass runs once right away; its count is not reported, because no
            // ChangedVCPEvent handler can be set before the constructor returns.
            if (EnableAll.Enable) {
                SetAllVCPPorts(EnableAll.OnOff);
            }
        }

        //
        // Constructors
        //
        public VCPEnableClass(Form aForm, EnableVCPStatus EnableAllVCPs, EnableVCPFilterStatus EnableFilteredVCPs, EnableConnectVCPStatus EnableConnectedVCPs) {
            // Same setup as the first constructor, except that the caller also supplies the
            // REV-filtered settings instead of the fixed defaults.
            if (aForm != null) {
                parent = aForm;
            } else {
                throw new DeviceMonitorException("Invalid handle!");
            }
            parent = aForm;

            parent.HandleCreated += OnHandleCreated;
            parent.HandleDestroyed += OnHandleDestroyed;
            if (parent.IsHandleCreated) {
                AssignHandle(parent.Handle);
            }

            EnableAll = EnableAllVCPs;
            EnableFiltered = EnableFilteredVCPs;
            EnableConnected = EnableConnectedVCPs;
            // As in the other constructor, the all-instances pass runs immediately and its count
            // goes unreported.
            if (EnableAll.Enable) {
                SetAllVCPPorts(EnableAll.OnOff);
            }
        }

        /// <summary>
        /// AssignHandle routes the form's window messages through WndProc below; sender must be the
        /// Form, or the cast throws.
        /// </summary>
        internal void OnHandleCreated(object sender, EventArgs e) {
            AssignHandle(((Form)sender).Handle);
        }

        /// <summary>
        /// Releasing the handle stops message routing, so device changes arriving after this point
        /// are not handled.
        /// </summary>
        internal void OnHandleDestroyed(object sender, EventArgs e) {
            ReleaseHandle();
        }

        #region Specialized Overrides of WndProc

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref Message aMessage) {
            if (aMessage.Msg == WM_DEVICECHANGE) {
                // WParam carries the event code, and only NodesChanged (0x0007) triggers a
                // pass; arrival and removal codes are passed on untouched.
                DeviceEvent eventType = (DeviceEvent)aMessage.WParam.ToInt32();
                if (eventType == DeviceEvent.NodesChanged) {
                    AutoCheckVCPs();
                }
            }
            // base.WndProc is called for every message, so the form still gets its normal handling
            // after a pass.
            base.WndProc(ref aMessage);
        }

        /// <summary>
        /// Runs the enabled passes in a fixed order: all, filtered, then connected. Each count goes
        /// into the enabled or disabled total according to that pass's OnOff. For example, if the
        /// all pass is set on and changes 2 instances and the connected pass is set off and changes
        /// 1, the event gets (2, 1).
        /// </summary>
        private void AutoCheckVCPs() {
            int ChangedPorts = 0;
            int EnabledPorts = 0;
            int DisabledPorts = 0;

            if (EnableAll.Enable) {
                ChangedPorts = SetAllVCPPorts(EnableAll.OnOff);
                if (EnableAll.OnOff) {
                    EnabledPorts += ChangedPorts;
                } else {
                    DisabledPorts += ChangedPorts;
                }
            }

            if (EnableFiltered.Enable) {
                ChangedPorts = SetFilteredVCPPorts(EnableFiltered.OnOff, EnableFiltered.REV);
                if (EnableFiltered.OnOff) {
                    EnabledPorts += ChangedPorts;
                } else {
                    DisabledPorts += ChangedPorts;
                }
            }

            if (EnableConnected.Enable) {
                if (EnableConnected.UseFilter) {
                    ChangedPorts = SetConnectedVCPPorts(EnableConnected.OnOff, EnableConnected.REV);
                } else {
                    ChangedPorts = SetConnectedVCPPorts(EnableConnected.OnOff);
                }
                if (EnableConnected.OnOff) {
                    EnabledPorts += ChangedPorts;
                } else {
                    DisabledPorts += ChangedPorts;
                }
            }

            if (ChangedVCPEventLocal != null) {
                // The event fires only when at least one instance was actually rewritten, so a
                // pass that finds every value already in place stays silent.
                if ((EnabledPorts > 0) || (DisabledPorts > 0)) {
                    ChangedVCPEventLocal(EnabledPorts, DisabledPorts);
                }
            }
        }

        /// <summary>
        /// Returns true only when the Device Parameters key exists, ConfigData is present and
        /// differs from the target, and the write succeeds. A missing key, a missing value or a
        /// value already at the target all give false, so callers count real changes only.
        /// </summary>
        private bool SetVCPState(string RegKey, bool OnOff) {

            RegistryKey regStore = Registry.LocalMachine;

            bool ret = false;
            object ov;
            uint cv = 0;
            int nv = 16;

            regStore = Registry.LocalMachine;
            string RegString = FTDIMainKey + "\\" + RegKey + "\\Device Parameters";
            // The key is opened read-only for the check; the write later goes through
            // CreateSubKey, which opens the existing key with write access.
            regStore = regStore.OpenSubKey(RegString);

            if (regStore != null) {

                // check current value.
                ov = regStore.GetValue("ConfigData");
                regStore.Close();
                if (ov != null) {
                    cv = Convert.ToUInt32(ov);

                    if (ov != null) {

                        // enable value is 20, disable value is 16.
                        nv = 16;
                        if (OnOff) {
                            nv = 20;
                        }

                        // For example, a current value of 16 with OnOff true gives a target of 20,
                        // so the value is written; a current value of 20 leaves the key untouched.
                        if (cv != nv) {

                            regStore = Registry.LocalMachine;
                            ret = true;
                            try {
                                // Any exception from opening the key for writing or from SetValue,
                                // such as missing write access, is caught, and the instance is then
                                // not counted.
                                RegistryKey setKey = regStore.CreateSubKey(RegString);
                                setKey.SetValue("ConfigData", nv, RegistryValueKind.DWord);
                                setKey.Close();
                            } catch {
                                ret = false;
                            }
                        }
                    }
                }
            }
            return (ret);
        }

        /// <summary>
        /// First reads HardwareID from the instance key itself and looks for "REV_" plus REV in
        /// four hex digits, so 0x600 is searched for as "REV_0600". ConfigData is read and
        /// rewritten only when that text is found; otherwise the result is false.
        /// </summary>
        private bool SetVCPState(string RegKey, bool OnOff, int REV) {
            RegistryKey regStore = Registry.LocalMachine;

            bool ret = false;
            object ov;
            uint cv = 0;
            int nv = 16;
            bool revFound = false;
            regStore = Registry.LocalMachine;
            string RegString;

            RegString = FTDIMainKey + @"\" + RegKey;
            regStore = regStore.OpenSubKey(RegString);

            if (regStore != null) {
                revFound = false;
                ov = regStore.GetValue("HardwareID");
                if (ov != null) {
                    // The cast expects a multi-string value; all entries are joined into one
                    // string so a single IndexOf search covers every ID.
                    string hardwareIds = String.Join("\r\n", (string[])ov);
                    revFound = (hardwareIds.IndexOf("REV_" + REV.ToString("X4")) >= 0);
                }
                regStore.Close();
                if (revFound) {
                    ov = null;
                    regStore = Registry.LocalMachine;
                    // RegString now points at Device Parameters, so the write below goes to the
                    // same key the value was read from.
                    RegString = FTDIMainKey + @"\" + RegKey + "\\Device Parameters";
                    regStore = regStore.OpenSubKey(RegString);
                    if (regStore != null) {
                        ov = regStore.GetValue("ConfigData");
                        regStore.Close();
                    }
                }

                // check current value.
                if (revFound && (ov != null)) {
                    cv = Convert.ToUInt32(ov);

                    if (ov != null) {

                        // enable value is 20, disable value is 16.
                        nv = 16;
                        if (OnOff) {
                            nv = 20;
                        }

                        if (cv != nv) {

                            regStore = Registry.LocalMachine;
                            ret = true;
                            try {
                                RegistryKey setKey = regStore.CreateSubKey(RegString);
                                setKey.SetValue("ConfigData", nv, RegistryValueKind.DWord);
                                setKey.Close();
                            } catch {
                                ret = false;
                            }
                        }
                    }
                }
            }
            return (ret);
        }

        /// <summary>
        /// Gives the same result as SetAllVCPPorts(true): it returns 0 when FTDIMainKey is absent
        /// and otherwise the number of instances changed to 20.
        /// </summary>
        public int EnableVCPPorts() {
            string[] subKeyNames = new string[0];
            int i = 0;
            int nRes = 0;
            RegistryKey rk;

            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIMainKey);
            if (rk != null) {
                subKeyNames = rk.GetSubKeyNames();
                rk.Close();
            }

            if (subKeyNames.Length > 0) {
                for (i = 0; i < subKeyNames.Length; i++) {
                    if (SetVCPState(subKeyNames[i], true)) {
                        nRes++;
                    }
                }
            }

            return (nRes);
        }


        /// <summary>
        /// Gives the same result as SetAllVCPPorts(false), counting instances changed to 16.
        /// </summary>
        public int DisableVCPPorts() {
            string[] subKeyNames = new string[0];
            int i = 0;
            int nRes = 0;
            RegistryKey rk;

            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIMainKey);
            if (rk != null) {
                subKeyNames = rk.GetSubKeyNames();
                rk.Close();
            }

            if (subKeyNames.Length > 0) {
                for (i = 0; i < subKeyNames.Length; i++) {
                    if (SetVCPState(subKeyNames[i], false)) {
                        nRes++;
                    }
                }
            }

            return (nRes);
        }

        /// <summary>
        /// Walks the listed instances in index order and stops at the first one whose value
        /// actually changed to 20. It returns false when none changed, which includes the case
        /// where every listed instance is already on.
        /// </summary>
        public bool EnableSingleVCPPort() {

            string instanceName;
            int i = 0;
            uint count = 0;
            object value;

            bool found = false;

            RegistryKey rk;
            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIBusMainKey);
            if (rk != null) {

                found = false;
                i = 0;

                value = rk.GetValue("Count");
                if (value != null) {
                    found = true;
                    count = Convert.ToUInt32(value);
                }
                if (found) {
                    // Indexes run from 0 to Count - 1; a missing numbered value is skipped rather
                    // than ending the loop.
                    for (i = 0; i < count; i++) {
                        value = rk.GetValue(i.ToString());
                        if (value != null) {
                            instanceName = (string)value;
                            // Each pass of the loop removes everything up to and including the
                            // first backslash left, so "A\B\C" becomes "C", the instance subkey
                            // name.
                            while (instanceName.IndexOf(@"\") >= 0) {
                                instanceName = instanceName.Remove(0, (instanceName.IndexOf(@"\") + 1));
                            }
                            if (SetVCPState(instanceName, true)) {
                                rk.Close();
                                return (true);
                            }
                        }
                    }
                }
                rk.Close();
            }

            return (false);
        }

        /// <summary>
        /// Used by both constructors and by AutoCheckVCPs; it lists the instance subkeys once,
        /// closes the parent key, and then counts successful changes.
        /// </summary>
        public int SetAllVCPPorts(bool OnOff) {
            string[] subKeyNames = new string[0];
            int i = 0;
            int nRes = 0;
            RegistryKey rk;

            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIMainKey);
            if (rk != null) {
                subKeyNames = rk.GetSubKeyNames();
                rk.Close();
            }

            if (subKeyNames.Length > 0) {
                for (i = 0; i < subKeyNames.Length; i++) {
                    if (SetVCPState(subKeyNames[i], OnOff)) {
                        nRes++;
                    }
                }
            }

            return (nRes);
        }

        /// <summary>
        /// Same walk as SetAllVCPPorts, but each instance must also match REV in its HardwareID
        /// before it is changed.
        /// </summary>
        public int SetFilteredVCPPorts(bool OnOff, ushort REV) {
            string[] subKeyNames = new string[0];
            int i = 0;
            int nRes = 0;
            RegistryKey rk;

            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIMainKey);
            if (rk != null) {
                subKeyNames = rk.GetSubKeyNames();
                rk.Close();
            }

            if (subKeyNames.Length > 0) {
                for (i = 0; i < subKeyNames.Length; i++) {
                    if (SetVCPState(subKeyNames[i], OnOff, REV)) {
                        nRes++;
                    }
                }
            }

            return (nRes);
        }

        /// <summary>
        /// Changes only the instances listed under FTDIBusMainKey and returns how many were
        /// rewritten; it returns 0 when the key or its Count value is absent.
        /// </summary>
        public int SetConnectedVCPPorts(bool OnOff) {

            string instanceName;
            int i = 0;
            uint count = 0;
            object value;

            bool found = false;
            int nRes = 0;

            RegistryKey rk;
            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIBusMainKey);
            if (rk != null) {

                found = false;
                i = 0;

                value = rk.GetValue("Count");
                if (value != null) {
                    found = true;
                    count = Convert.ToUInt32(value);
                }
                if (found) {
                    for (i = 0; i < count; i++) {
                        value = rk.GetValue(i.ToString());
                        if (value != null) {
                            instanceName = (string)value;
                            while (instanceName.IndexOf(@"\") >= 0) {
                                instanceName = instanceName.Remove(0, (instanceName.IndexOf(@"\") + 1));
                            }
                            if (SetVCPState(instanceName, OnOff)) {
                                nRes++;
                            }
                        }
                    }
                }
                rk.Close();
            }

            return (nRes);
        }

        /// <summary>
        /// Like the overload above, but each listed instance must also match REV; AutoCheckVCPs
        /// calls it when EnableConnected.UseFilter is set.
        /// </summary>
        private int SetConnectedVCPPorts(bool OnOff, ushort REV) {

            string instanceName;
            int i = 0;
            uint count = 0;
            object value;

            bool found = false;
            int nRes = 0;

            RegistryKey rk;
            rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(FTDIBusMainKey);
            if (rk != null) {

                found = false;
                i = 0;

                value = rk.GetValue("Count");
                if (value != null) {
                    found = true;
                    count = Convert.ToUInt32(value);
                }
                if (found) {
                    for (i = 0; i < count; i++) {
                        value = rk.GetValue(i.ToString());
                        if (value != null) {
                            instanceName = (string)value;
                            while (instanceName.IndexOf(@"\") >= 0) {
                                instanceName = instanceName.Remove(0, (instanceName.IndexOf(@"\") + 1));
                            }
                            // Each instance name taken from the list is checked against REV inside
                            // SetVCPState, so listed instances of other revisions are skipped.
                            if (SetVCPState(instanceName, OnOff, REV)) {
                                nRes++;
                            }
                        }
                    }
                }
                rk.Close();
            }

            return (nRes);
        }

        #endregion

        #region "Destructor"
        ~VCPEnableClass() {

        }
        #endregion
        #region Device Event

        public struct BroadcastHeader {
            public int Size;
            public DeviceType Type;
            int Reserved;
        }

        public enum DeviceType {
            OEM = 0, // The device is an OEM-defined device.
            DeviceNode = 1, // The device is a device node.
            Volume = 2, // The device is a volume.
            Port = 3, // The device is a port device.
            Net = 4 // The device is a network device.
        }

        /// <summary>
        /// These values are the event codes that WM_DEVICECHANGE carries in WParam; WndProc acts on
        /// NodesChanged only.
        /// </summary>
        public enum DeviceEvent {
            NodesChanged = 0x0007,
            Arrival = 0x8000,
            QueryRemove = 0x8001,
            QueryRemoveFailed = 0x8002,
            RemovePending = 0x8003,
            RemoveComplete = 0x8004,
            Specific = 0x8005,
            Custom = 0x8006
        }

        #endregion

    }




}
