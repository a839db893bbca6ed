/*
 * Tests VCPEnableClass on seeded FTDI instances whose Device Parameters ConfigData is 16 or 20.
 * The status objects passed to the constructor select which passes run: all instances, only those
 * of one REV, or only those in the FTDIBUS connected list. Tests check the counts each method
 * returns, the final ConfigData values, and the enabled and disabled totals given to
 * ChangedVCPEvent on a device change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VCPEnable;
using Xunit;

namespace EnableTortatiaVCP.Tests
{
    public class VCPEnableClassTests
    {
        /// <summary>
        /// Turns the all-instance pass on in the switching-on direction.
        /// </summary>
        static readonly EnableVCPStatus AllOn = new EnableVCPStatus { Enable = true, OnOff = true };
        /// <summary>
        /// Turns the connected-list pass off, so the tests that use it see only the pass they set
        /// up.
        /// </summary>
        static readonly EnableConnectVCPStatus ConnectedOff = new EnableConnectVCPStatus { Enable = false };

        [Fact]
        public void ConstructorWithTheAllPassOnSwitchesEveryInstance()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0600", 16);
            using (Form form = new Form())
            {
                // Construction alone runs the all-instance pass: both instances reach 20 whatever
                // their REV.
                new VCPEnableClass(form, AllOn, ConnectedOff);
                Assert.Equal(new[] { 20, 20 }, TestRegistry.ConfigData("A", "B"));
            }
        }

        [Fact]
        public void AllInstancePassesCountOnlyTheInstancesTheyRewrite()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0500", 20);
            TestRegistry.Adapter("C", "0500", null);
            using (Form form = new Form())
            {
                VCPEnableClass vcp = new VCPEnableClass(form, new EnableVCPStatus(), ConnectedOff);
                // Only A goes from 16 to 20, since B is already 20 and C has no Device Parameters.
                // EnableVCPPorts then finds nothing left to switch, DisableVCPPorts sets A and B
                // back to 16, and switching all off again counts 0.
                Assert.Equal(1, vcp.SetAllVCPPorts(true));
                Assert.Equal(0, vcp.EnableVCPPorts());
                Assert.Equal(2, vcp.DisableVCPPorts());
                Assert.Equal(0, vcp.SetAllVCPPorts(false));
                Assert.Equal(new[] { 16, 16 }, TestRegistry.ConfigData("A", "B"));
            }
        }

        [Fact]
        public void ConnectedPassesWorkFromTheBusList()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0600", 20);
            TestRegistry.Adapter("C", "0500", 16);
            TestRegistry.Adapter("D", "0500", 16);
            // Count is 4 with slot 1 left out, so the list holds A, B and C, and D is unlisted.
            TestRegistry.Listed("A", null, "B", "C");
            using (Form form = new Form())
            {
                VCPEnableClass vcp = new VCPEnableClass(form, new EnableVCPStatus(), ConnectedOff);
                // The missing slot is skipped and B is already 20, so only A and C count, while D
                // is untouched.
                Assert.Equal(2, vcp.SetConnectedVCPPorts(true));
                Assert.Equal(new[] { 20, 20, 20, 16 }, TestRegistry.ConfigData("A", "B", "C", "D"));
                // Returns false when every listed instance is already at 20.
                Assert.False(vcp.EnableSingleVCPPort());

                vcp.DisableVCPPorts();
                // After everything is back at 16, only the first listed instance, A, is switched
                // on.
                Assert.True(vcp.EnableSingleVCPPort());
                Assert.Equal(new[] { 20, 16, 16 }, TestRegistry.ConfigData("A", "B", "C"));
                Assert.Equal(new[] { 16 }, TestRegistry.ConfigData("D"));
            }
        }

        [Fact]
        public void DeviceChangeReportsTheTotalsOfEachPassByItsOnOff()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0600", 20);
            TestRegistry.Adapter("C", "0500", 16);
            TestRegistry.Listed("A", "B");
            using (Form form = new Form())
            {
                // Filtered pass on for REV 0x500, connected pass off, with the all-instance pass
                // left at its defaults.
                EnableVCPFilterStatus filteredOn = new EnableVCPFilterStatus { Enable = true, OnOff = true, REV = 0x500 };
                EnableConnectVCPStatus connectedOff = new EnableConnectVCPStatus { Enable = true, OnOff = false };
                VCPEnableClass vcp = new VCPEnableClass(form, new EnableVCPStatus(), filteredOn, connectedOff);
                List<int[]> events = new List<int[]>();
                vcp.ChangedVCPEvent = (enabled, disabled) => events.Add(new[] { enabled, disabled });

                TestRegistry.SendDeviceChange(form, TestRegistry.NodesChanged, IntPtr.Zero);
                // Filtered on raises A and C to 20, counting 2, and connected off drops A and B to
                // 16, also counting 2. A ends at 16, so the filtered pass runs before the
                // connected pass.
                Assert.Equal(new[] { new[] { 2, 2 } }, events);
                Assert.Equal(new[] { 16, 16, 20 }, TestRegistry.ConfigData("A", "B", "C"));
            }
        }

        [Fact]
        public void DeviceChangeRerunsTheAllPassAloneAndIsSilentWhenNothingChanged()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0600", 16);
            using (Form form = new Form())
            {
                form.Show();
                VCPEnableClass vcp = new VCPEnableClass(form, AllOn, ConnectedOff);
                List<int[]> events = new List<int[]>();
                vcp.ChangedVCPEvent = (enabled, disabled) => events.Add(new[] { enabled, disabled });

                // B is reset to 16 after construction switched it. The first node change switches
                // B back, giving 1 enabled and 0 disabled, and the second finds nothing to change
                // and raises no event.
                TestRegistry.Adapter("B", "0600", 16);
                TestRegistry.SendDeviceChange(form, TestRegistry.NodesChanged, IntPtr.Zero);
                TestRegistry.SendDeviceChange(form, TestRegistry.NodesChanged, IntPtr.Zero);
                Assert.Equal(new[] { new[] { 1, 0 } }, events);
                Assert.Equal(new[] { 20, 20 }, TestRegistry.ConfigData("A", "B"));
            }
        }
    }
}
