/*
 * Drives Form1 against seeded FTDI instances by clicking button3 and sending simulated
 * device-change messages. Each test then reads the instances' ConfigData values and the first
 * status strip item. Only rev 0500 instances change from 16 to 20.
 */
using System;
using System.Windows.Forms;
using EnableVCPTortatia;
using Xunit;

namespace EnableTortatiaVCP.Tests
{
    public class Form1Tests
    {
        static Form1 ShowForm()
        {
            Form1 form = new Form1();
            form.Show();
            // Lets the messages queued by Show run before the test inspects the form.
            Application.DoEvents();
            return form;
        }

        static string Status(Form form)
        {
            return ((StatusStrip)form.Controls["statusStrip1"]).Items[0].Text;
        }

        [Fact]
        public void WindowOpensWithItsButtonAndStatusStrip()
        {
            TestRegistry.Reset();
            using (Form1 form = ShowForm())
            {
                Assert.True(form.Visible);
                Assert.Equal("Enable all VCP ports", form.Controls["button3"].Text);
                Assert.True(form.Controls["statusStrip1"].Visible);
            }
        }

        [Fact]
        public void ButtonSwitchesTheRev0500InstancesOnce()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0500", 16);
            TestRegistry.Adapter("C", "0600", 16);
            using (Form1 form = ShowForm())
            {
                Button button = (Button)form.Controls["button3"];
                button.PerformClick();
                // A and B, rev 0500, go from 16 to 20, C, rev 0600, stays at 16, and the status
                // counts the two switched instances.
                Assert.Equal(new[] { 20, 20, 16 }, TestRegistry.ConfigData("A", "B", "C"));
                Assert.Equal("Added 2 ports", Status(form));

                // C is set to 20 by hand. After the second click the status is unchanged, and C
                // keeps 20 and is not reset.
                TestRegistry.Adapter("C", "0600", 20);
                button.PerformClick();
                Assert.Equal("Added 2 ports", Status(form));
                Assert.Equal(new[] { 20 }, TestRegistry.ConfigData("C"));
            }
        }

        [Fact]
        public void DeviceChangeSwitchesTheListedRev0500Instance()
        {
            TestRegistry.Reset();
            TestRegistry.Adapter("A", "0500", 16);
            TestRegistry.Adapter("B", "0500", 16);
            TestRegistry.Adapter("C", "0600", 16);
            // Only A and C are in the driver's connected list, and B is absent from it.
            TestRegistry.Listed("A", "C");
            using (Form1 form = ShowForm())
            {
                // An arrival leaves A at 16, so only the node-change message triggers the switch.
                TestRegistry.SendDeviceChange(form, TestRegistry.Arrival, IntPtr.Zero);
                Assert.Equal(new[] { 16 }, TestRegistry.ConfigData("A"));

                TestRegistry.SendDeviceChange(form, TestRegistry.NodesChanged, IntPtr.Zero);
                // Only A is both listed and rev 0500: C is listed but rev 0600, and B is rev 0500
                // but not listed.
                Assert.Equal(new[] { 20, 16, 16 }, TestRegistry.ConfigData("A", "B", "C"));
                Assert.Equal("Added 1 port", Status(form));
            }
        }
    }
}
