/*
 * Small window that drives VCPEnableClass. The constructor fills three status structs and
 * registers VCPAddedPorts as the change callback, and Form1_Load exits unless the user is an
 * administrator. The button and the callback both write how many ports were added to the status
 * bar, and timer1 clears that message.
 */
using System;
using System.Windows.Forms;
using Comports;
using VCPEnable;


namespace EnableVCPTortatia {
    public partial class Form1 : Form
    {
        #region Variables
        VCPEnableClass VCP;
        #endregion Variables

        #region Winforms
        #region Event handlers
        public Form1()
        {

            EnableVCPStatus TmpEnable;

            TmpEnable.Enable = false;
            TmpEnable.OnOff = false;
            EnableConnectVCPStatus TmpConnect;

            TmpConnect.Enable = true;
            TmpConnect.OnOff = true;
            TmpConnect.UseFilter = true;
            // Same 0x500 value that button3_Click passes to SetFilteredVCPPorts.
            TmpConnect.REV = 0x500;
            EnableVCPFilterStatus TmpVCPFilter;

            TmpVCPFilter.Enable = false;
            TmpVCPFilter.OnOff = false;
            TmpVCPFilter.REV = 0x500;

            InitializeComponent();

            VCP = new VCPEnableClass(this, TmpEnable, TmpVCPFilter, TmpConnect);

            // VCPAddedPorts will run whenever VCPEnableClass reports changed ports.
            VCP.ChangedVCPEvent = new VCPEnableClass.VCPChangeEvent(VCPAddedPorts);

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // is the user an administrator
            bool isElevated;
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
            isElevated = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

            // Without the Administrator role a message is shown and the application is asked to
            // exit.
            if (isElevated == false)
            {
                MessageBox.Show("Please run this program with administrator rights!");
                Application.Exit();
            }



        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        #endregion Event handlers

        #region Functions
        private void button3_Click(object sender, EventArgs e)
        {

            // A count of zero leaves the status text and timer untouched.
            int Ports = VCP.SetFilteredVCPPorts(true, 0x500);
            if (Ports == 0)
                return;
            // Singular wording for exactly one port, plural otherwise.
            if (Ports == 1)
            {
                toolStripStatusLabel1.Text = "Added " + Ports.ToString() + " port";
            }
            else
            {
                toolStripStatusLabel1.Text = "Added " + Ports.ToString() + " ports";
            }

            // Toggling Enabled restarts the countdown, so the message stays the full 1500 ms after
            // the latest update.
            timer1.Enabled = false;
            timer1.Enabled = true;
        }
        #endregion Functions

        #region Callback functions

        /// <summary>
        /// Only the enabled count is shown; DisabledPorts is not used.
        /// </summary>
        private void VCPAddedPorts(int EnabledPorts, int DisabledPorts)
        {

            if (EnabledPorts == 0)
                return;
            if (EnabledPorts == 1)
            {
                toolStripStatusLabel1.Text = "Added " + EnabledPorts.ToString() + " port";
            }
            else
            {
                toolStripStatusLabel1.Text = "Added " + EnabledPorts.ToString() + " ports";
            }

            timer1.Enabled = false;
            timer1.Enabled = true;
        }

        /// <summary>
        /// One-shot: clears the status text and stops until the next message restarts it.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            toolStripStatusLabel1.Text = "";
            timer1.Enabled = false;
        }
        #endregion Callback functions
        #endregion Winforms
    }
}
