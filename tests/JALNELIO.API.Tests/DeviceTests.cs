using System.Collections.Generic;
using System.Linq;
using Xunit;
using static JALNELIO.API.Utility;

namespace JALNELIO.API.Tests
{
    /// <summary>
    /// Device-protocol calls through SCDevice as a caller uses it.
    /// </summary>
    [Collection("USB")]
    public class DeviceTests
    {
        [Fact]
        public void UsbLinkMovesAnAxisAndRaisesRecvPackage()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                var frames = new List<CAN_Bootloader.CAN_msg>();
                // Handlers can run while the test thread reads the list, so both sides lock it.
                device.RecvPackage += (sender, msg) => { lock (frames) frames.Add(msg); };
                Assert.Equal("", device.InitX(7) + device.WaitActionDone(7));
                Assert.Equal("", device.MoveX(7, 45f) + device.WaitActionDone(7));
                // Position is compared to two decimal places, because the millimetre target goes
                // out as whole steps and is read back as a float.
                Assert.Equal(45f, device.GetXPos(7), 2);
                // The received-frame count is polled through Rig.Within rather than checked once,
                // since the event is raised concurrently with the test.
                Assert.True(Rig.Within(() => { lock (frames) return frames.Count >= 6; }));
                Assert.Equal(0, device.SetCANBaudrate(500000));
                Assert.Equal(500000u, device.GetCANBaudrate());
                // Restarting the Ethernet adapter reports false over this USB link but true over
                // TCP in the gateway test.
                Assert.False(device.RestartEthernetAdapter());
                Assert.True(device.ClosePort());
            }
        }

        [Fact]
        public void GatewayLinkMovesAnAxisAndRestartsTheAdapter()
        {
            int port = 20000 + Rig.NextPort();
            using var instrument = new Instrument.Instrument(port);
            using var device = new SCDevice { ConnectType = e_ConnectType.CONN_TCP };
            Assert.True(device.Connect("127.0.0.1", port));
            Assert.Equal("", device.InitY(8));
            Assert.Equal("", device.WaitActionDone(8));
            Assert.Equal("", device.MoveY(8, 127f));
            Assert.Equal("", device.WaitActionDone(8));
            Assert.Equal(127f, device.GetYPos(8), 2);
            // After the restart the link is dropped and opened again, and the next move runs
            // without a new InitY, so the node is expected to keep its initialised state across
            // the reconnect.
            Assert.True(device.RestartEthernetAdapter());
            device.Disconnect();
            Assert.True(device.Connect("127.0.0.1", port));
            Assert.Equal("", device.MoveY(8, 63.5f) + device.WaitActionDone(8));
            Assert.Equal(63.5f, device.GetYPos(8), 2);
            device.Disconnect();
        }

        [Fact]
        public void AxesMoveReadBackStopAndKeepTheirLimits()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                Assert.Equal("", device.InitZ(9) + device.WaitActionDone(9));
                Assert.Equal("", device.MoveZ(9, 95.25f) + device.WaitActionDone(9));
                Assert.Equal(95.25f, device.GetZ(9), 2);
                Assert.Equal("", device.MoveStep(9, 300, 1000, true) + device.WaitActionDone(9));
                Assert.Equal(1300, device.GetPosValue(9));
                Assert.Equal("", device.MoveZWithMoment(9, 19.05f) + device.WaitActionDone(9) + device.MoveZWithSyncEncoder(9, 9.525f) + device.WaitActionDone(9));
                Assert.Equal(100, device.GetDecoderValue(9));
                Assert.Equal("", device.InitDevice(14, encoderZeroing: true) + device.WaitActionDone(14) + device.InitDevice(14, zeroingType: 2) + device.WaitActionDone(14));
                // The second move is relative: 40 mm absolute, then -15 mm, so GetPos reads 25 mm.
                Assert.Equal("", device.Move(14, 40f) + device.WaitActionDone(14) + device.Move(14, -15f, ifRelativeDistance: true) + device.WaitActionDone(14));
                Assert.Equal(25f, device.GetPos(14));
                Assert.Equal("", device.InitScanMotor(15) + device.WaitActionDone(15) + device.MoveScanMotor(15, 5.9f) + device.WaitActionDone(15));
                Assert.Equal(5.9f, device.GetScanMotor(15), 2);
                Assert.Equal(45f, device.GetX(15), 2);
                Assert.Equal("", device.Stop(9));
                Assert.Equal("", device.Stop(new List<int> { 9, 10 }));
                Assert.Equal("", device.WaitActionDone(new List<int> { 9, 10 }));
                // A list wait gives one "id:text," entry per failing node, in list order and with
                // a trailing comma. Here node 99 times out after 50 ms, and node 9 adds nothing.
                Assert.Equal("99:time out,", device.WaitActionDone(new List<int> { 9, 99 }, 50));

                // At 0.5 mm per step, 100 mm becomes 200 steps, the number at the end of the last
                // recorded command.
                device.SetPerMMByID(10, 0.5f);
                Assert.Equal("", device.MoveX(10, 100f) + device.WaitActionDone(10));
                Assert.EndsWith("A200E", instrument.Sent(10).Last());
                Assert.Equal(100f, device.GetXPos(10), 2);
                // With the per-node factor cleared, 45 mm gives 100 steps, which matches the 0.45
                // mm per step used in the log test.
                device.ClearPerMMByID();
                Assert.Equal("", device.MoveX(10, 45f) + device.WaitActionDone(10));
                Assert.EndsWith("A100E", instrument.Sent(10).Last());

                // The command count for node 10 is kept so the rejected moves below can be shown
                // to send nothing.
                int sent = instrument.Sent(10).Length;
                device.SetMaxTripByID(10, 50f);
                Assert.Equal(e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString(), device.MoveX(10, 60f));
                // SetMaxTrip sets the limit by axis type rather than by node, so a 20 mm Z move on
                // node 9 fails against 10 mm.
                device.SetMaxTrip(AxisTypeEnum.Z, 10f);
                Assert.Equal(e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString(), device.MoveZ(9, 20f));
                Assert.Equal(sent, instrument.Sent(10).Length);
            }
        }

        [Fact]
        public void PipettingChannelAspiratesDispensesAndChecksItsTip()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                const int z = 11, sopa = 12;
                Assert.False(device.CheckIsInited(sopa));
                Assert.Equal("", device.InitSOPA(sopa) + device.WaitActionDone(sopa));
                Assert.True(device.CheckIsInited(sopa));
                Assert.Equal("", device.GetDiTi(z, 50f, sopaID: sopa));
                Assert.Equal("", device.Aspirate(sopa, 100f) + device.WaitActionDone(sopa));
                Assert.Equal("100.000", device.GetAspirationVolume(sopa));
                Assert.Equal("", device.Dispense(sopa, 100f, suckbackVol: 5) + device.WaitActionDone(sopa));
                // With follow-up on, Z travels during aspiration within maxDistance. Both nodes
                // are therefore waited on together, and Z reads 42.96 mm afterwards.
                Assert.Equal("", device.AspirateWithZ(sopa, 50f, zNodeID: z, ifFollowup: true, maxDistance: 60f) + device.WaitActionDone(new List<int> { sopa, z }));
                Assert.Equal(42.96f, device.GetZ(z), 2);
                Assert.Equal("", device.DispenseWithZ(sopa, 50f, zNodeID: z, ifFollowup: true) + device.WaitActionDone(new List<int> { sopa, z }));
                Assert.Equal(40f, device.GetZ(z), 2);
                Assert.Equal("", device.SuckMix(sopa, z, 2, 20f));
                Assert.Equal("", device.SOPAReset(sopa) + device.WaitActionDone(sopa));

                // The next Z command is made to fail with the liquid-detection code. The test
                // still expects LiqDet and the wait on both nodes to return empty text.
                instrument.FailNext(z, (int)e_MotorErrorCode.ERRCODE_LIQ_DET);
                Assert.Equal("", device.LiqDet(z, 100f, 10f, 5f, 80f, 5, 0, sopa));
                Assert.Equal("", device.WaitActionDone(new List<int> { sopa, z }));
                Assert.Equal("", device.LiqDetByStep(z, 1000, 100, 50, 800, 5, 0, sopa) + device.WaitActionDone(z));
                Assert.Equal(800, device.GetPosValue(z));
                instrument.FailNext(sopa, (int)e_ADPSOCONErrorCode.ERRCODE_LIQDET_FAILED);
                Assert.Equal(e_MotorErrorCode.ERRCODE_INVALID_ID.ToString(), device.SOPALiqDet(sopa, bWait: true));

                Assert.True(device.CheckTipIsMounted(sopa));
                Assert.Equal("", device.DropDiti(sopa) + device.WaitActionDone(sopa));
                Assert.False(device.CheckTipIsMounted(sopa));
                // With bCheck false and no sopaID, GetDiTiByStep returns empty text although the
                // tip was just dropped. The checked GetDiTi after it then reports that no tip is
                // mounted.
                Assert.Equal("", device.GetDiTiByStep(z, 500, bCheck: false));
                Assert.Equal(e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED.ToString(), device.GetDiTi(z, 50f, sopaID: sopa));
            }
        }

        [Fact]
        public void ChannelSettingsReadBackWhatWasSet()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                const int sopa = 13;
                // Calibration values go in as strings and come back with three decimals, so "1.02"
                // reads as "1.020".
                Assert.Equal("", device.SetSOPACalRatio(sopa, "1.02"));
                Assert.Equal("1.020", device.GetSOPACalRatio(sopa));
                Assert.Equal("", device.SetSOPACalOffset(sopa, "-0.5"));
                Assert.Equal("-0.500", device.GetSOPACalOffset(sopa));
                Assert.Equal("", device.SetAspirateEmptyThreshhold(sopa, "30") + device.SetAspirateFoamThreshhold(sopa, "31") + device.SetAspirateBlockThreshhold(sopa, "32"));
                Assert.Equal("30,31,32", string.Join(",", device.GetAspirateEmptyThreshhold(sopa), device.GetAspirateFoamThreshhold(sopa), device.GetAspirateBlockThreshhold(sopa)));
                Assert.Equal("", device.SetAspiratePressureLower(sopa, -2000) + device.SetAspiratePressureUpper(sopa, 2500));
                // Pressure limits outside the accepted range read back clamped: -2000 becomes
                // -1600 and 2500 becomes 2000.
                Assert.Equal("-1600,2000", device.GetAspiratePressureLower(sopa) + "," + device.GetAspiratePressureUpper(sopa));
                Assert.Equal("", device.SetDispenseEmptyThreshhold(sopa, "40") + device.SetDispenseBlockThreshhold(sopa, "41"));
                Assert.Equal("40,41", device.GetDispenseEmptyThreshhold(sopa) + "," + device.GetDispenseBlockThreshhold(sopa));
                Assert.Equal("", device.SetAntiDrippingSuckVol(sopa, 2.5f) + device.SetAntiDrippingThr(sopa, 7) + device.SetAntiDrippingSampleTime(sopa, 9) + device.SetAntiDripping(sopa, true));
                Assert.Equal("2.5,7,9", string.Join(",", device.GetAntiDrippingSuckVol(sopa), device.GetAntiDrippingThr(sopa), device.GetAntiDrippingSampleTime(sopa)));
                Assert.True(device.GetAntiDripping(sopa));
                Assert.Equal("", device.SetCurrent(sopa, 100, 90, 20) + device.SaveSetting(sopa));
                Assert.Equal("", device.SetDeviceMovePara(sopa, 5000, 30000));
            }
        }
    }
}
