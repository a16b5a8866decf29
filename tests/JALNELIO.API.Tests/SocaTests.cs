/*
 * Exercises SOCA pipetting modules in two ways: through SCDevice on the USB adapter, and through
 * SocaXY, which also drives plain Y and X axes. Errors for a SOCA node are expected to be named by
 * whichever sub-device answered: motor, tip adapter or SOCA protocol. The SocaXY test then
 * switches the same object from the adapter to TCP, and checks how it behaves once the instrument
 * is gone. Node IDs come from the lists passed to each instrument, so nodes outside them never
 * answer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;
using static JALNELIO.API.Utility;

namespace JALNELIO.API.Tests
{
    /// <summary>
    /// SOCA modules through SCDevice and through the older SocaXY class.
    /// </summary>
    [Collection("USB")]
    public class SocaTests
    {
        [Fact]
        public void SocaModuleRunsItsCallsThroughSCDevice()
        {
            var (instrument, device) = Rig.Usb(soca: new[] { 3 });
            using (instrument)
            using (device)
            {
                const int soca = 3;
                // The node must be registered under SOCA and typed as SOCA before the SOCA calls
                // accept it.
                device.RegisteNodeID(ProtocolTypeEnum.SOCA, new List<int> { soca });
                device.RegisteDeviceType(soca, DeviceTypeEnum.SOCA);
                Assert.Equal("", device.InitSOCA(soca, startCurrent: 80) + device.WaitActionDone(soca));
                Assert.Equal("", device.MoveZWithMoment(soca, 10f) + device.WaitActionDone(soca));
                // The last command recorded for the node after the moment move must end with this
                // fixed suffix.
                Assert.EndsWith(">80=80E", instrument.Sent(soca).Last());
                Assert.Equal("", device.InitZ(soca) + device.WaitActionDone(soca) + device.InitSOPA(soca) + device.WaitActionDone(soca));
                Assert.Equal("", device.MoveZ(soca, 50f) + device.WaitActionDone(soca));
                Assert.Equal(50f, device.GetZ(soca), 1);
                Assert.Equal("", device.GetDiTi(soca, 60f));
                // Aspirating with follow-up and a maximum distance of 52 must produce a command
                // ending in the checked suffix.
                Assert.Equal("", device.MoveZ(soca, -50f) + device.WaitActionDone(soca) + device.AspirateSOCA(soca, 100f, ifFollowup: true, maxDistance: 52f) + device.WaitActionDone(soca));
                Assert.EndsWith("R21E)", instrument.Sent(soca).Last());
                // The query returns the 100 just aspirated, formatted with three decimals.
                Assert.Equal("100.000", device.QueryValueSOCA(soca, "0/3Qs64"));
                Assert.Equal("", device.DispenseSOCA(soca, 100f, ifFollowup: true) + device.WaitActionDone(soca));
                Assert.Equal("", device.AspirateSOCAWithMoment(soca, 10f) + device.WaitActionDone(soca));
                Assert.Equal("", device.SuckMixSOCA(soca, 2, 20f));
                Assert.Equal("", device.LiqDetSOCA(soca, 5f, 80f) + device.WaitActionDone(soca));
                Assert.Equal("", device.LiqDetSOCAWithMoment(soca, 5f, 80f) + device.WaitActionDone(soca));
                Assert.Equal("", device.StopZSOCA(soca) + device.WaitActionDone(soca));
                Assert.Equal("", device.SOPAReset(soca, ifFollowup: true) + device.WaitActionDone(soca));
                Assert.Equal("", device.EnableTrack(soca, true) + device.WaitActionDone(soca));
                Assert.Equal("258", device.GetADPVersionSOCA(soca));
                Assert.Equal("001A2B3C4D5E", device.GetADPMACSOCA(soca));
                // A present node answers with its own ID, while absent node 5 gives 0.
                Assert.Equal(soca, device.CheckNodeSOCA(soca));
                Assert.Equal(0, device.CheckNodeSOCA(5));

                // Settings are passed as strings and read back unchanged.
                Assert.Equal("", device.SetSOPACalRatio(soca, "1.5") + device.SetAspirateEmptyThreshhold(soca, "30"));
                Assert.Equal("1.5,30", device.GetSOPACalRatio(soca) + "," + device.GetAspirateEmptyThreshhold(soca));
                Assert.True(device.CheckIsInited(soca));
                Assert.Equal("", device.DropDiti(soca) + device.WaitActionDone(soca));
                // With the tip dropped, picking one up again is refused with NOTIPMOUNTED.
                Assert.Equal(e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED.ToString(), device.GetDiTi(soca, 60f));
                // Node 20 was never registered as SOCA, so the SOCA call is refused.
                Assert.Equal(e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString(), device.AspirateSOCA(20, 10f));
                // The generic Aspirate is refused on a node typed as SOCA.
                Assert.Equal(e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString(), device.Aspirate(soca, 10f));
            }
        }

        [Fact]
        public void SocaErrorsAreNamedByTheSubDeviceThatAnswered()
        {
            var (instrument, device) = Rig.Usb(soca: new[] { 4 });
            using (instrument)
            using (device)
            {
                const int soca = 4;
                device.RegisteNewNodeID(ProtocolTypeEnum.SOCA, soca);
                device.RegisteDeviceType(soca, DeviceTypeEnum.SOCA);
                instrument.FailNext(soca, (int)e_MotorErrorCode.ERRCODE_LIQ_DET);
                // A liquid-detect code on a plain move is not reported as an error.
                Assert.Equal("", device.MoveZ(soca, 20f) + device.WaitActionDone(soca));
                instrument.FailNext(soca, (int)e_MotorErrorCode.ERRCODE_NOTINIT);
                // The same node's NOTINIT is named from the motor codes.
                Assert.Equal(e_MotorErrorCode.ERRCODE_NOTINIT.ToString(), device.MoveZ(soca, 20f) + device.WaitActionDone(soca));
                instrument.FailNext(soca, (int)e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED);
                // A tip fault is named from the adapter codes.
                Assert.Equal(e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED.ToString(), device.DropDiti(soca) + device.WaitActionDone(soca));
                instrument.FailNext(soca, (int)e_SOCAErrCode.SOCA_Invalid_command);
                // A protocol fault is named from the SOCA codes.
                Assert.Equal(e_SOCAErrCode.SOCA_Invalid_command.ToString(), device.StopZSOCA(soca) + device.WaitActionDone(soca));
            }
        }

        [Fact]
        public void SocaXYDrivesItsAxesAndModulesOverBothLinks()
        {
            int port = Rig.NextPort();
            using var instrument = new Instrument.Instrument(20000 + port, new[] { 3, 4 });
            var xy = new SocaXY();
            // Captures the last message raised by the critical-error event, checked after the tip
            // check fails.
            string critical = null;
            xy.onCriticalErrorHappened += message => critical = message;
            Assert.True(xy.OpenPort(port));
            Assert.Equal("", xy.InitZ(3, bWaitACK: true) + xy.WaitActionDone(3) + xy.InitADP(3) + xy.WaitActionDone(3));
            Assert.Equal("", xy.MoveZ(3, 50) + xy.WaitActionDone(3));
            Assert.Equal(50, xy.GetZ(3), 1);
            Assert.Equal("", xy.InitY(8) + xy.WaitActionDone(8) + xy.InitX(9) + xy.WaitActionDone(9));
            Assert.Equal("", xy.MoveY(8, 100) + xy.MoveX(9, 100) + xy.WaitActionDone(new List<int> { 8, 9 }));
            Assert.Equal(100, xy.GetY(8), 1);
            // 400 is beyond node 8's travel at this point, so the move is refused at once, without
            // a wait.
            Assert.Equal(e_MotorErrorCode.ERRCODE_OVERLIMIT_D.ToString(), xy.MoveY(8, 400));
            Assert.Equal("", xy.LiqDet(3, 5, 80) + xy.WaitActionDone(3));
            Assert.Equal("", xy.Aspirate(3, 100) + xy.WaitActionDone(3) + xy.Dispense(3, 100) + xy.WaitActionDone(3));
            Assert.Equal("", xy.MoveZ(3, -50) + xy.WaitActionDone(3) + xy.Aspirate(3, 100, ifFollowup: true, maxDistance: 52) + xy.WaitActionDone(3));
            Assert.EndsWith("R21E)", instrument.Sent(3).Last());
            // The tip check passes for a single node and for a list of two.
            Assert.Equal("", xy.GetDiTi(3, 60, ifCheck: true) + xy.GetDiTi(new List<int> { 3, 4 }, 60, ifCheck: true));
            Assert.Equal("", xy.SetADPBlockThr(3, 30) + xy.SetADPCalRatio(3, 1.5) + xy.SaveADPSetting(3));
            Assert.Equal(30, xy.GetADPBlockThr(3));
            Assert.Equal(1.5, xy.GetADPCalRatio(3));
            Assert.Equal("", xy.MoveZWithSyncEncoder(3, 40) + xy.WaitActionDone(3) + xy.LiqDetWithMoment(3, 5, 80) + xy.WaitActionDone(3));
            Assert.Equal("", xy.AspirateWithMoment(3, 10, ifFollowup: true) + xy.WaitActionDone(3) + xy.ADPReset(3) + xy.WaitActionDone(3));
            Assert.True(xy.EnableTrackY(8, true) && xy.EnableTrackZ(3, true));
            Assert.Equal("", xy.WaitActionDone(new List<int> { 3, 8 }));
            Assert.True(xy.CheckTipIsMounted(3));
            Assert.Equal("", xy.SetADPCalOffset(3, -0.5) + xy.SetADPEmptyThr(3, 31) + xy.SetADPFoamThr(3, 32));
            Assert.Equal("-0.5,31,32", string.Join(",", xy.GetADPCalOffset(3), xy.GetADPEmptyThr(3), xy.GetADPFoamThr(3)));
            // Lowering Z travel to 20 makes a move to 30 overlimit.
            xy.SetMaxTripZ(3, 20);
            Assert.Equal(e_MotorErrorCode.ERRCODE_OVERLIMIT_D.ToString(), xy.MoveZ(3, 30));
            xy.SetMaxTripY(8, 500);
            xy.SetHelicalPitch(AxisTypeEnum.Y, 0.127);
            // After raising Y travel to 500 and setting the pitch, the earlier overlimit 400 move
            // goes through.
            Assert.Equal("", xy.MoveY(8, 400) + xy.WaitActionDone(8));
            Assert.Equal(400, xy.GetY(8), 1);
            Assert.Equal("", xy.StopY(8));
            // StopY reports success as an empty string, while StopZ returns the SOCA OK code by
            // name.
            Assert.Equal(e_SOCAErrCode.SOCA_Command_OK.ToString(), xy.StopZ(3));
            Assert.Equal("", xy.WaitActionDone(new List<int> { 3, 8 }));
            Assert.Equal(3, xy.CheckNode(3));

            instrument.FailNext(3, (int)e_SOCAErrCode.SOCA_Parameter_Wrong);
            // The move itself returns empty. The injected fault surfaces only in the list wait, as
            // "node:code,".
            Assert.Equal("", xy.MoveZ(3, 10));
            Assert.Equal("3:SOCA_Parameter_Wrong,", xy.WaitActionDone(new List<int> { 3 }));
            Assert.Equal("", xy.MoveZ(5, 10));
            // Node 5 never answers, so the wait gives up after 50 and returns the SOCA timeout.
            Assert.Equal(e_SOCAErrCode.SOCA_Timeout.ToString(), xy.WaitActionDone(5, 50));
            // One silent node, 6, is enough to make the whole list wait time out.
            Assert.Equal(e_SOCAErrCode.SOCA_Timeout.ToString(), xy.WaitActionDone(new List<int> { 3, 6 }, 50));

            Assert.Equal("", xy.DropDiti(3) + xy.WaitActionDone(3));
            Assert.Equal(e_SOCAErrCode.SOCA_No_TIP.ToString(), xy.GetDiTi(3, 60, ifCheck: true));
            // The failed tip check both returns No_TIP and raises the critical event with this
            // message.
            Assert.Equal("No TIP!", critical);

            // Z node IDs are replaced by node 4 alone before reconnecting over TCP.
            xy.ReregisterZNodeIDs(new List<int> { 4 });
            Assert.True(xy.ClosePort());
            xy.ConnectType = e_ConnectType.CONN_TCP;
            Assert.True(xy.Connect("127.0.0.1", 20000 + port));
            Assert.Equal("", xy.MoveZ(4, 30) + xy.WaitActionDone(4));
            Assert.Equal(30, xy.GetZ(4), 1);
            instrument.Dispose();
            // With the instrument gone, the threshold read falls back to 0.
            Assert.Equal(0, xy.GetADPBlockThr(4));
            var watch = Stopwatch.StartNew();
            // Disposing after the link is lost must finish within two seconds.
            xy.Dispose();
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }
    }
}
