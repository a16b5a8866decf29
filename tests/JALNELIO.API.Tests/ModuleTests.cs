/*
 * Covers pumps, the centrifuge, the gripper, outputs and inputs, frames the instrument sends
 * unasked, how WaitActionDone names errors, node registration across protocols, and the frame log.
 * instrument.FailNext(node, code) makes that node's next command fail with the code, and
 * instrument.SendFrame pushes frames the device did not request. As in the device tests, chained
 * results compared with an empty string mean every call succeeded. Asserts on events poll through
 * Rig.Within, and the handlers lock the lists they fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static JALNELIO.API.Utility;

namespace JALNELIO.API.Tests
{
    /// <summary>
    /// Modules, inputs, events, node registration and error texts, and the log.
    /// </summary>
    [Collection("USB")]
    public class ModuleTests
    {
        [Fact]
        public void PumpsCentrifugeGripperAndOutputsAreDriven()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                const int pump = 20, peri = 21, centrifuge = 22, claw = 23, board = 24;
                Assert.Equal("", device.InitPlungerPump(pump) + device.WaitActionDone(pump));
                Assert.Equal("", device.AspirateByPlungerPump(pump, 10f, 500f) + device.WaitActionDone(pump));
                Assert.Equal("s500R83E", instrument.Sent(pump).Last());
                Assert.Equal("", device.DispenseByPlungerPump(pump, 500f) + device.WaitActionDone(pump));
                Assert.Equal("", device.InitPeriPump(peri) + device.WaitActionDone(peri) + device.MovePeristalticPump(peri, 200f) + device.WaitActionDone(peri));
                Assert.Equal("", device.InitCentrifuge(centrifuge, 2) + device.WaitActionDone(centrifuge));
                Assert.Equal("", device.MoveCentrifuge(centrifuge, 4000) + device.WaitActionDone(centrifuge));
                Assert.Equal(4000f, device.GetCentrifuge(centrifuge));
                Assert.Equal("", device.Centrifugal(centrifuge, 0, 0));
                // Centrifugal with zeros is expected to send the bare text C0.
                Assert.Equal("C0", instrument.Sent(centrifuge).Last());

                // With the claw type registered, the forced codes below come back as clamp errors.
                // A liquid-detection code on a clamp gives CLAMP_FAILED, and a command failure on
                // a release gives RELEASE_FAILED.
                device.RegisteDeviceType(claw, DeviceTypeEnum.Claw);
                Assert.Equal("", device.InitClaw(claw, 500, 30000) + device.WaitActionDone(claw));
                instrument.FailNext(claw, (int)e_MotorErrorCode.ERRCODE_LIQ_DET);
                Assert.Equal(e_ClampErrorCode.ERRCODE_CLAMP_FAILED.ToString(), device.ClampingByLA(claw, 300, 500, 30000, true) + device.WaitActionDone(claw));
                instrument.FailNext(claw, (int)e_MotorErrorCode.ERRCODE_CMD_FAILED);
                Assert.Equal(e_ClampErrorCode.ERRCODE_RELEASE_FAILED.ToString(), device.ClampingByLA(claw, 0, 500, 30000, false) + device.WaitActionDone(claw));
                Assert.Equal("", device.Clamping(claw, 30f, 100f) + device.WaitActionDone(claw));

                Assert.Equal("", device.SetPWMOut(board, 1, 150) + device.WaitActionDone(board) + device.SetPWMOut(board, 2, 40, 1000, true) + device.WaitActionDone(board));
                Assert.Equal("", device.SetOscillatorDutyCycle(board, 60) + device.WaitActionDone(board));
                // Sent holds exactly these three commands in order, so the waits recorded no
                // commands for this node.
                Assert.Equal(new[] { "M1Z100E", "M2=1000Z40E", "Z60E" }, instrument.Sent(board));
                Assert.Equal("", device.LiqDetBySteelNeedle(board, 100f, 10f, 5f, 80f) + device.WaitActionDone(board));
                Assert.Equal(Instrument.Instrument.Version, device.GetVersion(board));
            }
        }

        [Fact]
        public void InputsReportOutputsAndRaiseIOStateChanged()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                const int board = 25;
                var changes = new List<string>();
                device.IOStateChanged += (node, index, oldState, newState) => { lock (changes) changes.Add($"{node}:{index}:{oldState}>{newState}"); };
                Assert.False(device.GetIOState(board)[3]);
                Assert.Equal("", device.IOControl(board, 3, true) + device.WaitActionDone(board));
                // The cached read still shows the old state after the output change. Only the
                // uncached GetIOState updates it, and after that the cache agrees.
                Assert.False(device.GetIOStateWithCache(board)[3]);
                Assert.True(device.GetIOState(board)[3]);
                Assert.True(device.GetIOStateWithCache(board)[3]);
                Assert.Equal("", device.IOControl(board, 3, false) + device.WaitActionDone(board));
                // RefreshIOState updates the cache without returning anything, so the next cached
                // read already shows false.
                device.RefreshIOState(board);
                Assert.False(device.GetIOStateWithCache(board)[3]);
                Assert.True(Rig.Within(() => { lock (changes) return changes.Count == 2; }));
                // Each change is reported once as node:index:old>new, with states printed as 0 and
                // 1, which gives two entries for the two switches.
                Assert.Equal(new[] { "25:3:0>1", "25:3:1>0" }, changes);
            }
        }

        [Fact]
        public void ModuleEventsReachTheCaller()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                const int node = 26;
                var beats = new List<int>();
                var barcode = new List<string>();
                string critical = null;
                device.Heartbeat += id => { lock (beats) beats.Add(id); };
                device.SDataRecived += (id, data, isLastFrame, type) =>
                {
                    if (type != SDataType.Barcode) return;
                    lock (barcode) barcode.Add(System.Text.Encoding.ASCII.GetString((byte[])data) + ":" + isLastFrame);
                };
                device.onCriticalErrorHappened += message => critical = message;
                // Frames are addressed with the node id shifted left by three bits. The asserts
                // expect a heartbeat from this node, a non-final barcode chunk from the 0xB3 frame
                // and the final chunk from the 0xB4 frame.
                instrument.SendFrame(node << 3, 0x42);
                instrument.SendFrame(node << 3, 0xB3, (byte)'A', (byte)'B');
                Thread.Sleep(50);
                instrument.SendFrame(node << 3, 0xB4, (byte)'C');
                Assert.True(Rig.Within(() => { lock (barcode) return barcode.Count == 2; }));
                // Chunks are sorted before comparing, so their arrival order does not affect the
                // result.
                Assert.Equal(new[] { "AB:False", "C:True" }, barcode.OrderBy(b => b));
                Assert.True(Rig.Within(() => { lock (beats) return beats.Contains(node); }));

                instrument.FailNext(node, (int)e_MotorErrorCode.ERRCODE_LOSESTEPS);
                Assert.Equal(e_MotorErrorCode.ERRCODE_LOSESTEPS.ToString(), device.MoveX(node, 10f) + device.WaitActionDone(node));
                // A lost-step error also raises onCriticalErrorHappened with a message that
                // contains the code name.
                Assert.Contains(e_MotorErrorCode.ERRCODE_LOSESTEPS.ToString(), critical);
            }
        }

        [Fact]
        public void WaitActionDoneNamesErrorsByDeviceTypeAndNodesMoveBetweenProtocols()
        {
            var (instrument, device) = Rig.Usb(soca: new[] { 3 });
            using (instrument)
            using (device)
            {
                const int motor = 27, adp = 28, normal = 29, silent = 3;
                device.RegisteDeviceType(adp, DeviceTypeEnum.ADP);
                device.RegisteDeviceType(normal, DeviceTypeEnum.Normal);
                instrument.FailNext(adp, (int)e_ADPSOCONErrorCode.ERRCODE_ASPIRATE_EMPTY);
                instrument.FailNext(normal, (int)e_MotorErrorCode.ERRCODE_LIQ_DET);
                instrument.FailNext(motor, (int)e_MotorErrorCode.ERRCODE_NOTINIT);
                Assert.Equal("", device.Aspirate(adp, 10f) + device.InitX(normal) + device.MoveX(motor, 5f));
                // Names follow the registered device type: ADP uses the ADP codes, while Normal
                // and the unregistered motor use the motor codes. The error on adp is reported
                // again when it is waited on alone.
                Assert.Equal("28:ERRCODE_ASPIRATE_EMPTY,29:ERRCODE_LIQ_DET,27:ERRCODE_NOTINIT,", device.WaitActionDone(new List<int> { adp, normal, motor }));
                Assert.Equal(e_ADPSOCONErrorCode.ERRCODE_ASPIRATE_EMPTY.ToString(), device.WaitActionDone(adp));
                // FailNext affects a single command, so the next move on the motor succeeds.
                Assert.Equal("", device.MoveX(motor, 5f) + device.WaitActionDone(motor));

                // Node 3 is a SOCA module on the instrument: it does not answer the device protocol.
                Assert.Equal("", device.SetPWMOut(silent, 1, 50));
                // The send returns empty text and only the wait times out. It names
                // ERRCODE_TIMEOUT for one node and "3:time out," in a list, where the finished
                // motor adds nothing.
                Assert.Equal(e_MotorErrorCode.ERRCODE_TIMEOUT.ToString(), device.WaitActionDone(silent, 100));
                Assert.Equal("3:time out,", device.WaitActionDone(new List<int> { silent, motor }, 100));

                device.RegisteNodeID(ProtocolTypeEnum.SOCA, new List<int> { silent });
                device.RegisteDeviceType(silent, DeviceTypeEnum.SOCA);
                // Once node 3 is registered under SOCA with the SOCA device type, InitZ goes out
                // in the SOCA command form and completes.
                Assert.Equal("", device.InitZ(silent) + device.WaitActionDone(silent));
                Assert.StartsWith("1/1J50", instrument.Sent(silent).Last());
                // Moving the node back to the device protocol and calling DeregisteDeviceType
                // brings back the timeout. Registering the SOCA protocol alone is then enough for
                // InitZ to work again.
                device.RegisteNewNodeID(ProtocolTypeEnum.Device, silent);
                device.DeregisteDeviceType();
                Assert.Equal(e_MotorErrorCode.ERRCODE_TIMEOUT.ToString(), device.InitZ(silent) + device.WaitActionDone(silent, 100));
                device.RegisteNewNodeID(ProtocolTypeEnum.SOCA, silent);
                Assert.Equal("", device.InitZ(silent) + device.WaitActionDone(silent));
                // DeregisterNodeID drops the SOCA registration, so the node times out once more.
                device.DeregisterNodeID();
                Assert.Equal(e_MotorErrorCode.ERRCODE_TIMEOUT.ToString(), device.InitZ(silent) + device.WaitActionDone(silent, 100));
            }
        }

        [Fact]
        public void SentAndReceivedFramesAreLogged()
        {
            var (instrument, device) = Rig.Usb();
            using (instrument)
            using (device)
            {
                Assert.Equal("", device.MoveX(30, 90f) + device.WaitActionDone(30));
                // 90 mm / 0.45 = 200 steps: the first frame of "s556A200E".
                string sent = "T:F1 00 00 00 73 35 35 36 41 32 30 30 08 00 00 00";
                string received = "R:F2 00 00 00 06 00 00 00 00 00 00 00 01 00 00 00";
                // The log is read from the Log folder under the test's base directory, in a file
                // named by today's date.
                string log = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
                // The received frame is polled for, and the sent frame is then checked once,
                // prefixed with the node id written as [030].
                Assert.True(Rig.Within(() => File.ReadAllText(log).Contains(received)));
                Assert.Contains("[030] " + sent, File.ReadAllText(log));
            }
        }
    }
}
