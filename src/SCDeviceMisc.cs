/*
 * Resolves the step factor and travel limit for a node, raises the data and heartbeat events from
 * thread arguments, and builds the SOCA command strings for ADP pumps with their Z axes. In these
 * strings Z-axis parts follow /1, pump parts follow /2, and /3 parts carry timeouts, stop and
 * queries; combined pump-and-Z actions are wrapped in parentheses after a leading 1, and queries
 * start with 0. Most getters send a Q string, wait up to 10000 ms and read
 * ResponseQueryValue[nodeID], parsing it when it is not empty. zStartCurrent, set by the init
 * methods, is the current that the torque-limited moves restore afterwards.
 */
using System;
using JALNELIO.Utility;
using static JALNELIO.API.CAN_Bootloader;
namespace JALNELIO.API
{
    public partial class SCDevice
    {
        /// <summary>
        /// 获取转换系数
        /// </summary>
        /// <param name="axisType"></param>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetPerMM(AxisTypeEnum axisType, int nodeID)
        {
            // A per-node factor takes precedence for any axis; otherwise the axis factor is used,
            // and 1 for Other, so values pass through unscaled.
            if (PerMMByID.ContainsKey(nodeID))
            {
                return PerMMByID[nodeID];
            }
            else
            {
                switch (axisType)
                {
                    case AxisTypeEnum.X:
                        return PerMMX;
                    case AxisTypeEnum.Y:
                        return PerMMY;
                    case AxisTypeEnum.Z:
                        return PerMMZ;
                    default:
                        return 1;
                }
            }
        }
        /// <summary>
        /// 获取最大行程（行程大于ID对应的值时，失败，主要用于X,Y,Z三轴）
        /// </summary>
        /// <param name="axisType"></param>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetMaxTrip(AxisTypeEnum axisType, int nodeID)
        {
            // A per-node limit takes precedence; otherwise the axis limit is used, and 0 for
            // Other, which every caller treats as no limit.
            if (maxTrip.ContainsKey(nodeID))
            {
                return maxTrip[nodeID];
            }
            else
            {
                switch (axisType)
                {
                    case AxisTypeEnum.X:
                        return MaxTripX;
                    case AxisTypeEnum.Y:
                        return MaxTripY;
                    case AxisTypeEnum.Z:
                        return MaxTripZ;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// 引发SDataRecived事件
        /// </summary>
        /// <param name="obj"></param>
        private void RaiseSDataRecivedEvent(object obj)
        {
            // Expects one object[] holding node ID, data, last-frame flag and data type in that
            // order, passed as a thread start argument; any other layout throws a cast or index
            // exception.
            var datas = (object[])obj;
            var nodeID=(int)datas[0];
            var data=datas[1];
            var isLastFrame=(bool)datas[2];
            var sDataType=(SDataType)datas[3];
            SDataRecived?.Invoke(nodeID, data, isLastFrame, sDataType);
        }
        /// <summary>
        /// 引发心跳事件
        /// </summary>
        /// <param name="obj"></param>
        private void RaiseHeartbeatEvent(object obj)
        {
            Heartbeat?.Invoke((int)obj);
        }

        /// <summary>
        /// 获取ADP的版本
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetADPVersionSOCA(int nodeID)
        {
            // Non-SOCA nodes get "" without a query. The wait uses the default 10000 ms budget.
            if (!protoSOCA.Contains(nodeID)) return "";
            string ReturnString;
            int SOCAVersion = 0;
            ReturnString = SendCommandStringsBySOCA(nodeID, string.Format("0/3SCfly2V"), false, false);
            if (ReturnString != "") return ReturnString;
            ReturnString = WaitActionDone(nodeID);
            if (ReturnString != "") return ReturnString;
            // If the reply starts with V, the following bytes are read as one big-endian number:
            // with dataLen 3 and bytes V, 0x01, 0x02 the shifts are 8 and 0, giving 258. Any other
            // first byte leaves the version at 0, returned as "0".
            if (sResponseQueryData.uData != null && sResponseQueryData.uData[nodeID][0] == 'V')
            {
                for (int i = 0; i < sResponseQueryData.dataLen[nodeID] - 1; ++i)
                {
                    SOCAVersion += sResponseQueryData.uData[nodeID][1 + i] << (8 * (sResponseQueryData.dataLen[nodeID] - i - 2));
                }
            }
            ReturnString = SOCAVersion.ToString();
            return ReturnString;
        }

        /// <summary>
        /// 获取ADP的MAC地址
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetADPMACSOCA(int nodeID)
        {
            string ReturnString = "";
            // There is no protoSOCA check, so any node ID is queried. A reply starting with n
            // yields its remaining bytes as uppercase hex with no separators, so 0x0A, 0xB1 gives
            // "0AB1"; otherwise "" is returned.
            ReturnString = SendCommandStringsBySOCA(nodeID, string.Format("0/3SCfly2Q8"), false, false);
            if (ReturnString != "") return ReturnString;
            ReturnString = WaitActionDone(nodeID);
            if (ReturnString != "") return ReturnString;
            if (sResponseQueryData.uData != null && sResponseQueryData.uData[nodeID][0] == 'n')
            {
                byte[] mac = new byte[sResponseQueryData.dataLen[nodeID] - 1];
                for (int i = 0; i < sResponseQueryData.dataLen[nodeID] - 1; ++i)
                {
                    mac[i] = sResponseQueryData.uData[nodeID][1 + i];
                }
                ReturnString = BitConverter.ToString(mac, 0).Replace("-", string.Empty).ToUpper();
            }
            return ReturnString;
        }

        #region SOCA协议

        /// <summary>
        /// SOCA吸液
        /// </summary>
        public string AspirateSOCA(int nodeID, float aspirationVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, bool ifFollowup = false, bool ifCheck = false, bool ifMicroVol = false, float followupSpeed = 10, float followupDistance = 3, float maxDistance = 0, int timeout = 0, float evacuationGap = 0, int suckMixTimes = 0, int suckMixSpeed = 5000, float suckMixVol = 100, float stopSpeed = 0)
        {
            // Refused with ERRCODE_INAPPLICABLE unless the node is registered as SOCA.
            if (!protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            if (stopSpeed == 0) stopSpeed = startSpeed;
            if (ifFollowup)
            {
                // The follow distance uses the PerMMZ field, not GetPerMM, so 3 mm gives 31 steps.
                // With maxDistance set, it is capped against the absolute Z position from
                // QueryValueZ: 100 mm is 1050 steps, so at 1040 the follow becomes 10, and past
                // the limit it becomes 0.
                int followDistanceByStep = (int)Math.Round(followupDistance / PerMMZ);
                if (maxDistance != 0)
                {
                    int maxDistanceByStep = (int)Math.Round(maxDistance / PerMMZ);
                    int posZ = Math.Abs(QueryValueZ(nodeID));
                    followDistanceByStep = Math.Min(followDistanceByStep, maxDistanceByStep - posZ);
                    if (followDistanceByStep < 0) followDistanceByStep = 0;
                }
                int followSpeedByStep = (int)Math.Round(followupSpeed / PerMMZ);
                // With follow-up, the timeout, pump part and Z part sit inside one pair of
                // parentheses and no suck-mix part is included. Without follow-up there are no
                // parentheses, and the mix strokes come before the main speed.
                return SendCommandStringsBySOCA(nodeID, string.Format("1({0}/2a{1}s{2}b{3}c{4}f{5}P{6:0.000}f0E/1s{7}R{8}E)",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, speed, startSpeed, stopSpeed,
                                                                      ifCheck ? 1 : 0, aspirationVol, followSpeedByStep, followDistanceByStep), false, false);
            }
            else
            {
                return SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}b{2}c{3}{4}s{5}f{6}P{7:0.000}f0E",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, startSpeed, stopSpeed,
                                                                      GetSuckMixCmd(suckMixTimes, suckMixSpeed, suckMixVol), speed, ifCheck ? 1 : 0, aspirationVol), false, false);
            }
        }

        /// <summary>
        /// SOCA吸液，跟随时Z轴使用力矩电流
        /// </summary>
        public string AspirateSOCAWithMoment(int nodeID, float aspirationVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, bool ifFollowup = false, bool ifCheck = false, bool ifMicroVol = false, float followupSpeed = 10, float followupDistance = 3, float maxDistance = 0, int timeout = 0, float evacuationGap = 0, int momentCurrent = 40, float stopSpeed = 0)
        {
            if (!protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            if (stopSpeed == 0) stopSpeed = startSpeed;
            if (ifFollowup)
            {
                int followDistanceByStep = (int)Math.Round(followupDistance / PerMMZ);
                if (maxDistance != 0)
                {
                    int maxDistanceByStep = (int)Math.Round(maxDistance / PerMMZ);
                    int posZ = Math.Abs(QueryValueZ(nodeID));
                    followDistanceByStep = Math.Min(followDistanceByStep, maxDistanceByStep - posZ);
                    if (followDistanceByStep < 0) followDistanceByStep = 0;
                }
                int followSpeedByStep = (int)Math.Round(followupSpeed / PerMMZ);
                // The Z part lowers > and = to momentCurrent for the follow move and then sets
                // both to zStartCurrent. With the defaults and no init call yet, it reads
                // >40=40s105R31>100=100.
                return SendCommandStringsBySOCA(nodeID, string.Format("1({0}/2a{1}s{2}b{3}c{4}f{5}P{6:0.000}f0E/1>{7}={8}s{9}R{10}>{11}={12}E)",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, speed, startSpeed, stopSpeed,
                                                                      ifCheck ? 1 : 0, aspirationVol, momentCurrent, momentCurrent, followSpeedByStep, followDistanceByStep,
                                                                      zStartCurrent, zStartCurrent), false, false);
            }
            else
            {
                // Without follow-up this is the plain aspirate, with no suck-mix part and no
                // current change.
                return SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}s{2}b{3}c{4}f{5}P{6:0.000}f0E",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, speed, startSpeed, stopSpeed,
                                                                      ifCheck ? 1 : 0, aspirationVol), false, false);
            }
        }

        /// <summary>
        /// SOCA排液
        /// </summary>
        public string DispenseSOCA(int nodeID, float dispenseVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float suckbackVol = 0, float suckMaxSpeed = 9000, float suckCutSpeed = 7000, int suckViscosity = 30, bool ifFollowup = false, float followupSpeed = 10, float followupDistance = 3, int timeout = 0, int suckMixTimes = 0, int suckMixSpeed = 5000, float suckMixVol = 100, float stopSpeed = 0)
        {
            if (!protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            if (stopSpeed == 0) stopSpeed = startSpeed;
            // Suck-back works as in DispenseWithZ: the pump dispenses the dispense plus suck-back
            // volume and then draws the suck-back volume back in.
            string suckbackCmd = suckbackVol > 0 ? string.Format("a500000b{0}c{1}s{2}]{3}P{4}", suckCutSpeed, suckCutSpeed, suckMaxSpeed, suckViscosity, suckbackVol) : "";
            if (ifFollowup)
            {
                int followDistanceByStep = (int)Math.Round(followupDistance / PerMMZ);
                int followSpeedByStep = (int)Math.Round(followupSpeed / PerMMZ);
                // Here the timeout comes before the parentheses, and the Z follow is a negative
                // relative move, R-31 for 3 mm.
                return SendCommandStringsBySOCA(nodeID, string.Format("1{0}(/2a{1}s{2}b{3}c{4}D{5}{6}E/1s{7}R{8}E)",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, speed, startSpeed, stopSpeed,
                                                                      Math.Round(dispenseVol + suckbackVol, 3), suckbackCmd, followSpeedByStep, -followDistanceByStep), false, false);
            }
            else
            {
                return SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}s{2}b{3}c{4}D{5}{6}{7}E",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, speed, startSpeed, stopSpeed,
                                                                      Math.Round(dispenseVol + suckbackVol, 3), suckbackCmd, GetSuckMixCmd(suckMixTimes, suckMixSpeed, suckMixVol)), false, false);
            }
        }

        /// <summary>
        /// SOCA混匀
        /// </summary>
        public string SuckMixSOCA(int nodeID, int suckMixTimes = 1, float suckMixVol = 100, int aspStartSpeed = 2000, int aspMaxSpeed = 5000, int aspAcceleration = 300000, int aspFollowSpeed = 10, int dispStartSpeed = 2000, int dispMaxSpeed = 5000, int dispAcceleration = 300000, int dispFollowSpeed = 10, bool ifFollow = false, float followDistance = 3, float maxDistance = 0)
        {
            // One node carries both pump and Z, so each wait is on that node alone. The default
            // followDistance is 3 here, where SuckMix defaults to 0. Zero or fewer rounds return
            // success with nothing sent.
            if (suckMixTimes <= 0) return "";
            string result = "";
            for (int i = 0; i < suckMixTimes; i++)
            {
                result = AspirateSOCA(nodeID, suckMixVol, aspMaxSpeed, aspStartSpeed, aspAcceleration, ifFollow, false, false, aspFollowSpeed, followDistance, maxDistance);
                if (result != "") return result;
                result = WaitActionDone(nodeID, 10000);
                if (result != "") return result;
                result = DispenseSOCA(nodeID, suckMixVol, dispMaxSpeed, dispStartSpeed, dispAcceleration, 0, 0, 0, 0, ifFollow, dispFollowSpeed, followDistance);
                if (result != "") return result;
                result = WaitActionDone(nodeID, 10000);
                if (result != "") return result;
            }
            return "";
        }

        /// <summary>
        /// SOCA初始化（ADP与Z轴）
        /// </summary>
        public string InitSOCA(int nodeID, float maxVolume = 1000, float speedBymm = 35, float speedStartBymm = 20, float acceleration = 30000, int startCurrent = 100, int holdCurrent = 40)
        {
            if (!protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            // Volumes below 10 are raised to 10. zStartCurrent is set before the send, so it
            // changes even if the send fails; an init with startCurrent 120 makes later
            // torque-limited moves restore >120=120.
            if (maxVolume < 10) maxVolume = 10;
            int speedByStep = (int)Math.Round(speedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int speedStartByStep = (int)Math.Round(speedStartBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            zStartCurrent = startCurrent;
            // One grouped command: /3T15, the pump part C with the volume and HE, then the Z part
            // with J50, speeds, currents and d0 before homing with H. The converted start speed
            // fills both b and c.
            return SendCommandStringsBySOCA(nodeID, string.Format("1(/3T15/2C{0}HE1/1J50b{1}c{2}a{3}>{4}={5}<{6}d0H{7}E)",
                                                                  maxVolume, speedStartByStep, speedStartByStep, acceleration, startCurrent, startCurrent, holdCurrent, speedByStep), false, false);
        }

        /// <summary>
        /// SOCA液面探测
        /// </summary>
        public string LiqDetSOCA(int nodeID, float startPos, float maxPos, e_LiqDetType pcd = e_LiqDetType.pLLD, float mmSpeedDet = 20, int liqDetSens = 5, int adpSuckSpeed = 200, int timeout = 10, bool silence = false, e_LIQMode liqMode = e_LIQMode.LIQMode_suction)
        {
            if (!protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            // Z values use GetPerMM. With 0.09525, the fast approach at conf.MaxSpeedBymm 500
            // becomes 5249 steps and a detection speed of 20 becomes 210.
            int posStartStep = (int)Math.Round(startPos / GetPerMM(AxisTypeEnum.Z, nodeID));
            int posMaxStep = (int)Math.Round(maxPos / GetPerMM(AxisTypeEnum.Z, nodeID));
            int maxSpeedByStep = (int)Math.Round(conf.MaxSpeedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int detSpeedByStep = (int)Math.Round(mmSpeedDet / GetPerMM(AxisTypeEnum.Z, nodeID));
            // A timeout of 1 or less becomes 10 seconds. It is sent as /3T, and to the pump after
            // # as one second less in milliseconds, so 10 gives T10 and #9000.
            if (timeout <= 1) timeout = 10;
            // The Z part moves to the start with fixed b50c50a60000, sets F1, moves at detection
            // speed toward maxPos and sets F0. The pump part carries the silence flag, the
            // timeout, the suction speed, then the detection type, mode and sensitivity as
            // integers.
            return SendCommandStringsBySOCA(nodeID, string.Format("1(/3T{0}/1b50c50a60000s{1}A{2}F1s{3}A{4}F0E/2G{5}#{6}k{7}m{8}G{9}L{10}E)",
                                                                  timeout, maxSpeedByStep, posStartStep, detSpeedByStep, posMaxStep, silence ? "1" : "0",
                                                                  (timeout - 1) * 1000, adpSuckSpeed, (int)pcd, (int)liqMode, liqDetSens), false, false);
        }

        /// <summary>
        /// SOCA液面探测，探测时Z轴使用力矩电流
        /// </summary>
        public string LiqDetSOCAWithMoment(int nodeID, float startPos, float maxPos, e_LiqDetType pcd = e_LiqDetType.pLLD, float mmSpeedDet = 20, int liqDetSens = 5, int adpSuckSpeed = 200, int timeout = 10, bool silence = false, e_LIQMode liqMode = e_LIQMode.LIQMode_suction, int momentCurrent = 40)
        {
            if (!protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            int posStartStep = (int)Math.Round(startPos / GetPerMM(AxisTypeEnum.Z, nodeID));
            int posMaxStep = (int)Math.Round(maxPos / GetPerMM(AxisTypeEnum.Z, nodeID));
            int maxSpeedByStep = (int)Math.Round(conf.MaxSpeedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int detSpeedByStep = (int)Math.Round(mmSpeedDet / GetPerMM(AxisTypeEnum.Z, nodeID));
            if (timeout <= 1) timeout = 10;
            // As LiqDetSOCA, but the detection move runs with > and = at momentCurrent, and both
            // are set back to zStartCurrent before F0.
            return SendCommandStringsBySOCA(nodeID, string.Format("1(/3T{0}/1b50c50a60000s{1}A{2}F1>{3}={4}s{5}A{6}>{7}={8}F0E/2G{9}#{10}k{11}m{12}G{13}L{14}E)",
                                                                  timeout, maxSpeedByStep, posStartStep, momentCurrent, momentCurrent, detSpeedByStep, posMaxStep,
                                                                  zStartCurrent, zStartCurrent, silence ? "1" : "0", (timeout - 1) * 1000, adpSuckSpeed,
                                                                  (int)pcd, (int)liqMode, liqDetSens), false, false);
        }

        /// <summary>
        /// 停止SOCA的Z轴
        /// </summary>
        public string StopZSOCA(int nodeID)
        {
            // A bare /3 command with no grouping; the result is that of the send alone.
            return SendCommandStringsBySOCA(nodeID, "0/3S", false, false);
        }

        /// <summary>
        /// 检查SOCA节点是否应答
        /// </summary>
        public int CheckNodeSOCA(int nodeID)
        {
            if (IfDebug) return 0;
            // Sends an empty SOCA command and waits 80 ms, eight 10 ms checks, for an ACK,
            // returning the ACK value or 0. Node IDs of 0 or less, and debug mode, return 0
            // without sending.
            if (nodeID <= 0) return 0;
            SendCommandStringsBySOCA(nodeID, "", false, false);
            int result = WaitACK(nodeID, 80);
            return result;
        }

        /// <summary>
        /// SOCA查询
        /// </summary>
        public string QueryValueSOCA(int nodeID, string strCmd)
        {
            // Returns the error name when the send or the wait fails, otherwise the stored reply
            // text; debug mode returns "0".
            if (IfDebug) return "0";
            string result = SendCommandStringsBySOCA(nodeID, strCmd, false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            if (result != "") return result;
            return (string)ResponseQueryValue[nodeID];
        }

        private string ADPResetSOCA(int nodeID, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float retention = 0, bool ifFollowup = false, float followupSpeed = 10, float followupDistance = 3, int timeout = 0)
        {
            // The pump moves to the absolute retention position with startSpeed used for both b
            // and c. With ifFollowup, the Z part in the same group makes a negative relative move.
            if (ifFollowup)
            {
                int followDistanceByStep = (int)Math.Round(followupDistance / PerMMZ);
                int followSpeedByStep = (int)Math.Round(followupSpeed / PerMMZ);
                return SendCommandStringsBySOCA(nodeID, string.Format("1({0}/2a{1}s{2}b{3}c{4}A{5}E/1s{6}R{7}E)",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, (int)speed, (int)startSpeed,
                                                                      (int)startSpeed, retention, followSpeedByStep, -followDistanceByStep), false, false);
            }
            else
            {
                return SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}s{2}b{3}c{4}A{5}E",
                                                                      timeout > 0 ? string.Format("/3T{0}", timeout) : "", acceleration, (int)speed, (int)startSpeed,
                                                                      (int)startSpeed, retention), false, false);
            }
        }

        private string DropDitiSOCA(int nodeID)
        {
            // Sends R to the /2 part of the node.
            return SendCommandStringsBySOCA(nodeID, "1/2RE", false, false);
        }

        private string EnableTrackZSOCA(int nodeID, bool enable)
        {
            // The Y flag goes to the /1 part.
            return SendCommandStringsBySOCA(nodeID, string.Format("1/1Y{0}E", enable ? 1 : 0), false, false);
        }

        private string EnableTrackWithEncoderSOCA(int nodeID, bool enable)
        {
            return SendCommandStringsBySOCA(nodeID, string.Format("1/1Y{0}K{1}E", enable ? 1 : 0, enable ? 1 : 0), false, false);
        }

        private int GetADPBlockThrSOCA(int nodeID)
        {
            int result = 0;
            // The wait result is not checked; the value read is the node's current entry in
            // ResponseQueryValue, and an empty entry gives 0.
            SendCommandStringsBySOCA(nodeID, "0/3Qs31", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private float GetADPCalOffsetSOCA(int nodeID)
        {
            float result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qstr33", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                // Replies to str queries carry one leading character that is dropped before
                // parsing, so a six-character reply keeps its last five.
                value = value.Substring(1, value.Length - 1);
                result = float.Parse(value);
            }
            return result;
        }

        private float GetADPCalRatioSOCA(int nodeID)
        {
            float result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qstr29", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                value = value.Substring(1, value.Length - 1);
                result = float.Parse(value);
            }
            return result;
        }

        private int GetADPEmptyThrSOCA(int nodeID)
        {
            int result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qs30", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private int GetADPFoamThrSOCA(int nodeID)
        {
            int result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qs32", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private int GetADPPressureLowerSOCA(int nodeID)
        {
            int result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qs59", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private int GetADPPressureUpperSOCA(int nodeID)
        {
            int result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qs60", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private float GetAspirationVolumeSOCA(int nodeID)
        {
            float result = 0;
            // Parsed as a float, unlike the threshold getters, which parse an int.
            SendCommandStringsBySOCA(nodeID, "0/3Qs64", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = float.Parse(value);
            }
            return result;
        }

        private int GetADPDispEmptyThrSOCA(int nodeID)
        {
            int result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qs40", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private int GetADPDispBlockThrSOCA(int nodeID)
        {
            int result = 0;
            SendCommandStringsBySOCA(nodeID, "0/3Qs41", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value);
            }
            return result;
        }

        private string GetAntiDrippingSuckVolSOCA(int nodeID)
        {
            // The anti-drip getters return the reply text as is, without parsing.
            SendCommandStringsBySOCA(nodeID, "0/3Qs54", false, false);
            WaitActionDone(nodeID, 10000);
            string result = (string)ResponseQueryValue[nodeID];
            return result;
        }

        private string GetAntiDrippingThrSOCA(int nodeID)
        {
            SendCommandStringsBySOCA(nodeID, "0/3Qs53", false, false);
            WaitActionDone(nodeID, 10000);
            string result = (string)ResponseQueryValue[nodeID];
            return result;
        }

        private bool GetAntiDrippingSOCA(int nodeID)
        {
            SendCommandStringsBySOCA(nodeID, "0/3Qs24", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            // Bit 2 holds the anti-drip switch, as in SetAntiDrippingSOCA. An empty reply gives
            // false.
            return value != "" && ((int.Parse(value) >> 2) & 1) == 1;
        }

        private string GetAntiDrippingSampleTimeSOCA(int nodeID)
        {
            SendCommandStringsBySOCA(nodeID, "0/3Qs55", false, false);
            WaitActionDone(nodeID, 10000);
            string result = (string)ResponseQueryValue[nodeID];
            return result;
        }

        private string GetDiTiSOCA(int nodeID, float tipPos, float tipPosLeave = 10, float speed = 100, bool bCheck = true, bool bWait = true, bool syncEncoder = true)
        {
            string result = "";
            // Same two moves as GetDiTi, in the /1 part. The tip check here queries the same node,
            // not a separate pump ID.
            int speedByStep = (int)Math.Round(speed / GetPerMM(AxisTypeEnum.Z, nodeID));
            int posByStep = (int)Math.Round(tipPos / GetPerMM(AxisTypeEnum.Z, nodeID));
            int posGapByStep = (int)Math.Round((tipPos - tipPosLeave) / GetPerMM(AxisTypeEnum.Z, nodeID));
            result = SendCommandStringsBySOCA(nodeID, string.Format("1/1O{0}K0s{1}A{2}{3}O0K{4}E", syncEncoder ? "1" : "0", speedByStep, posByStep,
                                                                    tipPosLeave != 0 ? string.Format("A{0}", posGapByStep) : "", syncEncoder ? "1" : "0"), false, false);
            if (bWait)
            {
                result = WaitActionDone(nodeID, 10000);
                if (bCheck)
                {
                    if (!CheckTipIsMountedSOCA(nodeID))
                    {
                        result = e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED.ToString();
                    }
                }
            }
            return result;
        }

        private string GetDiTiSOCAByStep(int nodeID, int tipPos, int tipPosLeave = 100, int speed = 1000, bool bCheck = true, bool bWait = true, bool syncEncoder = true)
        {
            string result = "";
            result = SendCommandStringsBySOCA(nodeID, string.Format("1/1O{0}K0s{1}A{2}{3}O0K{4}E", syncEncoder ? "1" : "0", speed, tipPos,
                                                                    tipPosLeave != 0 ? string.Format("A{0}", tipPos - tipPosLeave) : "", syncEncoder ? "1" : "0"), false, false);
            if (bWait)
            {
                result = WaitActionDone(nodeID, 10000);
                if (bCheck)
                {
                    if (!CheckTipIsMountedSOCA(nodeID))
                    {
                        result = e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED.ToString();
                    }
                }
            }
            return result;
        }

        private bool CheckTipIsMountedSOCA(int nodeID)
        {
            bool result = false;
            // Any parsed value above 0 counts as mounted, unlike the non-SOCA check, which needs
            // the exact text "1"; an empty reply gives false.
            SendCommandStringsBySOCA(nodeID, "0/3Qs28", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value) > 0;
            }
            return result;
        }

        private bool CheckIsInitedSOCA(int nodeID)
        {
            bool result = false;
            SendCommandStringsBySOCA(nodeID, "0/3Qs62", false, false);
            WaitActionDone(nodeID, 10000);
            string value = (string)ResponseQueryValue[nodeID];
            if (value != "")
            {
                result = int.Parse(value) > 0;
            }
            return result;
        }

        private float GetZSOCA(int nodeID)
        {
            // The absolute step count times the Z factor, so -1050 steps gives about 100.01.
            int posByStep = Math.Abs(QueryValueZ(nodeID));
            return posByStep * GetPerMM(AxisTypeEnum.Z, nodeID);
        }

        private string InitADPSOCA(int nodeID, float maxVolume = 1000)
        {
            if (maxVolume < 10) maxVolume = 10;
            // Same pump part as InitSOCA, /3T15 and C with the volume, without the Z part;
            // zStartCurrent is not changed.
            return SendCommandStringsBySOCA(nodeID, string.Format("1/3T15/2C{0}HE", maxVolume), false, false);
        }

        private string InitZSOCA(int nodeID, float speedBymm = 35, float speedStartBymm = 20, float acceleration = 30000, int startCurrent = 100, int holdCurrent = 40)
        {
            int speedByStep = (int)Math.Round(speedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int speedStartByStep = (int)Math.Round(speedStartBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            // Records startCurrent as zStartCurrent before sending, as InitSOCA does, so later
            // torque-limited moves restore this value.
            zStartCurrent = startCurrent;
            return SendCommandStringsBySOCA(nodeID, string.Format("1/1J50b{0}c{1}a{2}>{3}={4}<{5}d0H{6}E",
                                                                  speedStartByStep, speedStartByStep, acceleration, startCurrent, startCurrent, holdCurrent, speedByStep), false, false);
        }

        private string MoveZSOCA(int nodeID, float value, float speedBymm = 300, bool syncEncoder = false)
        {
            int distanceByStep = (int)Math.Round(value / GetPerMM(AxisTypeEnum.Z, nodeID));
            int speedByStep = (int)Math.Round(speedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            // Absolute move in the /1 part with K taken from syncEncoder. No trip check is made
            // here; MoveZ and MoveZWithSyncEncoder do it before calling.
            string command = string.Format("1/1K{0}s{1}A{2}E", syncEncoder ? "1" : "0", speedByStep, distanceByStep);
            return SendCommandStringsBySOCA(nodeID, command, false, false);
        }

        private string MoveZSOCAWithMoment(int nodeID, float value, float speedBymm = 300, bool syncEncoder = false, int momentCurrent = 30)
        {
            int distanceByStep = (int)Math.Round(value / GetPerMM(AxisTypeEnum.Z, nodeID));
            int speedByStep = (int)Math.Round(speedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            // Lowers > and = to momentCurrent for the move, then sets both to zStartCurrent. The
            // default of 30 here differs from the default of 40 that MoveZWithMoment passes.
            string command = string.Format("1/1K{0}>{1}={2}s{3}A{4}>{5}={6}E", syncEncoder ? "1" : "0", momentCurrent, momentCurrent,
                                           speedByStep, distanceByStep, zStartCurrent, zStartCurrent);
            return SendCommandStringsBySOCA(nodeID, command, false, false);
        }

        private string SetADPBlockThrSOCA(int nodeID, int value)
        {
            // Each SOCA setter sends a /2 command and, only if the send succeeded, waits up to
            // 10000 ms; the first failure is returned.
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2%{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPCalOffsetSOCA(int nodeID, float value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2e{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPCalRatioSOCA(int nodeID, float value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2j{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPEmptyThrSOCA(int nodeID, int value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2${0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPFoamThrSOCA(int nodeID, int value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2!{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPDispEmptyThrSOCA(int nodeID, int value)
        {
            // {{ in the format string yields a single {, so value 30 sends 1/2{30E.
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2{{{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPDispBlockThrSOCA(int nodeID, int value)
        {
            // }} likewise yields one }, so value 30 sends 1/2}30E.
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2}}{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPPressureLowerSOCA(int nodeID, int value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2OD{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetADPPressureUpperSOCA(int nodeID, int value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2OU{0}E", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetAntiDrippingSuckVolSOCA(int nodeID, float value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2LV{0}WE", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetAntiDrippingThrSOCA(int nodeID, int value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2LL{0}WE", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetAntiDrippingSOCA(int nodeID, bool value)
        {
            // Writes K4 or K0, which GetAntiDrippingSOCA reads back as bit 2.
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2K{0}WE", value ? 4 : 0), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetAntiDrippingSampleTimeSOCA(int nodeID, int value)
        {
            string result = SendCommandStringsBySOCA(nodeID, string.Format("1/2LS{0}WE", value), false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SetCurrentSOCA(int nodeID, int startCurrent, int workCurrent, int holdCurrent)
        {
            // Only currents above 0 are written. All zeros would send 1/1E, but SetCurrent returns
            // before calling this in that case.
            string result = SendCommandStringsBySOCA(nodeID, "1/1" + (startCurrent > 0 ? string.Format(">{0}", startCurrent) : "") + (workCurrent > 0 ? string.Format("={0}", workCurrent) : "") + (holdCurrent > 0 ? string.Format("<{0}", holdCurrent) : "") + "E", false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        private string SaveADPSettingSOCA(int nodeID)
        {
            string result = SendCommandStringsBySOCA(nodeID, "1/2WE", false, false);
            if (result != "") return result;
            result = WaitActionDone(nodeID, 10000);
            return result;
        }

        /// <summary>
        /// 查询SOCA的Z轴脉冲位置
        /// </summary>
        private int QueryValueZ(int nodeID)
        {
            int result = 0;
            // Reads Qm18 for the node and returns the signed step count, or 0 for an empty reply;
            // callers take the absolute value. The wait result is not checked.
            SendCommandStringsBySOCA(nodeID, "0/3Qm18", false, false);
            WaitActionDone(nodeID, 10000);
            if ((string)ResponseQueryValue[nodeID] != "")
            {
                result = int.Parse((string)ResponseQueryValue[nodeID]);
            }
            return result;
        }
        #endregion
    }
}
