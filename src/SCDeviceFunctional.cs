/*
 * Adds general device commands: value queries, version reads, initialization and moves for scan
 * motors, plunger, peristaltic and syringe pumps and a centrifuge, plus I/O and oscillator
 * control. Most methods format a command string, pass it to SendCommandStrings, or
 * SendCommandStringsByTECAN for the syringe pump, and wrap any failure in a message naming the
 * node. The private helpers pack and unpack CAN identifiers; the receive thread uses ParseCanMsgID
 * to assign each frame to a protocol, checking protoSOCA, protoTECAN and protoOther in that order
 * and falling back to the Device layout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JALNELIO.Utility;
using static JALNELIO.API.CAN_Bootloader;
namespace JALNELIO.API
{
    public partial class SCDevice
    {



        #region 通用
        /// <summary>
        /// 获取值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="qnum"></param>
        /// <returns></returns>
        public int GetDecoderValue(int nodeID, int qnum = 27)
        {
            if (IfDebug) return 0;
            // QueryValue returns an object that is cast to string. Null gives 0, while an empty or
            // non-numeric string throws in Int32.Parse.
            var queryResultString = (string)QueryValue(nodeID, qnum);
            if(queryResultString != null) {
                return Int32.Parse(queryResultString);
            }
            return 0;
        }

        /// <summary>
        /// 获取脉冲位置
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="qnum"></param>
        /// <returns></returns>
        public int GetPosValue(int nodeID, int qnum = 18)
        {
            if (IfDebug) return 0;
            // Same as GetDecoderValue, with query 18 as the default.
            var queryResultString = (string)QueryValue(nodeID, qnum);
            if (queryResultString != null)
            {
                return Int32.Parse(queryResultString);
            }
            return 0;
        }

        /// <summary>
        /// 获取模块版本
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public unsafe string GetVersion(int nodeID)
        {
            if (IfDebug) return "DEBUG MODE！！";
            CAN_msg msg = new CAN_msg();
            lock (bActionDone)
            {
                bActionDone[nodeID] = false;
            }
            lock (iErrCode)
            {
                iErrCode[nodeID] = 0;
            }
            // The version query is one sub-command byte. Flags are reset first so that
            // WaitActionDone waits for this reply.
            msg.Data[0] = (byte)eCANSUBCMD.CAN_SUBCMD_GETVERSION;
            msg.len = 1;
            // Builds the frame by hand in the Device layout: the node is shifted left by 3 with
            // frame type 0, so node 5 goes out on ID 40, and the single data byte is the
            // GETVERSION sub-command.
            msg.id = (uint)(nodeID << 3);
            CanSend(msg);
            // The reply is read from ResponseQueryValue only after a successful wait within 2000
            // ms. A failure or timeout gives an empty string, not the error name.
            if (WaitActionDone(nodeID, 2000) == "")
            {
                return ResponseQueryValue[nodeID].ToString();
            }
            return "";
        }

        /// <summary>
        /// 扫描电机初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string InitScanMotor(int nodeID)
        {
            // Fixed parameters with nothing converted; a failure is logged and returned wrapped
            // with the node ID.
            var result = SendCommandStrings(nodeID, "o0b20c20a15000>120=120<40d0H500E");
            if (result != "")
            {
                result = string.Format("InitScanMotor {0}失败！[{1}]", nodeID, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 柱塞泵初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="acceleration"></param>
        /// <param name="speedHome"></param>
        /// <param name="speedStart"></param>
        /// <param name="startCurrent"></param>
        /// <param name="uniformCurrent"></param>
        /// <param name="holdCurrent"></param>
        /// <param name="direction"></param>
        /// <param name="ifWait"></param>
        /// <param name="speedStop"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string InitPlungerPump(int nodeID, int acceleration = 50000, int speedHome = 500, int speedStart = 200, int startCurrent = 150, int uniformCurrent = 150, int holdCurrent = 40, int direction = 1, bool ifWait = true, int speedStop = 0, int timeout = 0)
        {
            // A speedStop of 0 means speedStart is used. timeout is written after # exactly as
            // given, without the multiplication by 1000 that SOPALiqDet applies, so 3000 sends
            // #3000.
            if (speedStop == 0) speedStop = speedStart;
            var result = SendCommandStrings(nodeID, string.Format("{0}o0b{1}c{2}a{3}>{4}={5}<{6}d{7}H{8}E",
                                                                  timeout > 0 ? string.Format("#{0}", timeout) : "", speedStart, speedStop, acceleration,
                                                                  startCurrent, uniformCurrent, holdCurrent, direction, speedHome), ifWait);
            if (result != "")
            {
                result = string.Format("InitPlungerPump {0}失败！[{1}]", nodeID, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 蠕动泵初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string InitPeriPump(int nodeID)
        {
            var result = SendCommandStrings(nodeID, "b20c20a15000>100=100<0]2d0H100E");
            if (result != "")
            {
                result = string.Format("InitPeriPump {0}失败！[{1}]", nodeID, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 离心机初始化，先打开电源再回零
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="io"></param>
        /// <param name="speedStart"></param>
        /// <param name="acceleration"></param>
        /// <returns></returns>
        public string InitCentrifuge(int nodeID, int io, int speedStart = 10000, float acceleration = 10000)
        {
            // Two steps: N with the I/O number, then a wait of up to 5000 ms for it to finish, and
            // only then the homing string. Completion of the homing command is not awaited here,
            // so callers that need it must wait on the node themselves.
            var result = SendCommandStrings(nodeID, string.Format("N{0}E", io));
            if (result != "")
            {
                result = string.Format("打开电源Centrifuge{0}:{1}失败！[{2}]", nodeID, io, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            result = WaitActionDone(nodeID, 5000);
            if (result != "")
            {
                result = string.Format("打开电源Centrifuge{0}:{1}失败！[{2}]", nodeID, io, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            // The start speed fills both b and c, and acceleration is written as a float.
            result = SendCommandStrings(nodeID, string.Format("b{0}c{1}a{2}d0H1000E", speedStart, speedStart, acceleration));
            if (result != "")
            {
                result = string.Format("初始化Centrifuge{0}失败！[{1}]", nodeID, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 离心机按步数移动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distanceByStep"></param>
        /// <param name="speedByRPM"></param>
        /// <returns></returns>
        public string MoveCentrifuge(int nodeID, int distanceByStep, int speedByRPM = 20)
        {
            if (speedByRPM > 2000) speedByRPM = 2000;
            string result = "";
            // Speed is capped at 2000 rpm and converted as rpm / 120 × 10000 steps: 20 rpm gives
            // 1667 and 2000 rpm gives 166667. The distance is already in steps and goes out as an
            // absolute A target.
            int speedByStep = (int)Math.Round(speedByRPM / 120d * 10000d);
            result = SendCommandStrings(nodeID, string.Format("s{0}A{1}E", speedByStep, distanceByStep));
            return result;
        }

        /// <summary>
        /// 离心，按转速运行指定秒数后停止
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedByRPM"></param>
        /// <param name="timeLength">秒</param>
        /// <returns></returns>
        public string Centrifugal(int nodeID, int speedByRPM, int timeLength)
        {
            string result = "";
            if (speedByRPM > 2000) speedByRPM = 2000;
            int speedByStep = (int)Math.Round(speedByRPM / 120d * 10000d);
            // Sends C with the converted speed as an EXE frame without waiting, sleeps timeLength
            // seconds on the calling thread, sends C0 the same way, then waits up to 20000 ms for
            // done. A speed of 0 or less skips the sleep and the C0, so only one C command is sent
            // before the wait.
            SendCommandStrings(nodeID, string.Format("C{0}", speedByStep), false, eFRAMETYPE.FRAMETYPE_EXE);
            if (speedByRPM > 0)
            {
                Thread.Sleep(timeLength * 1000);
                SendCommandStrings(nodeID, "C0", false, eFRAMETYPE.FRAMETYPE_EXE);
            }
            result = WaitActionDone(nodeID, 20000);
            return result;
        }

        /// <summary>
        /// 获取离心机编码器值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetCentrifuge(int nodeID)
        {
            // Returns the raw query-27 count as a float, with no factor applied.
            float result = GetDecoderValue(nodeID, 27);
            return result;
        }

        /// <summary>
        /// IO输出控制
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="outNo"></param>
        /// <param name="ifOpen"></param>
        /// <returns></returns>
        public string IOControl(int nodeID, int outNo, bool ifOpen)
        {
            // N switches an output on and O switches it off, followed by the output number, so
            // output 3 on sends N3E.
            var result = SendCommandStrings(nodeID, string.Format("{0}{1}E", ifOpen ? "N" : "O", outNo));
            if (result != "")
            {
                result = string.Format("IOControl:{0}:{1}失败！[{2}]", nodeID, outNo, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 扫描电机移动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public string MoveScanMotor(int nodeID, float distance)
        {
            string result = "";
            // Fixed speed 500; the distance is divided by PerMMScanMotor, so 5.9 mm gives 100
            // steps. There is no trip check and no per-node factor.
            int distanceByStep = (int)Math.Round(distance / PerMMScanMotor);
            result = SendCommandStrings(nodeID, string.Format("s500A{0}E", distanceByStep));
            return result;
        }

        /// <summary>
        /// 查询IO状态
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public Dictionary<int, bool> GetIOState(int nodeID)
        {
            if (IfDebug) return new Dictionary<int, bool>();
            // After the refresh, IoState is indexed directly, so this throws KeyNotFoundException
            // if no reply has ever filled the node's entry. The wait result is ignored, and the
            // dictionary returned is the cached object itself.
            SendCommand((uint)nodeID, eCANSUBCMD.CAN_SUBCMD_SLOPE, false);
            WaitActionDone(nodeID, 10000);
            return IoState[nodeID];
        }

        /// <summary>
        /// 获取IO状态，有缓存时直接返回缓存
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public Dictionary<int, bool> GetIOStateWithCache(int nodeID)
        {
            // Any existing entry, however old, is returned without a query; only a node with no
            // entry triggers GetIOState.
            if (IoState.ContainsKey(nodeID)) return IoState[nodeID];
            return GetIOState(nodeID);
        }

        /// <summary>
        /// 设置振荡器占空比
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="dutyCycle"></param>
        /// <returns></returns>
        public string SetOscillatorDutyCycle(int nodeID, int dutyCycle)
        {
            // Clamped to 0..100 before sending.
            if (dutyCycle < 0) dutyCycle = 0;
            if (dutyCycle > 100) dutyCycle = 100;
            var result = SendCommandStrings(nodeID, string.Format("Z{0}E", dutyCycle));
            if (result != "")
            {
                result = string.Format("设置振荡器占空比{0}失败！[{1}]", nodeID, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 钢针液面探测
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedBymm"></param>
        /// <param name="liqSpeedBymm"></param>
        /// <param name="startBymm"></param>
        /// <param name="maxBymm"></param>
        /// <param name="sens"></param>
        /// <returns></returns>
        public string LiqDetBySteelNeedle(int nodeID, float speedBymm, float liqSpeedBymm, float startBymm, float maxBymm, int sens = 2000)
        {
            // Moves to the start at speedBymm, then sets the detection speed, G0 and N with the
            // sensitivity before the final move to maxBymm. Unlike LiqDet, an ERRCODE_LIQ_DET
            // result is not turned into success here; any non-empty result is wrapped and logged.
            int speedByStep = (int)Math.Round(speedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int liqSpeedByStep = (int)Math.Round(liqSpeedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int posStartStep = (int)Math.Round(startBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            int posMaxStep = (int)Math.Round(maxBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
            var result = SendCommandStrings(nodeID, string.Format("s{0}A{1}s{2}G0N{3}A{4}E", speedByStep, posStartStep, liqSpeedByStep, sens, posMaxStep));
            if (result != "")
            {
                result = string.Format("LiqDet:{0}失败！[{1}]", nodeID, result);
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 柱塞泵吸液
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="aspirationVol"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public string AspirateByPlungerPump(int nodeID, float aspirationVol, float speed)
        {
            string result = "";
            // The volume is multiplied by PerULPlungerPump rather than divided, so the factor acts
            // as steps per microlitre: 12 × 8.333333 rounds to 100 steps. The move is relative
            // (R), while DispenseByPlungerPump moves to an absolute position.
            int volByStep = (int)Math.Round(aspirationVol * PerULPlungerPump);
            result = SendCommandStrings(nodeID, string.Format("s{0}R{1}E", speed, volByStep));
            return result;
        }

        /// <summary>
        /// 柱塞泵排液
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speed"></param>
        /// <param name="retention"></param>
        /// <returns></returns>
        public string DispenseByPlungerPump(int nodeID, float speed, float retention = 0)
        {
            string result = "";
            // Moves to the absolute step position of the retained volume, so retention 0 sends A0
            // and 6 µL sends A50.
            int retentionByStep = (int)Math.Round(retention * PerULPlungerPump);
            result = SendCommandStrings(nodeID, string.Format("s{0}A{1}E", speed, retentionByStep));
            return result;
        }

        /// <summary>
        /// 注射泵初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string InitSyringePump(int nodeID)
        {
            // The syringe-pump methods ignore what SendCommandStringsByTECAN reports and always
            // return "".
            SendCommandStringsByTECAN(nodeID, "Y002N1R");
            return "";
        }

        /// <summary>
        /// 注射泵吸液（输出口）
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="aspirationVol"></param>
        /// <param name="speed"></param>
        /// <param name="syringePumpSize"></param>
        /// <returns></returns>
        public string AspirateBySyringePump(int nodeID, float aspirationVol, e_PUMPSpeedCode speed = e_PUMPSpeedCode.PPSC_1400HZ, int syringePumpSize = 500)
        {
            // Steps are 24000 × volume / syringe size, truncated by the int cast: 100 µL on a 500
            // µL syringe gives 4800, and 0.01 µL gives 0.
            SendCommandStringsByTECAN(nodeID, string.Format("S{0}OP{1}R", (int)speed, (int)(24000f * aspirationVol / syringePumpSize)));
            return "";
        }

        /// <summary>
        /// 注射泵吸液（输入口）
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="aspirationVol"></param>
        /// <param name="speed"></param>
        /// <param name="syringePumpSize"></param>
        /// <returns></returns>
        public string AspirateBySyringePumpIn(int nodeID, float aspirationVol, e_PUMPSpeedCode speed = e_PUMPSpeedCode.PPSC_1400HZ, int syringePumpSize = 500)
        {
            // Same conversion as the outlet version; only the valve letter before P differs.
            SendCommandStringsByTECAN(nodeID, string.Format("S{0}IP{1}R", (int)speed, (int)(24000f * aspirationVol / syringePumpSize)));
            return "";
        }

        /// <summary>
        /// 注射泵排液
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="dispenseVol"></param>
        /// <param name="speed"></param>
        /// <param name="syringePumpSize"></param>
        /// <returns></returns>
        public string DispenseBySyringePump(int nodeID, float dispenseVol, e_PUMPSpeedCode speed = e_PUMPSpeedCode.PPSC_5600HZ, int syringePumpSize = 500)
        {
            SendCommandStringsByTECAN(nodeID, string.Format("S{0}OD{1}R", (int)speed, (int)(24000f * dispenseVol / syringePumpSize)));
            return "";
        }

        /// <summary>
        /// 注射泵排液并回吸
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="dispenseVol"></param>
        /// <param name="suckbackVol"></param>
        /// <param name="speed"></param>
        /// <param name="syringePumpSize"></param>
        /// <returns></returns>
        public string DispenseBySyringePumpSuck(int nodeID, float dispenseVol, float suckbackVol, e_PUMPSpeedCode speed = e_PUMPSpeedCode.PPSC_5600HZ, int syringePumpSize = 500)
        {
            // Dispenses the dispense plus suck-back volume and then aspirates the suck-back
            // volume: 50 and 10 on a 500 syringe give D2880 followed by P480. A suck-back of 0
            // leaves the P part out.
            SendCommandStringsByTECAN(nodeID, string.Format("S{0}OD{1}{2}R", (int)speed, (int)(24000f * (dispenseVol + suckbackVol) / syringePumpSize),
                                                            suckbackVol > 0 ? string.Format("P{0}", (int)(24000f * suckbackVol / syringePumpSize)) : ""));
            return "";
        }

        /// <summary>
        /// 注射泵阀门打开
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string OpenValveBySyringePump(int nodeID)
        {
            SendCommandStringsByTECAN(nodeID, "BR");
            return "";
        }

        /// <summary>
        /// 注射泵阀门关闭
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string CloseValveBySyringePump(int nodeID)
        {
            SendCommandStringsByTECAN(nodeID, "OR");
            return "";
        }

        /// <summary>
        /// 注射泵复位
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string ResetBySyringePump(int nodeID)
        {
            SendCommandStringsByTECAN(nodeID, "A0R");
            return "";
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Device IDs put the node above a three-bit frame type, so node 5 with frame 2 gives 42.
        /// SOCA uses the node ID itself, or SOCA_BROADCAST_ID when broadcasting. The protoTECAN
        /// layout sets bit 8 and masks the shifted node, so node 3 with frame 1 gives 0x119. Other
        /// and unknown types give 0.
        /// </summary>
        private int GenerateCanMsgID(CanMessageIDInfo canMessageIDInfo, bool ifBroadcast = false)
        {
            int CANMessageID = 0;
            switch (canMessageIDInfo.ProtocolType)
            {
                case ProtocolTypeEnum.Device:
                    CANMessageID = (canMessageIDInfo.NodeID << 3) | canMessageIDInfo.FrameType;
                    break;
                case ProtocolTypeEnum.SOCA:
                    CANMessageID = ifBroadcast ? SOCA_BROADCAST_ID : canMessageIDInfo.NodeID;
                    break;
                case ProtocolTypeEnum.TECAN:
                    CANMessageID = 0x100 | ((canMessageIDInfo.NodeID << 3) & 0x0000FFF8) | canMessageIDInfo.FrameType;
                    break;
                default:
                    break;
            }
            return CANMessageID;
        }

        /// <summary>
        /// CANID解析为CanMessageIDInfo结构
        /// </summary>
        /// <param name="msgID">CAN通讯ID</param>
        /// <returns>CanMessageIDInfo结构</returns>

        private CanMessageIDInfo ParseCanMsgID(int msgID)
        {
            // Tries each reading of the ID in priority order: SOCA if the raw ID is a registered
            // SOCA node, then the protoTECAN layout, then a registered Other ID, otherwise the
            // Device layout. Because Device is the fallback, an unregistered ID is always parsed
            // as Device, so 42 becomes node 5, frame 2.
            int nodeID = GetNodeID(ProtocolTypeEnum.SOCA, msgID);
            int frameType = GetFrameType(ProtocolTypeEnum.SOCA, msgID);
            if (protoSOCA != null && protoSOCA.Contains(nodeID))
            {
                return new CanMessageIDInfo()
                {
                    ProtocolType = ProtocolTypeEnum.SOCA,
                    NodeID = nodeID,
                    FrameType = frameType
                };
            }
            else
            {
                nodeID = GetNodeID(ProtocolTypeEnum.TECAN, msgID);
                if (protoTECAN != null && protoTECAN.Contains(nodeID))
                {
                    frameType = GetFrameType(ProtocolTypeEnum.TECAN, msgID);
                    return new CanMessageIDInfo()
                    {
                        ProtocolType = ProtocolTypeEnum.TECAN,
                        NodeID = nodeID,
                        FrameType = frameType
                    };
                }
                else
                {
                    nodeID = GetNodeID(ProtocolTypeEnum.Other, msgID);
                    if (protoOther != null && protoOther.Contains(nodeID))
                    {
                        return new CanMessageIDInfo()
                        {
                            ProtocolType = ProtocolTypeEnum.Other,
                            NodeID = nodeID,
                            FrameType = 0
                        };
                    }
                    else
                    {
                        nodeID = GetNodeID(ProtocolTypeEnum.Device, msgID);
                        frameType = GetFrameType(ProtocolTypeEnum.Device, msgID);
                        return new CanMessageIDInfo()
                        {
                            ProtocolType = ProtocolTypeEnum.Device,
                            NodeID = nodeID,
                            FrameType = frameType
                        };
                    }
                }
            }
        }
        /// <summary>
        /// 根据CanMeg的ID获取其中的NodeID
        /// </summary>
        /// <param name="protocolType">ID所属协议</param>
        /// <param name="msgID">CAN通讯ID</param>
        /// <returns>设备节点ID</returns>

        private int GetNodeID(ProtocolTypeEnum protocolType, int msgID)
        {
            switch (protocolType)
            {
                case ProtocolTypeEnum.Device:
                    // Device IDs keep eight bits of node above the three-bit frame type.
                    return (msgID >> 3) & 0xFF;
                case ProtocolTypeEnum.SOCA:
                    return msgID;
                case ProtocolTypeEnum.TECAN:
                    //low 11 bits address
                    if (((msgID >> 7) & 0x07) != 0x02) return 0;
                    // IDs whose bits 7 to 9 are not binary 010 give node 0. Otherwise bits 3 to 6
                    // hold the node, so only nodes 0 to 15 can be recovered; 0x119 gives node 3.
                    return (msgID & 0x78) >> 3;
                case ProtocolTypeEnum.Other:
                    return msgID;
                default:
                    break;
            }
            return 0;
        }
        /// <summary>
        /// 根据CanMeg的ID获取其中的FrameType
        /// </summary>
        /// <param name="protocolType">ID所属协议</param>
        /// <param name="msgID">CAN通讯ID</param>
        /// <returns>帧类型</returns>
        private int GetFrameType(ProtocolTypeEnum protocolType, int msgID)
        {
            switch (protocolType)
            {
                case ProtocolTypeEnum.Device:
                case ProtocolTypeEnum.TECAN:
                    // The low three bits for the Device and protoTECAN layouts; 0 for every other
                    // layout.
                    return (msgID & 0x07);
                case ProtocolTypeEnum.SOCA:
                case ProtocolTypeEnum.Other:
                default:
                    return 0;
            }
        }

        #endregion
    }
}
