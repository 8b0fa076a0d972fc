// Stand-in for the ASCOM Platform: the device interface, exceptions, attribute and settings provider
// that the driver uses. No registry serves the platform; these hold only the members the driver calls.
using System;
using System.Collections;

namespace ASCOM
{
    public class InvalidValueException : Exception
    {
        public InvalidValueException(string message) : base(message) { }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message) { }
    }

    public class MethodNotImplementedException : Exception
    {
        public MethodNotImplementedException(string method) : base(method + " is not implemented") { }
    }

    /// <summary>
    /// Names the device whose settings a settings class holds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceIdAttribute : Attribute
    {
        public DeviceIdAttribute(string deviceId)
        {
        }

        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Keeps a driver's settings; the framework's local file provider does the work.
    /// </summary>
    public class SettingsProvider : System.Configuration.LocalFileSettingsProvider
    {
    }
}

namespace ASCOM.DeviceInterface
{
    public interface IFilterWheelV2
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        int[] FocusOffsets { get; }
        string[] Names { get; }
        short Position { get; set; }
        void SetupDialog();
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        void Dispose();
    }
}
