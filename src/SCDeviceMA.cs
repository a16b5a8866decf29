/*
 * Drives a multichannel pipetting head whose Y, Z and SOPA axes are each a run of consecutive node
 * IDs, four or eight long. Each group method loops the single-axis commands inherited from
 * SCDevice over a group and then waits for the whole group. The first ID of each axis and the
 * channel count set the last IDs and the three ID lists through ResetID, and those lists are the
 * nodes the group waits poll. Per-channel arrays indexed by node ID minus the first ID add Y and Z
 * offsets and correct aspirated volume. Every group method returns an empty string on success; the
 * first non-empty result is returned at once, so later channels are not commanded. The MoveY
 * override records each accepted Y target in curDistancesY, which the multi-channel Y moves use to
 * order their commands and which InitAllArm resets after homing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JALNELIO.Utility;


namespace JALNELIO.API
{
    /// <summary>
    /// 多通道移液类
    /// </summary>
    public class SCDeviceMA : SCDevice
    {
        /// <summary>
        /// 通道 个数
        /// </summary>
        public enum ChannelNumberEnum
        {
            /// <summary>
            /// 4通道
            /// </summary>
            M4 = 4,
            /// <summary>
            /// 8通道
            /// </summary>
            M8 = 8,
        }


        ///// <summary>
        ///// Used to record the Y position. Each element corresponds to each Y.
        ///// </summary>
        private float[] curDistancesY = new float[8];

        /// <summary>
        /// 通道个数
        /// </summary>
        public ChannelNumberEnum ChannelNumber
        {
            get { return _channelNumber; }
            // Setting the count rebuilds the last IDs and the ID lists; any value other than M4
            // goes down the eight-channel branch of ResetID.
            set
            {
                _channelNumber = value;
                ResetID();
            }
        }
        /// <summary>
        /// Builds the ID lists from the default first IDs, so the group waits cover every channel
        /// before any setter has run.
        /// </summary>
        public SCDeviceMA()
        {
            // Field initialisers have already run, so this builds the lists from the defaults 11,
            // 21 and 31 with four channels: 11 to 14, 21 to 24 and 31 to 34.
            ResetID();
        }
        /// <summary>
        /// Each last ID becomes first plus three or plus seven, and each list is cleared and
        /// refilled with every ID from first to last inclusive; for example YFirst 11 with M8 gives
        /// YLast 18 and the list 11 to 18. Clearing first keeps IDs from an earlier range out of
        /// the waits.
        /// </summary>
        private void ResetID()
        {
            if (ChannelNumber == ChannelNumberEnum.M4)
            {
                _yLast = YFirst + 3;
                _zLast = ZFirst + 3;
                _sopaLast = SopaFirst + 3;
            }
            else
            {
                _yLast = YFirst + 7;
                _zLast = ZFirst + 7;
                _sopaLast = SopaFirst + 7;
            }

            nodeIDsY.Clear();
            for (int i = YFirst; i <= YLast; i++)
            {
                nodeIDsY.Add(i);
            }
            nodeIDsZ.Clear();
            for (int i = ZFirst; i <= ZLast; i++)
            {
                nodeIDsZ.Add(i);
            }
            nodeIDsSopa.Clear();
            for (int i = SopaFirst; i <= SopaLast; i++)
            {
                nodeIDsSopa.Add(i);
            }
        }
        /// <summary>
        /// The wait calls poll exactly these nodes, so they must stay in step with the first IDs
        /// and the channel count, which ResetID keeps.
        /// </summary>
        private List<int> nodeIDsY = new List<int>();
        private List<int> nodeIDsZ = new List<int>();
        private List<int> nodeIDsSopa = new List<int>();

        /// <summary>
        /// 目标Y轴ID[最后一个]
        /// </summary>
        public int YLast
        {
            get { return _yLast; }
        }
        /// <summary>
        /// 目标Z轴ID[最后一个]
        /// </summary>
        public int ZLast
        {
            get { return _zLast; }
        }
        /// <summary>
        /// 目标SOPA轴ID[最后一个]
        /// </summary>
        public int SopaLast
        {
            get { return _sopaLast; }
        }
        /// <summary>
        /// 目标Y轴ID
        /// </summary>
        public int YFirst
        {
            get { return _yFirst; }
            // Every first-ID setter rebuilds all three ranges through ResetID, so the last ID and
            // the waited list follow the new value at once.
            set
            {
                _yFirst = value;
                ResetID();
            }
        }
        /// <summary>
        /// 目标Z轴ID
        /// </summary>
        public int ZFirst
        {
            get { return _zFirst; }
            set
            {
                _zFirst = value;
                ResetID();
            }
        }
        /// <summary>
        /// 目标SOPA轴ID
        /// </summary>
        public int SopaFirst
        {
            get { return _sopaFirst; }
            set
            {
                _sopaFirst = value;
                ResetID();
            }
        }
        /// <summary>
        /// 各Y的偏移毫米数
        /// </summary>
        public float[] OffSetY
        {
            // Indexed by node ID minus YFirst and added to every Y target; InitAllArm also moves
            // each Y to this value after homing. The default eight zeros cover both channel
            // counts.
            get { return _offSetY; }
            set { _offSetY = value; }
        }
        /// <summary>
        /// 各Z的偏移毫米数
        /// </summary>
        public float[] OffSetZ
        {
            // Indexed by node ID minus ZFirst and added to the Z distance in MoveZByMult and
            // GetDitiByMult.
            get { return _offSetZ; }
            set { _offSetZ = value; }
        }
        float[] _offSetY = new float[8];
        float[] _offSetZ = new float[8];
        /// <summary>
        /// The default last IDs equal first plus three, matching the default four-channel count.
        /// </summary>
        int _yFirst = 11, _yLast = 14;
        int _zFirst = 21, _zLast = 24;
        int _sopaFirst = 31, _sopaLast = 34;

        ChannelNumberEnum _channelNumber = ChannelNumberEnum.M4;

        /// <summary>
        /// Used only by AspirateByMult: commanded volume = requested volume times ratio plus
        /// offset, so the defaults of 1 and 0 leave the volume unchanged.
        /// </summary>
        float[] sopaRatio = new float[] { 1, 1, 1, 1, 1, 1, 1, 1 };
        float[] sopaOffset = new float[8];

        /// <summary>
        /// 吸液比例
        /// </summary>
        public float[] SopaRatio
        {
            get { return sopaRatio; }
            set { sopaRatio = value; }
        }
        /// <summary>
        /// 吸液偏移
        /// </summary>
        public float[] SopaOffset
        {
            get { return sopaOffset; }
            set { sopaOffset = value; }
        }



        float[] evacuationGap = new float[8];
        /// <summary>
        /// 弃液间隔，,如果大于0，则上一次吸液的时候如果剩余液体小于该间隔，则把所有该次吸取的液体排出去
        /// </summary>
        [Obsolete("该属性已过时，不再使用")]
        public float[] EvacuationGap
        {
            get { return evacuationGap; }
            set { evacuationGap = value; }
        }

        /// <summary>
        /// 多通道移动到Y
        /// </summary>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="interval">固定间距</param>
        /// <returns></returns>
        public string MoveYByMult(float distance, float speed = 350f, float interval = 9f)
        {
            // The single spacing fills seven gaps, the number an eight-channel head needs; a
            // four-channel head reads only the first three.
            return MoveYByUnspaceMult(distance, speed, new float[] { interval, interval, interval, interval, interval, interval, interval });
        }
        /// <summary>
        /// 多通道移动到Y
        /// </summary>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="intervals">非均距间隔列表，个数=SCT数量-1，顺序为：第一个长针到第二个长针的间距，依次到最后一个SCT</param>
        /// <returns></returns>
        public string MoveYByUnspaceMult(float distance, float speed = 350f, float[] intervals = null)
        {
            // Null means 9 for every gap, which after the correction below adds no extra spacing.
            if (intervals == null) intervals = new float[] { 9f, 9f, 9f, 9f, 9f, 9f, 9f };
            // A copy is corrected below, so the caller's array keeps its values.
            intervals = (float[])intervals.Clone();
            //当值小于9mm的时候是固件计算出来的值，为了方便直接输入间距，所以没有大于9mm的时候自动修正为9mm
            for (int i = 0; i < intervals.Length; i++)
            {
                // With this clamp and the subtraction, a gap of 12 becomes 3 and a gap of 5
                // becomes 0, so only spacing beyond 9 mm is added to the targets.
                if (intervals[i] < 9)
                {
                    intervals[i] = 9;
                }
                intervals[i] -= 9;//减去固件主动增加的9mm距离
            }
            // Holds for each channel the summed extra gap between it and the last channel, built
            // backwards from the last, which gets 0. intervals needs at least channel count minus
            // one entries, or the index throws. Example with four channels and corrected gaps
            // {3,0,1}: diffs = {4,1,1,0}.
            float[] diffs = new float[8];
            float sum = 0;
            diffs[YLast - YFirst] = 0;
            for (int i = YLast - 1; i >= YFirst; i--)
            {
                sum += intervals[i - YFirst];
                diffs[i - YFirst] = sum;
            }

            string result = "";
            float[] targets = new float[8];
            List<int> ids = new List<int>();
            List<int> idsMovingBack = new List<int>();
            for (int i = YFirst; i <= YLast; i++)
            {
                // With distance 50, the diffs example above and zero offsets, the targets are 54,
                // 51, 51 and 50.
                float target = distance + diffs[i - YFirst] + OffSetY[i - YFirst];
                targets[i - YFirst] = target;

                // A target at or beyond the last recorded position goes in the first list, any
                // other in the second; a channel never moved through MoveY compares against 0.
                if (target - curDistancesY[i - YFirst] >= 0)
                {
                    ids.Add(i);
                }
                else
                {
                    idsMovingBack.Add(i);
                }
            }

            // Commands go to forward movers in ascending ID, then to backward movers in descending
            // ID. Example: IDs 11 to 14 recorded at {0,20,20,0}, all targeted to 10, are commanded
            // as 11, 14, 13, 12.
            idsMovingBack.Reverse();
            ids.AddRange(idsMovingBack);

            for (int i = 0; i < ids.Count; i++)
            {
                // MoveY is the override here, so each accepted target is recorded for the next
                // group move.
                result = MoveY(ids[i], targets[ids[i] - YFirst], speed);
                if (result != "") return result;
                Thread.Sleep(10);
            }
            // Uses the local poll, which stops all Y nodes on the first motor alarm and names each
            // failing node.
            result = WaitActionDoneByMult(nodeIDsY, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 多通道非匀距XY移动；先移动X再移动Y
        /// </summary>
        /// <param name="xNodeID">X轴节点ID</param>
        /// <param name="xDistance">X轴离原点的距离;单位：mm</param>
        /// <param name="yDistance">Y轴离原点的距离;单位：mm</param>
        /// <param name="xSpeed">X轴运行速度；mm/s</param>
        /// <param name="ySpeed">Y轴运行速度；mm/s</param>
        /// <param name="alarmSettings">X轴报警处理设置</param>     
        /// <param name="intervals">非均距间隔列表，个数=SCT数量-1，顺序为：第一个长针到第二个长针的间距，依次到最后一个SCT</param>
        /// <returns></returns>
        public string MoveXYUnspaceByMult(int xNodeID, float xDistance, float yDistance, float xSpeed = 100, float ySpeed = 350,
            float[] intervals = null, AlarmSettings alarmSettings = AlarmSettings.None)
        {
            if (intervals == null) intervals = new float[] { 9f, 9f, 9f, 9f, 9f, 9f, 9f };
            // A copy is corrected below, so the caller's array keeps its values.
            intervals = (float[])intervals.Clone();
            //当值小于9mm的时候是固件计算出来的值，为了方便直接输入间距，所以没有大于9mm的时候自动修正为9mm
            for (int i = 0; i < intervals.Length; i++)
            {
                if (intervals[i] < 9)
                {
                    intervals[i] = 9;
                }
                intervals[i] -= 9;//减去固件主动增加的9mm距离
            }
            // Same gap calculation as MoveYByUnspaceMult; the same length requirement applies.
            float[] diffs = new float[8];
            float sum = 0;
            diffs[YLast - YFirst] = 0;
            for (int i = YLast - 1; i >= YFirst; i--)
            {
                sum += intervals[i - YFirst];
                diffs[i - YFirst] = sum;
            }

            string result = "";
            float[] targets = new float[8];
            List<int> ids = new List<int>();
            List<int> idsMovingBack = new List<int>();
            for (int i = YFirst; i <= YLast; i++)
            {
                float target = yDistance + diffs[i - YFirst] + OffSetY[i - YFirst];
                targets[i - YFirst] = target;

                if (target - curDistancesY[i - YFirst] >= 0)
                {
                    ids.Add(i);
                }
                else
                {
                    idsMovingBack.Add(i);
                }
            }

            idsMovingBack.Reverse();
            ids.AddRange(idsMovingBack);

            //先移动X
            result = MoveX(xNodeID, xDistance, xSpeed, alarmSettings);
            // An X command error returns before any Y is commanded; X is not waited for here, so
            // the Y commands go out while X may still be moving.
            if (result != "") return result; 

            //再移动Y
            for (int i = 0; i < ids.Count; i++)
            {
                result = MoveY(ids[i], targets[ids[i] - YFirst], ySpeed);
                if (result != "") return result;
                Thread.Sleep(10);
            }

            // A copy of the shared Y list gets the X node, so one wait covers X and all Y without
            // changing nodeIDsY.
            List<int> nodeIDs = nodeIDsY.ToList();
            nodeIDs.Add(xNodeID);
            result = WaitActionDoneByMult(nodeIDs, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 多通道XY移动，先X后Y
        /// </summary>        
        /// <param name="xNodeID">X轴节点ID</param>
        /// <param name="xDistance">X轴离原点的距离;单位：mm</param>
        /// <param name="yDistance">Y轴离原点的距离;单位：mm</param>
        /// <param name="xSpeed">X轴运行速度；mm/s</param>
        /// <param name="ySpeed">Y轴运行速度；mm/s</param>
       /// <param name="interval">间距</param>
        /// <param name="alarmSettings">X轴报警处理设置</param>       
        public string MoveXYByMult(int xNodeID, float xDistance, float yDistance, float xSpeed = 100, float ySpeed = 350, float interval = 9f,
            AlarmSettings alarmSettings = AlarmSettings.None)
        {
            // The single spacing is spread into seven equal gaps as in MoveYByMult.
            return MoveXYUnspaceByMult(xNodeID, xDistance, yDistance, xSpeed, ySpeed, new float[] { interval, interval, interval, interval, interval, interval, interval }, alarmSettings);
        }

        /// <summary>
        /// 多通道移动到Z
        /// </summary>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public string MoveZByMult(float distance, float speed = 350f)
        {
            string result = "";
            for (int i = ZFirst; i <= ZLast; i++)
            {
                // Each Z gets the same distance plus its own offset; all commands are sent before
                // one wait on every Z node.
                result = MoveZ(i, distance + OffSetZ[i - ZFirst], speed, false, false);
                if (result != "") return result;
            }

            // This and the other non-Y group waits use the inherited WaitActionDone, not the local
            // poll, so alarm handling there follows the base class.
            result = WaitActionDone(nodeIDsZ, 10000);
            if (result != "") return result;
            return "";
        }
        /// <summary>
        /// 吸枪头
        /// </summary>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="GetMode">0->吸枪头方式，1->插枪头方式</param>
        /// <returns></returns>
        public string GetDitiByMult(float distance, float speed = 100f, int GetMode = 0)
        {
            string result = "";
            // GetMode 0 passes true as the sixth argument and returns without waiting for Z; any
            // other value passes false and waits up to 10 s for all Z nodes.
            if (GetMode == 0)
            {
                for (int i = ZFirst; i <= ZLast; i++)
                {
                    result = GetDiTi(i, distance + OffSetZ[i - ZFirst], 10, speed, false, true, false);
                    if (result != "") return result;
                }
            }
            else
            {
                for (int i = ZFirst; i <= ZLast; i++)
                {
                    result = GetDiTi(i, distance + OffSetZ[i - ZFirst], 10, speed, false, false, false);
                    if (result != "") return result;
                }
                result = WaitActionDone(nodeIDsZ, 10000);
                if (result != "") return result;
            }
            return "";
        }

        /// <summary>
        /// 多通道检测液面
        /// </summary>
        /// <param name="speedBymm"></param>
        /// <param name="liqSpeedBymm"></param>
        /// <param name="startBymm"></param>
        /// <param name="maxBymm"></param>
        /// <param name="sens"></param>
        /// <param name="type"></param>
        /// <param name="mode"></param>
        /// <param name="adpSuckSpeed"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string LiqDetByMult(float speedBymm, float liqSpeedBymm, float startBymm, float maxBymm, int sens, int type, int mode, int adpSuckSpeed = 300, int timeout = 0)
        {
            string result = "";
            for (int i = ZFirst; i <= ZLast; i++)
            {
                // A failure to send a command is returned at once. Z channel n is paired with SOPA
                // channel n through the ID offset.
                result = LiqDet(i, speedBymm, liqSpeedBymm, startBymm, maxBymm, sens, type, i - ZFirst + SopaFirst, adpSuckSpeed, mode, timeout);
                if (result != "") return result;
            }
            // A copy of the Z list is extended with the SOPA list, so the wait covers both members
            // of every pair without changing nodeIDsZ.
            List<int> ids = nodeIDsZ.ToList();
            ids.AddRange(nodeIDsSopa);
            result = WaitActionDone(ids, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 多通道吸液
        /// </summary>
        /// <param name="aspirationVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="ifFollowup"></param>
        /// <param name="ifCheck"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="ifMicroVol"></param>
        /// <returns></returns>
        public string AspirateByMult(float aspirationVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, bool ifFollowup = false, bool ifCheck = false,
            float followupSpeed = 10f, float followupDistance = 3f, bool ifMicroVol = false)
        {
            string result = "";
            for (int i = SopaFirst; i <= SopaLast; i++)
            {
                // Each channel's volume is corrected, e.g. 100 with ratio 1.02 and offset 0.5
                // becomes 102.5; the Z at the same position is passed as the paired axis.
                result = AspirateWithZ(i, aspirationVol * sopaRatio[i - SopaFirst] + sopaOffset[i - SopaFirst], speed, startSpeed, acceleration, i - SopaFirst + ZFirst,
                    ifFollowup, ifCheck, false, followupSpeed, followupDistance);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsSopa, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 多通道吐液
        /// </summary>
        /// <param name="dispenseVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <returns></returns>
        public string DispenseByMult(float dispenseVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float suckbackVol = 0,
            float suckMaxSpeed = 9000, float suckCutSpeed = 7000, bool ifFollowup = false, float followupSpeed = 10f, float followupDistance = 3f)
        {
            string result = "";
            for (int i = SopaFirst; i <= SopaLast; i++)
            {
                // Unlike aspiration, every channel dispenses the same dispenseVol with no ratio or
                // offset; the Z at the same position is passed as the paired axis.
                result = DispenseWithZ(i, dispenseVol, speed, startSpeed, acceleration, suckbackVol, suckMaxSpeed, suckCutSpeed, 30, false, 0, i - SopaFirst + ZFirst,
                    ifFollowup, followupSpeed, followupDistance);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsSopa, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 多通道弹出枪头
        /// </summary>
        /// <returns></returns>
        public string DropDitiByMult()
        {
            string result = "";
            for (int i = SopaFirst; i <= SopaLast; i++)
            {
                // Every SOPA node gets the command before one wait on the whole SOPA list.
                result = DropDiti(i);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsSopa, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 归零
        /// </summary>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="retention"></param>
        /// <returns></returns>
        public string SOPAResetByMult(float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float retention = 0)
        {
            string result = "";
            for (int i = SopaFirst; i <= SopaLast; i++)
            {
                // Resets each SOPA node in turn with the same parameters, then waits for all of
                // them.
                result = SOPAReset(i, speed, startSpeed, acceleration, retention);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsSopa, 10000);
            if (result != "") return result;
            return result;
        }

        /// <summary>
        /// 使能跟随
        /// </summary>
        /// <param name="enable"></param>
        /// <returns></returns>
        public virtual string EnableTrackByMult(bool enable)
        {
            //先开Y，再下Z，防止被卡。
            string result = "";
            // All Y nodes must finish before any Z is switched; an error in the Y stage returns
            // before Z is touched.
            for (int i = YFirst; i <= YLast; i++)
            {
                result = EnableTrack(i, enable);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsY, 10000);
            if (result != "") return result;
            for (int i = ZFirst; i <= ZLast; i++)
            {
                result = EnableTrack(i, enable);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsZ, 10000);
            if (result != "") return result;
            return "";
        }
        /// <summary>
        /// Same two-stage order and early returns as EnableTrackByMult, using the encoder variant
        /// of the per-axis call.
        /// </summary>
        public virtual string EnableTrackWithEncoderByMult(bool enable)
        {
            //先开Y，再下Z，防止被卡。
            string result = "";
            for (int i = YFirst; i <= YLast; i++)
            {
                result = EnableTrackWithEncoder(i, enable);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsY, 10000);
            if (result != "") return result;
            for (int i = ZFirst; i <= ZLast; i++)
            {
                result = EnableTrackWithEncoder(i, enable);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsZ, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// 多通道所有轴初始化
        /// </summary>
        /// <param name="speedY"></param>
        /// <param name="startSpeedY"></param>
        /// <param name="accelerationY"></param>
        /// <param name="startCurrentY"></param>
        /// <param name="holdCurrentY"></param>
        /// <param name="speedZ"></param>
        /// <param name="startSpeedZ"></param>
        /// <param name="accelerationZ"></param>
        /// <param name="startCurrentZ"></param>
        /// <param name="holdCurrentZ"></param>
        /// <param name="directionY"></param>
        /// <param name="directionZ"></param>
        /// <param name="toHomeModeY"></param>
        /// <param name="toHomeModeZ"></param>
        /// <returns></returns>
        public string InitAllArm(float speedY = 35, float startSpeedY = 50, float accelerationY = 30000, int startCurrentY = 120, int holdCurrentY = 60,
            float speedZ = 35, float startSpeedZ = 200, float accelerationZ = 50000, int startCurrentZ = 150, int holdCurrentZ = 20,
            int directionY = 1, int directionZ = 0, int toHomeModeY = 1, int toHomeModeZ = 1)
        {
            string result = "";
            // All Z axes are homed and waited for, up to 30 s, before any Y axis is commanded.
            for (int i = ZFirst; i <= ZLast; i++)
            {
                if (toHomeModeZ == 0)
                {
                    //轴向下走到原点，原点开关是一个枪头槽开关
                    result = InitZ(i, speedZ, startSpeedZ, accelerationZ, startCurrentZ,
                        holdCurrentZ, directionZ, false, true, false,64);
                }
                else
                {
                    //软件初始化模式
                    int speed = (int)Math.Round(speedZ / GetPerMM(AxisTypeEnum.Z, i), 0);//换算成圈/秒*100
                    int startSpeed = (int)Math.Round(startSpeedZ / GetPerMM(AxisTypeEnum.Z, i), 0);//换算成圈/秒*100
                    // The mm/s speeds are divided by this node's GetPerMM value before sending,
                    // e.g. 35 with a per-mm value of 0.5 gives 70.
                    result = InitDevice(i, speed, startSpeed, startSpeed, (int)accelerationZ, startCurrentZ,
                        startCurrentZ, holdCurrentZ, directionZ, false, true, false, false, startCurrentZ, 0, true, 64,0);
                }
                // Z errors come back prefixed with the node ID, e.g. "21:" followed by the text;
                // later Y errors are returned without a prefix.
                if (result != "") return string.Format("{0}:{1}", i, result);
            }
            result = WaitActionDone(nodeIDsZ, 30000);
            if (result != "") return result;

            // Software Y homing first sends each Y a raw command built from directionY and a start
            // current that falls by 10 per channel: 200, 190, 180, 170 for four channels, down to
            // 130 for eight. The result of each send and wait is not checked.
            if (toHomeModeY == 1)
            {
                //软件初始化模式，电机会往一个方向依次运动，直到无法移动，作为原点
                int startCurrent = 200;
                for (int i = YFirst; i <= YLast; i++)
                {
                    result = SendCommandStrings(i, string.Format("d{0}]2H100A{1}E", directionY, startCurrent));
                    WaitActionDone(i, 10000);

                    startCurrent -= 10;
                }
            }
            // Y axes are homed from the last ID down to the first, 50 ms apart.
            for (int i = YLast; i >= YFirst; i--)
            {
                if (toHomeModeY == 0)
                {
                    //轴向下走到原点，原点开关是一个枪头槽开关
                    result = InitY(i, speedY,  startSpeedY, accelerationY, startCurrentY,
                        holdCurrentY, directionY, false, 60, true, false,64);
                }
                else
                {
                   
                    //软件初始化模式
                    int speed = (int)Math.Round(speedY / GetPerMM(AxisTypeEnum.Y, i), 0);//换算成圈/秒*100
                    int startSpeed = (int)Math.Round(startSpeedY / GetPerMM(AxisTypeEnum.Y, i), 0);//换算成圈/秒*100
                    result = InitDevice(i, speed, startSpeed, startSpeed, (int)accelerationY, startCurrentY,
                        startCurrentY, holdCurrentY, directionY, false, true, false, false, 0, 0, true,64,0);
                }
                if (result != "") return result;
                System.Threading.Thread.Sleep(50);
            }
            // After the alarm-aware wait, all recorded Y positions are reset to 0, so the next
            // group move compares against home.
            result = WaitActionDoneByMult(nodeIDsY, 10000);
            if (result != "") return result;
            for (int i = YFirst; i <= YLast; i++)
            {
                curDistancesY[i - YFirst] = 0;
            }

            Thread.Sleep(300);

            for (int i = YFirst; i <= YLast; i++)
            {
                // Each Y then moves to its offset at 250 through the override, so curDistancesY
                // ends equal to the offsets.
                result = MoveY(i, OffSetY[i - YFirst], 250);
                if (result != "") return result;
                Thread.Sleep(10);
            }
            result = WaitActionDone(nodeIDsY, 10000);
            if (result != "") return result;
            return result;
        }

        /// <summary>
        /// 多通道SOPA轴所有设备初始化
        /// </summary>
        /// <param name="maxVolume"></param>
        /// <returns></returns>
        public string InitAllSOPA(float maxVolume = 1000)
        {
            string result = "";
            for (int i = SopaFirst; i <= SopaLast; i++)
            {
                // Each SOPA node is initialised with the same maxVolume, then one wait covers the
                // whole list.
                result = InitSOPA(i, maxVolume);
                if (result != "") return result;
            }
            result = WaitActionDone(nodeIDsSopa, 10000);
            if (result != "") return result;
            return "";
        }

        /// <summary>
        /// A move is recorded only when the base call succeeds and the node lies in the Y range;
        /// other IDs and failed commands leave curDistancesY unchanged.
        /// </summary>
        public override string MoveY(int nodeID, float distance, float speed = 250)
        {
            string result = base.MoveY(nodeID, distance, speed);
            if (result == "")
            {
                if (nodeID >= YFirst && nodeID <= YLast)
                    curDistancesY[nodeID - YFirst] = distance;
            }
            return result;
        }


        /// <summary>
        /// 循环等待电机都结束运动
        /// 只要同步轴内任意一个超时就会报错
        /// </summary>
        /// <param name="nodeIDs"></param>
        ///  <param name="timeout">单位：ms</param>
        /// <returns></returns>
        private string WaitActionDoneByMult(List<int> nodeIDs, int timeout = 10000)
        {
            // In debug mode no node is polled: the method pauses 100 ms and reports success.
            if (IfDebug)
            {
                Thread.Sleep(100);
                return "";
            }
            else
            {
                string listErrorCode = "";
                bool ifstopped = false;  //某个轴报警运行之后，同步轴是否停止运动          急停报警应该先停止，走本枪头流程               
                while (timeout > 0)
                {
                    // Each pass rebuilds the count and the error text from scratch, so the result
                    // reflects only the latest pass.
                    int nCount = 0;
                    listErrorCode = "";
                    for (int i = 0; i < nodeIDs.Count; i++)
                    {
                        bool actionDone = false;
                        lock (bActionDone)
                        {
                            // A node with no entry counts as not done.
                            actionDone = bActionDone.ContainsKey(nodeIDs[i]) && bActionDone[nodeIDs[i]];
                        }
                        if (actionDone)
                        {
                            //检测电机是否报警
                            bool iserr;
                            int err = 0;
                            lock (iErrCode)
                            {
                                if (iErrCode.ContainsKey(nodeIDs[i]))
                                {
                                    err = iErrCode[nodeIDs[i]];
                                    iserr = err != 0;
                                }
                                else
                                    iserr = false;
                            }
                            // A done node counts toward completion whether or not it reports an
                            // error.
                            nCount++;
                            if (iserr)
                            {
                                //因为Claw和SOCA_Z都归类到Motor中，所以需要判断是不是Claw，是的话进行类型转换
                                e_MotorErrorCode errorCode = (e_MotorErrorCode)err;
                                // The code is read as a motor code for the checks below and
                                // labelled by device type; a type not listed adds no text, so its
                                // node counts as done without an error.
                                switch (GetDeviceType(nodeIDs[i]))
                                {
                                    // Motor alarms other than liquid detection are reported, and
                                    // on the first one only, Stop is sent to every node in the
                                    // group; later alarms are reported without another stop.
                                    case DeviceTypeEnum.Motor:
                                        if (errorCode != e_MotorErrorCode.ERRCODE_LIQ_DET)//排除液面检测报警
                                        {
                                            listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_MotorErrorCode)err);
                                            if (!ifstopped)
                                            {
                                                Stop(nodeIDs);
                                                ifstopped = true;  //只报错一次，终止正在运动的轴
                                            }
                                        }
                                        break;

                                    // ADP codes are reported under the ADP error names and do not
                                    // stop the group.
                                    case DeviceTypeEnum.ADP:
                                        listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_ADPSOCONErrorCode)err);
                                        break;
                                    case DeviceTypeEnum.Claw:
                                        if (errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET)
                                        {
                                            listErrorCode += string.Format("{0}:{1},", nodeIDs[i], e_ClampErrorCode.ERRCODE_CLAMP_FAILED);//将夹爪液面检测报警改为夹紧失败
                                        }
                                        else if (errorCode == e_MotorErrorCode.ERRCODE_CMD_FAILED)
                                        {
                                            listErrorCode += string.Format("{0}:{1},", nodeIDs[i], e_ClampErrorCode.ERRCODE_RELEASE_FAILED);//将夹爪命令失败报警改为松开失败
                                        }
                                        else
                                        {
                                            listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_MotorErrorCode)err);
                                        }
                                        break;
                                    case DeviceTypeEnum.SOCA:
                                        // The sub-device type picks which error names label the
                                        // code; a Z-axis liquid-detection alarm is left out of the
                                        // report.
                                        switch (subDeviceType[nodeIDs[i]])
                                        {
                                            case eSubDeviceType.ZAxis:
                                                if (errorCode != e_MotorErrorCode.ERRCODE_LIQ_DET)
                                                {
                                                    listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_MotorErrorCode)err);
                                                }
                                                break;
                                            case eSubDeviceType.ADP_JALNELIO:
                                                listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_ADPSOCONErrorCode)err);
                                                break;
                                            case eSubDeviceType.ADP_Tecan:
                                            case eSubDeviceType.ADP_Hamilton:
                                                listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_ADPErrorCode)err);
                                                break;
                                            default:
                                                listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_SOCAErrCode)err);
                                                break;
                                        }
                                        break;
                                    case DeviceTypeEnum.SyringePump:
                                        listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_SyringePumpErrorCode)err);
                                        break;
                                }
                            }
                        }
                    }
                    // Returns once every node is done: empty when nothing was reported, otherwise
                    // entries in the form "id:code," one per reported node.
                    if (nCount == nodeIDs.Count) return listErrorCode;

                    // The budget drops by 5 per pass while each pass sleeps 5 ms plus its polling
                    // time, so the real wait is at least timeout ms.
                    timeout -= 5;
                    Thread.Sleep(5);
                }
                // On timeout, every node that is not done is reported, including a node with no
                // entry at all.
                for (int i = 0; i < nodeIDs.Count; i++)
                {
                    lock (bActionDone)
                    {
                        if (!bActionDone.ContainsKey(nodeIDs[i]) || bActionDone[nodeIDs[i]] == false)
                        {
                            listErrorCode += string.Format("{0}:time out,", nodeIDs[i]);
                        }
                    }
                }
                // The text, alarms from the last pass followed by the "id:time out," entries, is
                // logged at error level and then returned.
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, listErrorCode);
                return listErrorCode;
            }
        }
    }
}
