/*
 * Base for devices that raise a DeviceAlert event; its args carry an alert and a detail string
 * that can be set only when built.
 */
using System;

namespace Service.Device
{
    public abstract class DeviceAbstract
    {
        public abstract event EventHandler<DeviceAlertArgs> DeviceAlert;
    }

    public class DeviceAlertArgs : EventArgs
    {
        public DeviceAlertArgs(string alert, string detail)
        {
            Alert = alert;
            Detail = detail;
        }

        public string Alert { get; private set; }
        public string Detail { get; private set; }
    }
}
