/*
 * Checks three links besides the plain USB axis path: a TECAN syringe pump at node 2, an axis over
 * an RS485 line, and the CAN_Bootloader calls that carry a firmware update. Each test opens its
 * own instrument on a fresh port from Rig, with the TCP side at 20000 plus that port. The pump
 * test also shows that pump error codes are named only after the pump has sent a frame announcing
 * itself.
 */
using System.Linq;
using System.Text;
using Xunit;
using static JALNELIO.API.Utility;

namespace JALNELIO.API.Tests
{
    /// <summary>
    /// The syringe pump (TECAN), the RS485 link and the firmware update through the adapter.
    /// </summary>
    [Collection("USB")]
    public class PumpRs485FirmwareTests
    {
        [Fact]
        public void SyringePumpGetsWholeCommandsAndNamesItsErrorsOnceAnnounced()
        {
            var (instrument, device) = Rig.Usb(tecan: new[] { 2 });
            using (instrument)
            using (device)
            {
                const int pump = 2;
                // The pump must be registered under the TECAN protocol before the pump calls
                // address it.
                device.RegisteNewNodeID(ProtocolTypeEnum.TECAN, pump);
                Assert.Equal("", device.InitSyringePump(pump) + device.WaitActionDone(pump));
                Assert.Equal("", device.AspirateBySyringePump(pump, 100f) + device.WaitActionDone(pump));
                Assert.Equal("", device.AspirateBySyringePumpIn(pump, 50f, SCDevice.e_PUMPSpeedCode.PPSC_1000HZ, 1000) + device.WaitActionDone(pump));
                Assert.Equal("", device.DispenseBySyringePump(pump, 100f) + device.WaitActionDone(pump) + device.DispenseBySyringePumpSuck(pump, 100f, 10f) + device.WaitActionDone(pump));
                Assert.Equal("", device.OpenValveBySyringePump(pump) + device.WaitActionDone(pump) + device.CloseValveBySyringePump(pump) + device.WaitActionDone(pump));
                instrument.FailNext(pump, (int)e_SyringePumpErrorCode.ERRCODE_NOTINIT);
                // Before the announcement frame the pump's NOTINIT is not named. The reset and
                // wait end in the motor TIMEOUT code instead.
                Assert.Equal(e_MotorErrorCode.ERRCODE_TIMEOUT.ToString(), device.ResetBySyringePump(pump) + device.WaitActionDone(pump));
                // One whole command string per call, in call order, eight in all including the
                // failed reset.
                Assert.Equal(new[] { "Y002N1R", "S11OP4800R", "S13IP1200R", "S1OD4800R", "S1OD5280P480R", "BR", "OR", "A0R" }, instrument.Sent(pump));

                // The frame ID puts the node in bits 3 and up over 0x500, with the frame type in
                // the low bits. For pump 2 that is 0x500 | 0x10 | type.
                instrument.SendFrame(0x500 | pump << 3 | (int)e_TECANFrameType.TECANFT_Common);
                instrument.FailNext(pump, (int)e_SyringePumpErrorCode.ERRCODE_NOTINIT);
                // Once announced, the same injected failure comes back named by the syringe-pump
                // code.
                Assert.Equal(e_SyringePumpErrorCode.ERRCODE_NOTINIT.ToString(), device.ResetBySyringePump(pump) + device.WaitActionDone(pump));
            }
        }

        [Fact]
        public void Rs485LineMovesAnAxisAndReportsItsErrors()
        {
            int port = Rig.NextPort();
            // The instrument also serves the RS485 port, and the device opens that port directly
            // instead of going through the USB adapter.
            using var instrument = new Instrument.Instrument(20000 + port, rs485: port);
            using var device = new SCDevice(e_ConnectType.CONN_RS485);
            Assert.True(device.OpenPort(port));
            Assert.Equal("", device.InitX(5) + device.WaitActionDone(5));
            Assert.Equal("", device.MoveX(5, 45f) + device.WaitActionDone(5));
            Assert.Equal(45f, device.GetXPos(5), 2);
            Assert.Equal(Instrument.Instrument.Version, device.GetVersion(5));
            instrument.FailNext(5, (int)e_MotorErrorCode.ERRCODE_NOTINIT);
            // An injected failure on the RS485 axis is reported by its motor code through the
            // wait.
            Assert.Equal(e_MotorErrorCode.ERRCODE_NOTINIT.ToString(), device.MoveX(5, 90f) + device.WaitActionDone(5));
        }

        [Fact]
        public void FirmwareUpdateRunsThroughTheAdapter()
        {
            int port = Rig.NextPort();
            using var instrument = new Instrument.Instrument(20000 + port);
            var devices = new CAN_Bootloader.DEV_LIST[4];
            // Exactly one adapter is found, and its name is checked by prefix.
            Assert.Equal(1, CAN_Bootloader.CAN_BL_ScanDevice(devices));
            Assert.StartsWith("USB-CAN", Encoding.ASCII.GetString(devices[0].DevName));
            Assert.True(CAN_Bootloader.CAN_BL_OpenDevice(port, 500000));
            var commands = new CAN_Bootloader.CBL_CMD_LIST { Erase = 0, WriteInfo = 1, Write = 2, Check = 3, SetBaudRate = 4, Excute = 5, CmdSuccess = 8, CmdFaild = 9 };
            // The command numbers given here must match those the instrument answers to, or later
            // bootloader calls go unrecognised.
            Assert.Equal(CAN_Bootloader.CAN_SUCCESS, CAN_Bootloader.CAN_BL_Init(500000, ref commands));
            uint[] version = new uint[1], type = new uint[1];
            Assert.Equal(CAN_Bootloader.CAN_SUCCESS, CAN_Bootloader.CAN_BL_NodeCheck(1, version, type, 100));
            Assert.Equal(CAN_Bootloader.CAN_BL_APP, type[0]);
            // Node 2 does not answer, so the check ends with the timeout code.
            Assert.Equal(CAN_Bootloader.CAN_BL_ERR_TIME_OUT, CAN_Bootloader.CAN_BL_NodeCheck(2, version, type, 100));
            Assert.Equal(CAN_Bootloader.CAN_SUCCESS, CAN_Bootloader.CAN_BL_Erase(1, 1024, 100));
            byte[] block = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            // The 256-byte block at 768 ends at 1024, the size erased. The same block at 1024
            // starts past that, and the send is expected to fail.
            Assert.Equal(CAN_Bootloader.CAN_SUCCESS, CAN_Bootloader.CAN_BL_Write(1, 768, block, (uint)block.Length, 100));
            Assert.Equal(CAN_Bootloader.CAN_BL_ERR_SEND, CAN_Bootloader.CAN_BL_Write(1, 1024, block, (uint)block.Length, 100));
            // Starts node 1's application, then releases the adapter.
            Assert.Equal(CAN_Bootloader.CAN_SUCCESS, CAN_Bootloader.CAN_BL_Excute(1, CAN_Bootloader.CAN_BL_APP));
            Assert.True(CAN_Bootloader.CAN_BL_CloseDevice());
        }
    }
}
