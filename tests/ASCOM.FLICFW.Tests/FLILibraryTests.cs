// The managed FLI library over the SDK stand-in, as any caller uses it.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using FLI;
using Xunit;

namespace ASCOM.FLICFW.Tests
{
    public class FLILibraryTests
    {
        [Fact]
        public void ListsTheUsbFilterWheels()
        {
            FLI.FLICFW cfw = new FLI.FLICFW();

            // Both counts follow from the simulated wheels the test run is started with; index 1
            // is the second wheel.
            Assert.True(cfw.DLL_loaded);
            Assert.Equal(2, cfw.DeviceCount);
            Assert.Equal("FLI stand-in wheel 1", cfw.Devices[1].Name);
            Assert.Equal("fliusb1", FLIDevice.GetDeviceNames(FLILibary.FLIDeviceDomain.USB, FLILibary.FLIDeviceTypes.FILTERWHEEL)[1].Filename);
        }

        [Fact]
        public void OpenMoveAndClose()
        {
            FLI.FLICFW cfw = new FLI.FLICFW();
            // Index 2 is past the last of the two wheels, and Open leaves the object closed
            // instead of throwing.
            cfw.Open(2);
            Assert.False(cfw.IsOpen);

            cfw.Open(1);
            Assert.True(cfw.IsOpen);
            Assert.Equal("Stand-in CFW 7-slot", cfw.DeviceModel);
            Assert.Equal("SIM0001", cfw.SerialNumber);
            Assert.Equal(7, cfw.FilterCount);
            // Slots run from 0 to FilterCount - 1, so 7 is refused on this seven-slot wheel.
            Assert.Throws<Exception>(() => cfw.Position = 7);

            // Picks a slot other than the current one so that a real move happens: 6, or 0 if the
            // wheel is already at 6.
            int target = cfw.Position == 6 ? 0 : 6;
            // The setter blocks until the move ends, so it runs on its own thread while this one
            // checks, after 50 ms, that steps are still remaining.
            Thread move = new Thread(() => cfw.Position = target);
            move.Start();
            Thread.Sleep(50);
            Assert.True(cfw.GetStepsRemaining() > 0);
            move.Join();
            Assert.Equal(0, cfw.GetStepsRemaining());
            Assert.Equal(target, cfw.Position);

            cfw.Close();
            Assert.False(cfw.IsOpen);
            Assert.Throws<Exception>(() => cfw.Position);
        }

        [Fact]
        public void ConvertStringStopsAtTheZeroByte()
        {
            // Decoding stops at the first zero byte, and an array with no zero byte is read to its
            // end.
            Assert.Equal("ab", FLILibary.ConvertString(new byte[] { 97, 98, 0, 99 }));
            Assert.Equal("ab", FLILibary.ConvertString(new byte[] { 97, 98 }));

            byte[] strz = FLILibary.Strz("xyz");
            IntPtr ptr = Marshal.AllocHGlobal(strz.Length);
            Marshal.Copy(strz, 0, ptr, strz.Length);
            Assert.Equal("xyz", FLILibary.ConvertString(ptr));
            Marshal.FreeHGlobal(ptr);
        }
    }
}
