// An ASCOM client, as a host program sees the driver: register, unregister, setup, or connect and
// move to each slot given on the command line.
using System;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.FLICFW;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The first argument doubles as a command: anything other than register, unregister or
        // setup falls through, and the loop at the end then parses it as a slot number too.
        string command = args.Length > 0 ? args[0] : "";
        if (command == "register" || command == "unregister")
        {
            // what regasm calls
            if (command == "register")
                FilterWheel.RegisterASCOM(typeof(FilterWheel));
            else
                FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            Console.WriteLine(command + "ed " + FilterWheel.driverID);
            return 0;
        }

        // Calls go through IFilterWheelV2 only, the way a host program sees the driver.
        IFilterWheelV2 wheel = new FilterWheel();
        if (command == "setup")
        {
            wheel.SetupDialog();
            return 0;
        }

        // A failed connect is printed rather than fatal; the Connected check below then returns 1
        // whether the setter threw or just left the wheel disconnected.
        try
        {
            wheel.Connected = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
        }
        if (!wheel.Connected)
        {
            Console.WriteLine("Not connected");
            return 1;
        }
        Console.WriteLine("Name: " + wheel.Name);
        Console.WriteLine("Description: " + wheel.Description);
        // CRLF breaks in DriverInfo become " / " so the value prints on one line.
        Console.WriteLine("DriverInfo: " + wheel.DriverInfo.Replace("\r\n", " / "));
        Console.WriteLine("DriverVersion: " + wheel.DriverVersion);
        Console.WriteLine("InterfaceVersion: " + wheel.InterfaceVersion);
        for (int i = 0; i < wheel.Names.Length; i++)
            Console.WriteLine("Slot " + i + ": " + wheel.Names[i] + ", offset " + wheel.FocusOffsets[i]);

        foreach (string arg in args)
        {
            try
            {
                // short.Parse throws on text that is not a number or does not fit a short; the
                // catch prints it and the loop goes on to the next argument.
                wheel.Position = short.Parse(arg);
                Console.WriteLine("Position " + wheel.Position);
                // A reading of -1 means the wheel is still moving, so the first print may show -1;
                // this polls every 10 ms until a slot is reported.
                while (wheel.Position == -1)
                    Thread.Sleep(10);
                Console.WriteLine("Position " + wheel.Position);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
            }
        }
        wheel.Dispose();
        return 0;
    }
}
