/*
 * Drives an FLI colour filter wheel as an ASCOM filter wheel, with every open, move and close of
 * the device running on a background worker thread. Connecting reads the device index from the
 * ASCOM profile and starts the worker. The worker opens the wheel, moves it to filter 0 and sets
 * taskinitialized, while the caller spins until that flag is set. Later commands pass through the
 * shared fields request and nextposition, and each one is woken by an AutoResetEvent. The worker
 * writes back rotating and err. Filter names and focus offsets are loaded from the profile only
 * after a successful open.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System.ComponentModel;
using FLI;


namespace ASCOM.FLICFW
{
    //
    // Your driver's DeviceID is ASCOM.FLICFW.FilterWheel
    //
    // The Guid attribute sets the CLSID for ASCOM.FLICFW.FilterWheel
    // The ClassInterface/None addribute prevents an empty interface called
    // _FLICFW from being created and used as the [default] interface
    //

    /// <summary>
    /// ASCOM FilterWheel Driver for FLICFW.
    /// </summary>
    [Guid("d15d63c4-2e46-4f22-9e06-0ae917fd6f59"), ClassInterface(ClassInterfaceType.None)]
    public class FilterWheel : IFilterWheelV2
    {
        /// <summary>
        /// ASCOM DeviceID (COM ProgID) for this driver.
        /// The DeviceID is used by ASCOM applications to load the driver at runtime.
        /// </summary>
        public static string driverID = "ASCOM.FLICFW.FilterWheel";

        /// <summary>
        /// Used as the profile description when the driver is registered.
        /// </summary>
        private static string driverDescription = "ASCOM FilterWheel Driver for FLICFW";

        /// <summary>
        /// Created, opened and closed by the worker thread, and null whenever the worker has not
        /// opened it or has shut down; IsConnected depends on it.
        /// </summary>
        public FLI.FLICFW device;
        /// <summary>
        /// Static, so it is shared by every instance; it is refilled from the profile on each
        /// connect, and int.TryParse leaves it at 0 if the value is missing or not a number.
        /// </summary>
        internal static int DeviceIndex = 0;

        /// <summary>
        /// Profile subkeys under driverID that hold per-filter values, keyed by the filter index as
        /// text ("0", "1", ...).
        /// </summary>
        public static string subkeyNames = "FilterNames";
        public static string subkeyOffsets = "FilterOffsets";
        public static string subkeyColours = "FilterColours";

        /// <summary>
        /// Written by the worker when a command fails; it is cleared before a connect or move and
        /// read back to build the exception message.
        /// </summary>
        string err;

        /// <summary>
        /// Wakes the worker once per Set and resets itself after WaitOne, so each command needs its
        /// own Set after request is written.
        /// </summary>
        AutoResetEvent MainECB;

        int[] offsets;
        string[] names;
        /// <summary>
        /// Target slot handed to the worker; it is validated against FilterCount before the worker
        /// sees it.
        /// </summary>
        short nextposition;

        private enum ProcessCommands
        {
            nop,
            disconnect,
            setposition,
            stopworker
        }
        /// <summary>
        /// Read by the worker only after each wake, so if it is written twice before the worker
        /// runs, only the latest value is acted on.
        /// </summary>
        private ProcessCommands request = ProcessCommands.nop;

        /// <summary>
        /// Set by the Position setter before signalling and cleared by the worker after the move,
        /// whether or not the move succeeded.
        /// </summary>
        bool rotating = false;

        /// <summary>
        /// Handshake flag: the worker sets it once after the open attempt and again when it exits,
        /// and the Connected setter polls it both times.
        /// </summary>
        bool taskinitialized = false;

        /// <summary>
        /// Background worker that processes the device commands
        /// </summary>
        private BackgroundWorker CFWProcess;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterWheel"/> class.
        /// Must be public for COM registration.
        /// </summary>
        public FilterWheel()
        {
        }

        /// <summary>
        /// Shows the setup dialog.
        /// </summary>
        public void SetupDialog()
        {
            // The setup dialog is refused while the wheel is open.
            if (IsConnected)
            {
                MessageBox.Show("Already connected, just press OK");
                return;
            }

            using (SetupDialogForm F = new SetupDialogForm())
            {
                F.ShowDialog();

            } // Make sure that the dialog is destroyed no matter what.
        }
        #region ASCOM Registration

        /// <summary>
        /// Adds or removes driverID under the FilterWheel device type in the ASCOM profile store.
        /// </summary>
        private static void RegUnregASCOM(bool bRegister)
        {
            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";
                if (bRegister)
                    P.Register(driverID, driverDescription);
                else
                    P.Unregister(driverID);
            }
        }

        /// <summary>
        /// Called by the COM registration machinery when the assembly is registered for COM, so the
        /// ASCOM profile entry is created along with the COM class.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        #region Process thread
        /// <summary>
        /// processing thread for device commands 
        /// </summary>
        private void CFWProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                device = new FLI.FLICFW();
                // If no wheel is found, only a message box is shown; the code still reaches the
                // taskinitialized line, so the waiting Connected setter is released.
                if (device.DeviceCount == 0)
                {
                    MessageBox.Show("No FLI filter wheel found", "Open failed", MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                }
                else
                {
                    device.Open(DeviceIndex);
                    if (device.IsOpen)
                    {
                        // Each successful open first moves the wheel to filter 0.
                        device.Position = 0;
                    }
                    else
                    {
                        MessageBox.Show("FLI filter wheel " + DeviceIndex.ToString() + " not found", "Open failed", MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                    }
                }
                // From here on, IsConnected tells the waiting setter whether the open worked.
                taskinitialized = true;

                //Main processing loop
                bool again = device.IsOpen;

                while (again)
                {
                    //Wait for a command
                    MainECB.WaitOne();
                    switch (request)
                    {
                        case FilterWheel.ProcessCommands.disconnect:
                            if (device.IsOpen)
                            {
                                device.Close();
                            }
                            device = null;
                            e.Result = null;
                            again = false;
                            break;

                        case FilterWheel.ProcessCommands.setposition:
                            try
                            {
                                // Blocks this thread until the move returns; a failure is kept in
                                // err instead of being thrown, so the loop keeps serving commands.
                                device.Position = nextposition;
                            }
                            catch (Exception ex)
                            {
                                err = "setposition failed: " + ex.Message;
                            }
                            rotating = false;
                            break;

                        // The device is nulled here only if it was open; any other non-null device
                        // is closed by the cleanup after the loop.
                        case FilterWheel.ProcessCommands.stopworker:
                            if (device.IsOpen)
                            {
                                device.Close();
                                device = null;
                            }
                            e.Result = null;
                            again = false;
                            break;

                        default:
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception ends the worker; its message is kept in err so the Connected
                // setter can report it.
                e.Result = ex.Message;
                err = ex.Message;
            }
            // Close errors during cleanup are swallowed so that the last flag is still set.
            try
            {
                if (device != null)
                {
                    device.Close();
                }
            }
            catch (Exception)
            {
            }
            device = null;
            // The second signal tells a disconnecting caller that the worker has ended; it also
            // releases a connect that failed before the first signal.
            taskinitialized = true;
        }
        #endregion

        #region Implementation of the IFilterWheelV2 interface

        /// <summary>
        /// Returns the list of custom action names supported by this driver.
        /// </summary>
        public ArrayList SupportedActions
        {
            get
            {
                // No custom actions are offered, so the list is always empty.
                return new ArrayList();
            }
        }
        public string Action(string actionName, string actionParameters)
        {
            throw new ASCOM.MethodNotImplementedException("Action");
        }
        public void CommandBlind(string command, bool raw)
        {
            throw new ASCOM.MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            throw new ASCOM.MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            throw new ASCOM.MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            // Disconnecting stops the worker and releases the device.
            if (IsConnected)
                Connected = false;
        }

        public bool Connected
        {
            get
            {
                return IsConnected;
            }
            set
            {
                // Setting the current state again does nothing.
                if (value == IsConnected)
                    return;
                if (value)
                {

                    Profile P = new Profile();
                    P.DeviceType = "FilterWheel";
                    string s = P.GetValue(driverID, "DeviceIndex");
                    int.TryParse(s, out DeviceIndex);
                    P.Dispose();

                    //Create the processing thread
                    MainECB = new AutoResetEvent(false);

                    // The flag is reset before the worker starts, so the spin loop below waits for
                    // this run's signal.
                    taskinitialized = false;
                    err = null;
                    CFWProcess = new BackgroundWorker();
                    CFWProcess.DoWork += CFWProcess_DoWork;
                    CFWProcess.RunWorkerAsync();
                    // Application.DoEvents keeps the caller's message pump running while it waits,
                    // so message boxes from the worker can be shown.
                    while (!taskinitialized)
                    {
                        Thread.Sleep(1);
                        Application.DoEvents();
                    }
                    // On a failed open, the worker is told to stop and torn down; an exception is
                    // raised only if err was set, so a plain "not found" returns with Connected
                    // still false.
                    if (!IsConnected)
                    {  //boxes are given in processing thread, an exception there is thrown below
                        request = ProcessCommands.stopworker;
                        MainECB.Set();
                        Thread.Sleep(100);   //allow thread to finish
                        CFWProcess.DoWork -= CFWProcess_DoWork;
                        CFWProcess.Dispose();
                        CFWProcess = null;
                        MainECB.Close();
                        if (!string.IsNullOrEmpty(err))
                        {
                            throw new NotConnectedException(driverID + " connect failed: " + err);
                        }
                    }
                    else
                    {
                        loadprofile();
                    }
                    return;
                }
                else
                {
                    //stop worker thread
                    if (CFWProcess != null)
                    {
                        // On disconnect the worker closes the device and sets it to null, which
                        // makes IsConnected false. The worker sets taskinitialized again as it ends.
                        taskinitialized = false;
                        // The worker closes the device, leaves its loop, and sets taskinitialized
                        // when it ends.
                        request = ProcessCommands.stopworker;
                        MainECB.Set();
                        while (!taskinitialized)   //allow thread to finish
                        {
                            Thread.Sleep(1);
                            Application.DoEvents();
                        }
                        // Unhooking, disposing and closing the event happen only after the worker
                        // is done with them.
                        CFWProcess.DoWork -= CFWProcess_DoWork;
                        CFWProcess.Dispose();
                        CFWProcess = null;
                        MainECB.Close();
                    }
                    return;
                }
            }
        }

        public string Description
        {
            get
            {
                // While disconnected device is null and the model is left out.
                return "FLI Color Filter Wheel " + device?.DeviceModel;
            }
        }

        public string DriverInfo
        {
            get
            {
                return "FLI CFW Driver by ixsalor\r\nSDK " + device?.SoftwareVersion;
            }
        }

        public string DriverVersion
        {
            get
            {
                // Get our own assembly and report its version number
                System.Version version;
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
            }
        }

        public int[] FocusOffsets
        {
            get
            {
                // Null until the first successful connect, since only loadprofile fills it.
                return offsets;
            }
        }

        public short InterfaceVersion
        {
            get
            {
                return 2;
            }
        }

        public string Name
        {
            get
            {
                return "FLI CFW";
            }
        }

        public string[] Names
        {
            get
            {
                return names;
            }
        }

        public short Position
        {
            get
            {
                CheckConnected("Get Position");
                if (rotating)
                    return -1;    //spec says must be -1 while rotating
                else
                    return ((short)device.Position);
            }
            set
            {
                CheckConnected("Set Position");
                // A new target is ignored without error while a move is still running.
                if (rotating)
                    return;  //don't try to move while busy with previous request
                if (value != device.Position)
                {
                    err = null;
                    nextposition = value;
                    // Valid slots are 0 to FilterCount-1; with 5 filters, 5 throws. The check runs
                    // before rotating is set, so a bad value leaves the state unchanged.
                    if ((nextposition < 0) || (nextposition >= device.FilterCount))
                    {
                        throw new InvalidValueException(driverID + " wrong filterposition: " + nextposition.ToString());
                    }
                    // rotating is set before the worker is woken, so a client that polls Position
                    // straight away already sees -1.
                    rotating = true;
                    request = ProcessCommands.setposition;
                    MainECB.Set();
                    // The setter returns without waiting for the move, and clients poll Position
                    // until it stops reading -1.
                    if (!string.IsNullOrEmpty(err))
                    {
                        throw new InvalidValueException(driverID + " new position " + nextposition.ToString() + " failed: " + err);
                    }
                }
            }
        }
        #endregion

        #region private properties and methods

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // A null device means the worker never opened it or has shut down.
                if (device == null) { return false; }
                return device.IsOpen;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            if (!IsConnected)
            {
                throw new NotConnectedException(message);
            }
        }

        /// <summary>
        /// load profile values, like filter names
        /// </summary>
        private void loadprofile()
        {
            // Both arrays are sized to the wheel's slot count, so they are rebuilt on each
            // connect.
            names = new string[device.FilterCount];
            offsets = new int[device.FilterCount];

            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";

                string s;
                // Each slot gets its profile name, or its index as text when none is stored;
                // offsets stay 0 when the value is missing or not a number.
                for (int i = 0; i < device.FilterCount; i++)
                {
                    //filter names
                    s = P.GetValue(driverID, i.ToString(), subkeyNames);
                    if (!string.IsNullOrEmpty(s))
                    { names[i] = s; }
                    else
                    { names[i] = i.ToString(); }
                    s = P.GetValue(driverID, i.ToString(), subkeyOffsets);
                    if (!string.IsNullOrEmpty(s))
                    { int.TryParse(s, out offsets[i]); }
                }

            }
        }
        #endregion
    }
}
