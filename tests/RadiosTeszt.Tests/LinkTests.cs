/*
 * Checks how RFDriver keeps its link with a Master over a Line. It covers device discovery and
 * sorting by address range, and dropping devices that go off line or a master that falls silent.
 * It also covers button events, and TestSend parsing and refusals, logged through TestEvent. The
 * last test calls the RFUtil address conversions directly, without a line.
 */
using System.Linq;
using System.Threading;
using PeTitan.Hardware.Drivers;
using Xunit;

namespace RadiosTeszt.Tests
{
    public class LinkTests
    {
        [Fact]
        public void ConnectsListsDevicesAndLosesThemWhenOffLine()
        {
            using (Line line = new Line(5, 70, 130, 200))
            {
                Assert.Equal(new byte[] { 5, 70, 130, 200 }, line.Driver.InstalledDevices);
                // Software versions arrive after the device list, so wait for them. The values
                // here are 100 plus the address: 200 gives 300, master address 0 gives 100, 5
                // gives 105.
                Assert.True(Line.Wait(() => line.Driver.GetSoftwareVersion(200) == 300 && line.Driver.GetSoftwareVersion(0) == 100));
                // 70 lies in the 64-127 range but is still listed among the remote controllers
                // together with 5.
                Assert.Equal(new byte[] { 5, 70 }, line.Driver.RemoteControllers);
                Assert.Equal(new byte[] { 130 }, line.Driver.AirPressureMeters);
                Assert.Equal(new byte[] { 200 }, line.Driver.UnknownDevices);
                Assert.Equal(105, line.Driver.GetSoftwareVersion(5));

                // An off-line device leaves RemoteControllers, yet InstalledDevices still holds
                // all four addresses.
                line.Master.Command("offline 5");
                Assert.True(Line.Wait(() => line.Driver.RemoteControllers.SequenceEqual(new byte[] { 70 })));
                Assert.Equal(4, line.Driver.InstalledDevices.Count);

                // Disable clears the master flag and the device list before it returns, since no
                // Wait is used here.
                line.Driver.Disable();
                Assert.False(line.Driver.MasterPresent);
                Assert.Empty(line.Driver.InstalledDevices);
            }
        }

        [Fact]
        public void SilentMasterIsLostAndFoundAgain()
        {
            using (Line line = new Line(5))
            {
                // A silent master makes the driver drop the pending packet as unanswered, log the
                // master as lost and empty its lists. Restarting the Master lets the driver find
                // it again without a new Enable.
                line.Master.Stop();
                Assert.True(Line.Wait(() => !line.Driver.MasterPresent));
                Assert.True(line.Logs("dropped: no answer"));
                Assert.True(line.Logs("Master lost"));
                Assert.Empty(line.Driver.RemoteControllers);

                line.Master.Start();
                Assert.True(Line.Wait(() => line.Driver.RemoteControllers.Count == 1));
            }
        }

        [Fact]
        public void ButtonPressRaisesButtonPressed()
        {
            using (Line line = new Line(5))
            {
                RFButton pressed = RFButton.NotPressed;
                // The handler runs off the test thread, so the captured value is polled with Wait.
                line.Driver.ButtonPressed += (s, e) => pressed = e.ButtonPressed;
                line.Master.Command("button 5 Enter");
                Assert.True(Line.Wait(() => pressed == RFButton.Enter));
            }
        }

        [Fact]
        public void TestSendQueuesGoodPacketsAndRejectsMistypedFields()
        {
            using (Line line = new Line(5))
            {
                // TestSend takes receiver, command and params as text and returns "PacketID: "
                // plus the id. Substring(10) cuts that 10-character prefix, e.g. "PacketID: 17"
                // gives "17".
                string result = line.Driver.TestSend("5", "2", "");
                Assert.StartsWith("PacketID: ", result);
                Assert.True(line.Logs("Answer from 5 to PacketID " + result.Substring(10) + ": command 2, params: 105 0"));

                // Only lines printed after this count are checked below.
                int printed = line.Printed.Length;
                // "x5" is not a byte, and 300 exceeds a byte. Each error text names the bad field,
                // and neither packet may reach device 5.
                Assert.Contains("Receiver", line.Driver.TestSend("x5", "2", "1 2"));
                Assert.Contains("Params: 300", line.Driver.TestSend("5", "2", "1 300"));
                // Leaves time for a wrongly queued packet to be printed before checking that none
                // was.
                Thread.Sleep(300);
                Assert.DoesNotContain(line.Printed.Skip(printed), l => l.StartsWith("5 "));
            }
        }

        [Fact]
        public void RefusedPacketIsLogged()
        {
            using (Line line = new Line(5))
            {
                // 9 is not installed, so the packet is refused as off line; 99 is refused as an
                // unknown command.
                line.Driver.TestSend("9", "2", "");
                Assert.True(line.Logs("to 9 refused: device off line"));
                line.Driver.TestSend("5", "99", "");
                Assert.True(line.Logs("to 5 refused: unknown command"));
            }
        }

        [Fact]
        public void AddressRangesTellTheDeviceType()
        {
            // Boundary addresses: 0 is the master, 63 a remote controller, 64 to 127 one with
            // display, 128 an air pressure meter, 192 unknown.
            Assert.Equal(RFDeviceType.Master, RFUtil.ByteToDeviceType(0));
            Assert.Equal(RFDeviceType.RemoteController, RFUtil.ByteToDeviceType(63));
            Assert.Equal(RFDeviceType.RemoteControllerComplete, RFUtil.ByteToDeviceType(64));
            Assert.Equal(RFDeviceType.RemoteControllerComplete, RFUtil.ByteToDeviceType(127));
            Assert.Equal(RFDeviceType.AirPressureMeter, RFUtil.ByteToDeviceType(128));
            Assert.Equal(RFDeviceType.Unknown, RFUtil.ByteToDeviceType(192));
            // Splitting one address from each range into type and ID and joining them again must
            // give the same address back.
            foreach (byte address in new byte[] { 0, 5, 70, 130, 200 })
                Assert.Equal(address, RFUtil.DeviceTypeAndIDtoByte(RFUtil.ByteToDeviceType(address), RFUtil.ByteToID(address)));
        }
    }
}
