using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one registry and create windows, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnableTortatiaVCP.Tests
{
    /// <summary>
    /// Seeds Mono's registry as the adapters' driver and Windows would leave it, and plays Windows'
    /// part in delivering WM_DEVICECHANGE.
    /// </summary>
    static class TestRegistry
    {
        public const string Instances = @"SYSTEM\ControlSet001\Enum\USB\VID_0403&PID_6001";
        public const string BusList = @"SYSTEM\ControlSet001\services\FTDIBUS\Enum";
        public const string PortMap = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        public const int NodesChanged = 0x0007;
        public const int Arrival = 0x8000;

        static TestRegistry()
        {
            // Never the system's registry: a fresh folder unless the run already named one.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public static void Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.LocalMachine.DeleteSubKeyTree("HARDWARE", false);
        }

        /// <summary>An adapter instance; a null configData leaves out its Device Parameters.</summary>
        public static void Adapter(string name, string rev, int? configData)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Instances + @"\" + name))
            {
                key.SetValue("HardwareID", new[] { @"USB\VID_0403&PID_6001&REV_" + rev, @"USB\VID_0403&PID_6001" }, RegistryValueKind.MultiString);
                if (configData != null)
                    key.CreateSubKey("Device Parameters").SetValue("ConfigData", configData.Value, RegistryValueKind.DWord);
            }
        }

        /// <summary>The driver's list of connected instances; a null entry leaves its number out.</summary>
        public static void Listed(params string[] names)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BusList))
            {
                key.SetValue("Count", names.Length, RegistryValueKind.DWord);
                for (int i = 0; i < names.Length; i++)
                    if (names[i] != null)
                        key.SetValue(i.ToString(), @"USB\VID_0403&PID_6001\" + names[i]);
            }
        }

        public static int[] ConfigData(params string[] names)
        {
            return Array.ConvertAll(names, name => Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Instances + @"\" + name + @"\Device Parameters", "ConfigData", null)));
        }

        public static void Port(string device, string comName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PortMap))
                key.SetValue(device, comName);
        }

        /// <summary>
        /// Windows broadcasts WM_DEVICECHANGE and Mono never does: this stands in for Windows by
        /// delivering the message to the window through Mono's own message path.
        /// </summary>
        public static void SendDeviceChange(Control window, int eventCode, IntPtr lParam)
        {
            Assembly forms = typeof(Control).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo send = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            send.Invoke(null, new object[] { window.Handle, Enum.ToObject(msg, 0x0219), new IntPtr(eventCode), lParam });
        }
    }
}
