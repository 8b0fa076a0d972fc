// The driver's jobs, run as an ASCOM client runs them. build.sh starts these with two simulated
// wheels (FLI_STUB_WHEELS=5,7) and a profile of their own.
using System;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.FLICFW;
using ASCOM.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASCOM.FLICFW.Tests
{
    /// <summary>
    /// xunit builds a new instance, and so a new driver, for each test, but the profile file is
    /// shared, which is why tests run one at a time.
    /// </summary>
    public class FilterWheelTests
    {
        private readonly FilterWheel wheel = new FilterWheel();

        public FilterWheelTests()
        {
            // Tests that pick wheel 1 would otherwise leave it selected for the next test.
            WriteProfile("DeviceIndex", "0", "");
        }

        private static void WriteProfile(string name, string value, string subKey)
        {
            // A new Profile is opened on each call because Profile loads the file only in its
            // constructor, so this sees what the driver has written since.
            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";
                P.WriteValue(FilterWheel.driverID, name, value, subKey);
            }
        }

        private static string ReadProfile(string name)
        {
            using (Profile P = new Profile())
            {
                P.DeviceType = "FilterWheel";
                return P.GetValue(FilterWheel.driverID, name);
            }
        }

        /// <summary>
        /// Connects, runs the body and disconnects within the test: xunit waits for the driver's
        /// BackgroundWorker to end before the test ends.
        /// </summary>
        private void WhileConnected(Action body)
        {
            wheel.Connected = true;
            try
            {
                body();
            }
            finally
            {
                // Dispose ends the connection; in the finally block it runs even when an assertion
                // in the body fails.
                wheel.Dispose();
            }
        }

        private void WaitForMove()
        {
            // Waits at most 500 × 10 ms, about five seconds, while Position reads -1, then returns
            // either way and leaves the caller's assertion to catch a stuck move.
            for (int i = 0; i < 500 && wheel.Position == -1; i++)
                Thread.Sleep(10);
        }

        [Fact]
        public void RegisterCreatesAndUnregisterRemovesTheProfileEntry()
        {
            FilterWheel.RegisterASCOM(typeof(FilterWheel));
            // Registering stores the description as the entry's unnamed value, read here with the
            // empty name.
            Assert.Equal("ASCOM FilterWheel Driver for FLICFW", ReadProfile(""));

            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            // Unregister removes every value under the driver id, so the DeviceIndex written by
            // the constructor is gone too.
            Assert.Equal("", ReadProfile(""));
            Assert.Equal("", ReadProfile("DeviceIndex"));
        }

        [Fact]
        public void ActionAndCommandsAreNotImplemented()
        {
            Assert.Throws<MethodNotImplementedException>(() => wheel.Action("a", ""));
            Assert.Throws<MethodNotImplementedException>(() => wheel.CommandBlind("c", false));
            Assert.Throws<MethodNotImplementedException>(() => wheel.CommandBool("c", false));
            Assert.Throws<MethodNotImplementedException>(() => wheel.CommandString("c", false));
        }

        [Fact]
        public void PositionNeedsAConnection()
        {
            // Without a connection, both reading and setting Position throw.
            Assert.Throws<NotConnectedException>(() => wheel.Position);
            Assert.Throws<NotConnectedException>(() => wheel.Position = 1);
        }

        [Fact]
        public void ConnectSendsTheWheelToSlotZeroAndDisconnectCloses()
        {
            WhileConnected(() =>
            {
                Assert.True(wheel.Connected);
                wheel.Position = 2;
                WaitForMove();
            });
            Assert.False(wheel.Connected);

            // After the earlier move to slot 2, reconnecting reads 0 at once, without waiting for
            // a move.
            WhileConnected(() => Assert.Equal(0, wheel.Position));
        }

        [Fact]
        public void MoveReadsMinusOneUntilTheSlotIsReached()
        {
            WhileConnected(() =>
            {
                wheel.Position = 3;
                // The setter returns while the wheel is still moving, so an immediate read gives
                // -1.
                Assert.Equal(-1, wheel.Position);
                WaitForMove();
                Assert.Equal(3, wheel.Position);

                // the current slot starts no move
                wheel.Position = 3;
                Assert.Equal(3, wheel.Position);

                // Wheel 0 has five slots, 0 to 4, so 5 and -1 are both refused.
                Assert.Throws<InvalidValueException>(() => wheel.Position = 5);
                Assert.Throws<InvalidValueException>(() => wheel.Position = -1);
            });
        }

        [Fact]
        public void NamesAndOffsetsComeFromTheProfile()
        {
            WriteProfile("0", "Red", FilterWheel.subkeyNames);
            WriteProfile("0", "12", FilterWheel.subkeyOffsets);
            // An empty name and an offset that is not a number lead to the fallbacks checked
            // below: the slot number as the name and 0 as the offset.
            WriteProfile("1", "", FilterWheel.subkeyNames);
            WriteProfile("1", "far", FilterWheel.subkeyOffsets);
            WhileConnected(() =>
            {
                Assert.Equal(5, wheel.Names.Length);
                Assert.Equal(new[] { "Red", "1" }, new[] { wheel.Names[0], wheel.Names[1] });
                Assert.Equal(new[] { 12, 0 }, new[] { wheel.FocusOffsets[0], wheel.FocusOffsets[1] });
            });
        }

        [Fact]
        public void DeviceIndexPicksTheWheel()
        {
            // DeviceIndex 1 selects the second wheel, the seven-slot one.
            WriteProfile("DeviceIndex", "1", "");
            WhileConnected(() =>
            {
                Assert.Equal(7, wheel.Names.Length);
                Assert.Equal(7, wheel.FocusOffsets.Length);
            });
        }

        [Fact]
        public void IdentityComesFromTheWheelAndTheSDK()
        {
            // the wheel's parts are left out while disconnected
            Assert.Equal("FLI Color Filter Wheel ", wheel.Description);
            Assert.StartsWith("FLI CFW Driver", wheel.DriverInfo);
            WhileConnected(() =>
            {
                // Once connected, the wheel's model follows the fixed prefix, and DriverInfo ends
                // with the SDK's version text.
                Assert.Equal("FLI Color Filter Wheel Stand-in CFW 5-slot", wheel.Description);
                Assert.EndsWith("SDK libfli stand-in 1.0", wheel.DriverInfo);
            });
        }

        /// <summary>
        /// Shows the setup dialog, picks the second wheel, names slot 2 and closes it with the
        /// named button.
        /// </summary>
        private void RunSetupDialog(string button)
        {
            // A Forms timer ticks through this thread's message loop, so it drives the dialog from
            // inside the SetupDialog call below.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is SetupDialogForm)
                    {
                        // Stopped first so that a later tick cannot act on the same dialog again.
                        timer.Stop();
                        ((ComboBox)form.Controls.Find("wheelComboBox", true)[0]).SelectedIndex = 1;
                        // Setting the combo box index runs its handler, which rebuilds the grid
                        // with seven rows, so row 2 exists here.
                        DataGridView grid = (DataGridView)form.Controls.Find("filterGrid", true)[0];
                        grid.Rows[2].Cells[1].Value = "Blue";
                        grid.Rows[2].Cells[2].Value = "-30";
                        ((Button)form.Controls.Find(button, true)[0]).PerformClick();
                        return;
                    }
                }
            };
            timer.Start();
            wheel.SetupDialog();
            timer.Dispose();
        }

        [Fact]
        public void SetupDialogSavesOnOkOnly()
        {
            // Names are stored per slot, not per wheel, so clearing slot 2 first means "Blue" can
            // only come from the OK path.
            WriteProfile("2", "", FilterWheel.subkeyNames);
            RunSetupDialog("cancelButton");
            // Cancel saves nothing, so DeviceIndex stays 0 even though the dialog had picked wheel
            // 1.
            Assert.Equal("0", ReadProfile("DeviceIndex"));

            RunSetupDialog("okButton");
            WhileConnected(() =>
            {
                // OK saved wheel 1 and slot 2's name and offset; the text "-30" comes back as the
                // integer -30.
                Assert.Equal(7, wheel.Names.Length);
                Assert.Equal("Blue", wheel.Names[2]);
                Assert.Equal(-30, wheel.FocusOffsets[2]);
            });
        }
    }
}
