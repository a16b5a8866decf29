/*
 * Drives the multi-channel head SCDeviceMA against a fresh instrument opened through Rig.Usb. It
 * checks per-channel positions, the commands each node received and how errors are reported. The
 * four-channel test uses the node IDs it queries: Y on 11–14, Z on 21–24 and pipetting nodes from
 * 31. The eight-channel test moves each range by setting its first ID, and the last IDs follow
 * from the channel count.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static JALNELIO.API.Utility;

namespace JALNELIO.API.Tests
{
    /// <summary>
    /// The multi-channel head, SCDeviceMA, with 4 and 8 channels.
    /// </summary>
    [Collection("USB")]
    public class MultiChannelTests
    {
        [Fact]
        public void FourChannelHeadInitialisesMovesAndPipettes()
        {
            var (instrument, head) = Rig.Usb(device: new SCDeviceMA());
            var ma = (SCDeviceMA)head;
            using (instrument)
            using (ma)
            {
                // Offsets are indexed by channel, so only the first four entries matter on a
                // four-channel head. Later checks expect each channel to end at the target plus
                // its own offset.
                ma.OffSetY = new float[] { 0, 1, 2, 3, 0, 0, 0, 0 };
                ma.OffSetZ = new float[] { 0, 1, 2, 3, 0, 0, 0, 0 };
                Assert.Equal("", ma.InitAllArm());
                Assert.Equal("", ma.InitAllArm(toHomeModeY: 0, toHomeModeZ: 0));
                // Node 13 is the third Y channel, so after homing it sits at its offset of 2.
                Assert.Equal(2f, ma.GetYPos(13), 1);
                Assert.Equal("", ma.InitAllSOPA());
                var intervals = new float[] { 12, 9, 10 };
                Assert.Equal("", ma.MoveYByUnspaceMult(100f, intervals: intervals));
                // Rounded Y positions expected on nodes 11–14 after the unspaced move with
                // intervals 12, 9 and 10.
                Assert.Equal(new[] { 104f, 102f, 103f, 103f }, Enumerable.Range(11, 4).Select(id => (float)System.Math.Round(ma.GetYPos(id))));
                Assert.Equal("", ma.MoveXYUnspaceByMult(5, 50f, 100f, intervals: intervals));
                Assert.Equal(new[] { 104f, 102f, 103f, 103f }, Enumerable.Range(11, 4).Select(id => (float)System.Math.Round(ma.GetYPos(id))));
                // The intervals array must come back unchanged from both unspaced calls.
                Assert.Equal(new float[] { 12, 9, 10 }, intervals);
                Assert.Equal("", ma.MoveYByMult(100f));
                Assert.Equal("", ma.MoveXYByMult(5, 100f, 50f));
                // X node 5 ends at 100, and Y nodes 11–14 end at 50 plus offsets 0–3.
                Assert.Equal(new[] { 50f, 51f, 52f, 53f }, Enumerable.Range(11, 4).Select(id => (float)System.Math.Round(ma.GetYPos(id))));
                Assert.Equal(100f, ma.GetXPos(5), 0);
                Assert.Equal("", ma.MoveZByMult(30f));
                // Z nodes 21–24 end at 30 plus their offsets 0–3.
                Assert.Equal(new[] { 30f, 31f, 32f, 33f }, Enumerable.Range(21, 4).Select(id => (float)System.Math.Round(ma.GetZ(id))));
                Assert.Equal("", ma.GetDitiByMult(40f) + ma.WaitActionDone(new List<int> { 21, 22, 23, 24 }) + ma.GetDitiByMult(40f, GetMode: 1));
                Assert.Equal("", ma.LiqDetByMult(100f, 10f, 5f, 80f, 5, 0, 0));
                ma.SopaRatio = new float[] { 1.02f, 1, 1, 1, 1, 1, 1, 1 };
                ma.SopaOffset = new float[] { -0.5f, 0, 0, 0, 0, 0, 0, 0 };
                Assert.Equal("", ma.AspirateByMult(100f));
                // Channel 1's volume is scaled and shifted: 100 × 1.02 − 0.5 = 101.5. Channel 2
                // has ratio 1 and offset 0, so it gets 100.
                Assert.Contains("P101.500", instrument.Sent(31).Last());
                Assert.Contains("P100.000", instrument.Sent(32).Last());
                Assert.Equal("", ma.DispenseByMult(100f) + ma.DropDitiByMult() + ma.SOPAResetByMult());
                Assert.Equal("", ma.EnableTrackByMult(true) + ma.EnableTrackWithEncoderByMult(false));

                instrument.FailNext(12, (int)e_MotorErrorCode.ERRCODE_NOTINIT);
                // A failure on one channel comes back as "node:code,". Every Y channel is then
                // expected to receive a stop, polled for up to a second.
                Assert.Equal("12:ERRCODE_NOTINIT,", ma.MoveYByMult(120f));
                Assert.True(Rig.Within(() => Enumerable.Range(11, 4).All(id => instrument.Sent(id).Last() == "S")));

                ma.RegisteNewNodeID(ProtocolTypeEnum.SOCA, 22);
                // After node 22 is registered as SOCA, the multi-channel liquid detect refuses
                // with INAPPLICABLE.
                Assert.Equal(e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString(), ma.LiqDetByMult(100f, 10f, 5f, 80f, 5, 0, 0));
            }
        }

        [Fact]
        public void EightChannelHeadUsesItsOwnNodeIDs()
        {
            var (instrument, head) = Rig.Usb(device: new SCDeviceMA());
            var ma = (SCDeviceMA)head;
            using (instrument)
            using (ma)
            {
                // With M8 the last IDs follow from the first: 41 + 8 − 1 = 48 for Y, and likewise
                // 58 for Z and 68 for pipetting.
                ma.ChannelNumber = SCDeviceMA.ChannelNumberEnum.M8;
                ma.YFirst = 41;
                ma.ZFirst = 51;
                ma.SopaFirst = 61;
                Assert.Equal(48, ma.YLast);
                Assert.Equal("", ma.InitAllArm() + ma.InitAllSOPA());
                Assert.Equal("", ma.MoveYByMult(100f, interval: 10f));
                // With an interval of 10, the last channel gets the target of 100 and the first is
                // expected at 107.
                Assert.Equal(107f, ma.GetYPos(41), 1);
                Assert.Equal(100f, ma.GetYPos(48), 1);
                Assert.Equal("", ma.MoveZByMult(20f) + ma.AspirateByMult(50f) + ma.DispenseByMult(50f));
                Assert.Equal(20f, ma.GetZ(58), 1);
                // Node 68 is the eighth pipetting channel and must have received the 50 volume.
                Assert.Contains(instrument.Sent(68), c => c.Contains("P50.000"));
            }
        }
    }
}
