/*
 * Tests ComportClass against a registry seeded through TestRegistry: a port map under
 * HARDWARE\DEVICEMAP\SERIALCOMM plus one Prolific driver entry. Each test resets that registry and
 * builds the class on a Form. It then checks the listed ports and their types, the type filters,
 * removal of virtual ports, the text dump, and the change events raised by simulated
 * WM_DEVICECHANGE messages. The assembly attribute in TestRegistry runs the tests one at a time,
 * because every test rewrites the same registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Comports;
using Microsoft.Win32;
using Xunit;

namespace EnableTortatiaVCP.Tests
{
    public class ComportClassTests
    {
        /// <summary>
        /// A port map of every kind: COM2 is named like a conventional port but claimed by a
        /// Prolific instance.
        /// </summary>
        static void SeedPortMap()
        {
            // Reset first so that ports seeded by an earlier test cannot show up in this map.
            TestRegistry.Reset();
            TestRegistry.Port(@"\Device\Serial0", "COM1");
            TestRegistry.Port(@"\Device\Serial1", "COM2");
            TestRegistry.Port(@"\Device\VCP0", "COM3");
            TestRegistry.Port(@"\Device\USBSER000", "COM4");
            TestRegistry.Port(@"\Device\Silabser0", "COM5");
            TestRegistry.Port(@"\Device\ProlificSerial0", "COM6");
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Services\Ser2pl\Enum").SetValue("0", @"USB\VID_067B&PID_2303\PL0");
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Enum\USB\VID_067B&PID_2303\PL0\Device Parameters").SetValue("PortName", "COM2");
        }

        /// <summary>
        /// Each port becomes "number type", such as "3 FTDI", so whole port lists can be compared
        /// as ordered string arrays.
        /// </summary>
        static string[] Ports(TComPort[] ports)
        {
            return ports.Select(p => p.ComNr + " " + p.ComType).ToArray();
        }

        /// <summary>Windows' arrival broadcast, its header naming a device of the given type.</summary>
        static void SendArrival(Form form, ComportClass.DeviceType type)
        {
            // Twelve bytes in the DEV_BROADCAST_HDR layout: the size at offset 0 and the device
            // type at offset 4, followed by a reserved word.
            IntPtr header = Marshal.AllocHGlobal(12);
            try
            {
                Marshal.WriteInt32(header, 12);
                Marshal.WriteInt32(header, 4, (int)type);
                TestRegistry.SendDeviceChange(form, TestRegistry.Arrival, header);
            }
            finally
            {
                // SendMessage is synchronous, so the header only has to live until the send
                // returns.
                Marshal.FreeHGlobal(header);
            }
        }

        [Fact]
        public void ListsThePortsWithTheirTypesAndHidesFilteredTypes()
        {
            SeedPortMap();
            using (Form form = new Form())
            {
                ComportClass comports = new ComportClass(form);
                // Ports are listed in COM-number order, each typed by its device name, except
                // COM2, which takes the Prolific driver's claim.
                Assert.Equal(new[] { "1 Conventional", "2 Prolific", "3 FTDI", "4 USBSER", "5 SilabSER", "6 Prolific" }, Ports(comports.FoundComPorts));
                Assert.False(comports.IsVirtualComport(1));
                // COM1 is conventional and not virtual, while COM2 counts as virtual through the
                // Prolific claim.
                Assert.True(comports.IsVirtualComport(2));

                // Hiding FTDI and Conventional drops COM1 and COM3 but keeps COM2, because COM2 is
                // typed Prolific.
                comports.ShowFTDI = false;
                comports.ShowConventional = false;
                Assert.Equal(new[] { "2 Prolific", "4 USBSER", "5 SilabSER", "6 Prolific" }, Ports(comports.FoundComPorts));
            }
        }

        [Fact]
        public void ReportsMapChangesOnPortDeviceChangesAndFromTheCheckTimer()
        {
            SeedPortMap();
            using (Form form = new Form())
            {
                ComportClass comports = new ComportClass(form);
                form.Show();
                List<string[][]> events = new List<string[][]>();
                bool offTheFormsThread = false;
                // Each event is stored as its current, added and removed lists, and the flag
                // records whether any call arrived where InvokeRequired was true.
                comports.ChangedComportsEvent = (current, added, removed) =>
                {
                    offTheFormsThread |= form.InvokeRequired;
                    events.Add(new[] { Ports(current), Ports(added), Ports(removed) });
                };
                // Discards any event raised while the handler was being attached, so the counts
                // below start from zero.
                events.Clear();

                TestRegistry.Port(@"\Device\VCP1", "COM7");
                // A Volume-type arrival raises nothing, even though COM7 is already in the map.
                SendArrival(form, ComportClass.DeviceType.Volume);
                Assert.Empty(events);

                // A Port-type arrival reports synchronously: seven current ports, COM7 added as
                // FTDI, and nothing removed.
                SendArrival(form, ComportClass.DeviceType.Port);
                Assert.Single(events);
                Assert.Equal(7, events[0][0].Length);
                Assert.Equal(new[] { new[] { "7 FTDI" }, new string[0] }, events[0].Skip(1));

                Registry.LocalMachine.OpenSubKey(TestRegistry.PortMap, true).DeleteValue(@"\Device\VCP1");
                // The node-change message carries no header, and the removal is not expected
                // synchronously.
                TestRegistry.SendDeviceChange(form, TestRegistry.NodesChanged, IntPtr.Zero);
                // Pumps messages for up to 12 seconds in 50 ms steps, giving the check timer time
                // to report the missing COM7.
                Stopwatch waited = Stopwatch.StartNew();
                while (waited.ElapsedMilliseconds < 12000 && events.Count < 2)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal(new[] { new string[0], new[] { "7 FTDI" } }, events[1].Skip(1));
                Assert.False(offTheFormsThread);
            }
        }

        [Fact]
        public void HearsDeviceChangesOnAFormShownBeforeIt()
        {
            SeedPortMap();
            using (Form form = new Form())
            {
                form.Show();
                ComportClass comports = new ComportClass(form);
                int changes = 0;
                comports.ChangedComportsEvent = (current, added, removed) => changes++;
                changes = 0;

                TestRegistry.Port(@"\Device\VCP1", "COM7");
                SendArrival(form, ComportClass.DeviceType.Port);
                Assert.Equal(1, changes);
            }
        }

        [Fact]
        public void RemovesOnlyVirtualPortsFromTheMap()
        {
            SeedPortMap();
            using (Form form = new Form())
            {
                ComportClass comports = new ComportClass(form);
                // RemoveVirtualComport refuses conventional COM1, removes FTDI COM3, and COM3 then
                // leaves the list.
                Assert.False(comports.RemoveVirtualComport(1));
                Assert.True(comports.RemoveVirtualComport(3));
                Assert.Equal(new[] { 1, 2, 4, 5, 6 }, comports.FoundComPorts.Select(p => p.ComNr));

                // Only \Device\Serial0 is left afterwards, so COM2's \Device\Serial1 entry was
                // removed as virtual through its Prolific claim.
                Assert.True(comports.RemoveVirtualComports());
                Assert.Equal(new[] { @"\Device\Serial0" }, Registry.LocalMachine.OpenSubKey(TestRegistry.PortMap).GetValueNames());
            }
        }

        [Fact]
        public void DumpsThePortMapAndSaysWhenItIsMissing()
        {
            TestRegistry.Reset();
            TestRegistry.Port(@"\Device\Serial0", "COM1");
            TestRegistry.Port(@"\Device\VCP0", "COM3");
            using (Form form = new Form())
            {
                ComportClass comports = new ComportClass(form);
                // Sorting makes the check independent of value order, and getting exactly two
                // pieces shows there is no trailing line break.
                string[] lines = comports.RegistryComportDump().Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal(new[] { "\\Device\\Serial0\tCOM1", "\\Device\\VCP0\tCOM3" }, lines.OrderBy(l => l));

                // With the port map gone, the dump returns a fixed message and does not throw.
                Registry.LocalMachine.DeleteSubKeyTree("HARDWARE");
                Assert.Equal("Registry com-port dump failed", comports.RegistryComportDump());
            }
        }

        [Fact]
        public void RefusesANullForm()
        {
            Assert.Throws<DeviceMonitorException>(() => new ComportClass(null));
        }
    }
}
