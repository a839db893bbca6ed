/*
 * Declares an ApplicationException subclass in the VCPEnable namespace that carries only a
 * message.
 */
using System;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Timers;
using System.Windows.Forms;
using Comports;

namespace VCPEnable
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
}
