/*
 * Drives a set of CAN-bus motion and pipetting nodes, reached either through a USB adapter or a
 * TCP link, from synchronous methods that return an empty string on success or the name of an
 * error code. Each public operation converts millimetres to motor steps with per-axis factors,
 * formats a command string and hands it to SendCommandStrings or SendCommandStringsBySOCA. The
 * caller then polls static per-node dictionaries in 10 ms steps: bACKGotWithID through WaitACK,
 * bActionDone and strErrCode through WaitActionDone, and ResponseQueryValue for query replies.
 * Received frames enter m_CanPackage through OnRecvPackage, and background threads started by the
 * constructor drain that list. A port must be opened with OpenPort, or a link made with Connect,
 * before commands can reach a node. Dispose stops the receive threads, and ReregisterZNodeIDs
 * restarts them for a new node list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALNELIO.Utility;
using System.Threading;
using JALNELIO.Devices;
using System.Windows;

namespace JALNELIO.API
{
    /// <summary>
    /// 设备类(业务层)，SCDevice的工具类
    /// 这个类，建议不再使用，全部并入SCDevice类
    /// </summary>
    public partial class SocaXY : IDisposable
    {

        #region ==========Variables==========

        /// <summary>
        /// use this mutex to prevent the throw system.aggregate exception 
        /// </summary>
        Mutex muxSendCan = new Mutex();

        /// <summary>
        /// Millimetres per X step. Moves divide a millimetre value by it, so 100 mm becomes 100 /
        /// 0.45 = 222.2, rounded to 222 steps. SetHelicalPitch replaces it.
        /// </summary>
        double PerMMX = 0.45f; //1780divides=80.0mm,22.25022250=1mm,1divides=0.44999998807907104mm
        /// <summary>
        /// Millimetres per Y step. 100 mm becomes 100 / 0.0635 = 1574.8, rounded to 1575 steps.
        /// </summary>
        double PerMMY = 0.0635f;//Y和Z轴为螺距不同
        /// <summary>
        /// Millimetres per Z step, used by every Z conversion: moves, tip pickup, liquid detection
        /// and follow-up. 50 mm becomes 50 / 0.09525 = 524.9, rounded to 525 steps, and GetZ
        /// multiplies 525 steps back to 50.006 mm.
        /// </summary>
        double PerMMZ = 0.09524999999999999; //9.525

        /// <summary>
        /// Ends the receive loop in DeviceRecvPackageCheck once set. Dispose sets it and then
        /// clears it again, so that threads started later can run.
        /// </summary>
        bool bExit = false;
        /// <summary>
        /// DeviceRecvPackageCheck increments this when it leaves its loop. Dispose waits for
        /// SocaNodes.Count + 1 exits, one per node thread plus the device thread.
        /// </summary>
        int exitCnt = 0;//确认退出线程的线程计数: 

        /// <summary>
        /// DeviceRecvPackageCheck leaves packages whose id is in this list for the per-node
        /// threads. Dispose counts threads from it, and ReregisterZNodeIDs replaces it.
        /// </summary>
        List<int> SocaNodes = new List<int> { 3, 4 };

        /// <summary>
        /// Current values are divided by 10 with integer division when written into commands. With
        /// these defaults InitCurrent gives 100, WorkCurrent gives 140 and HoldCurrent gives 40.
        /// MoveZ overwrites MaxSpeedBymm, and LiqDet reads it for its approach speed.
        /// </summary>
        s_SOCAConf conf = new s_SOCAConf()
        {
            Acceleration = 60000,//加速度ms/s
            MaxSpeedBymm = 500,
            InitSpeedBymm = 35,
            InitCurrent = 1000,
            WorkCurrent = 1400,
            HoldCurrent = 400,
            LiqDetSens = 5,
            LiqDetSpeedBymm = 30,
            TecanVer = 12,
        };

        /// <summary>
        /// Holds one millimetre limit per node. GetMaxTripX, GetMaxTripY and GetMaxTripZ all read
        /// this same map, so a value set for a node applies to every axis query on that node.
        /// </summary>
        Dictionary<int, double> maxTrip = new Dictionary<int, double>();//记录每个轴的限位值

        #region ==========private tip==========
        /// <summary>
        /// 由于底层开关定义所限,X1,X2,Y3,Y4设为0, 一个板4个9491开关 X1,X2,Z1,Z2 
        /// </summary>
        private static readonly Dictionary<int, int> OpStatus = new Dictionary<int, int>();
        /// <summary>
        /// 是否完成移动等动作. key=NodeID
        /// </summary>
        private static readonly Dictionary<int, bool> bActionDone = new Dictionary<int, bool>();
        /// <summary>
        /// A positive value for a node counts as a received ACK, and WaitACK returns that value.
        /// WaitACK only reads it and does not clear it. CheckTipIsMounted and QueryValueZ reset it
        /// to 0 before they send.
        /// </summary>
        private static readonly Dictionary<int, int> bACKGotWithID = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> currentposition = new Dictionary<int, int>();
        /// <summary>
        /// Error text per node, returned by WaitActionDone. WaitActionDone writes SOCA_Timeout here
        /// when its wait runs out.
        /// </summary>
        private static readonly Dictionary<int, string> strErrCode = new Dictionary<int, string>();
        /// <summary>
        /// 查询类指令返回值
        /// </summary>
        private static readonly Dictionary<int, object> ResponseQueryValue = new Dictionary<int, object>();
        private static s_ResponseQueryData sResponseQueryData = new s_ResponseQueryData();
        /// <summary>
        /// CAN数据包
        /// </summary>
        static List<VCI_CAN_OBJ> m_CanPackageObj = new List<VCI_CAN_OBJ>();
        /// <summary>
        /// OnRecvPackage appends received frames, and DeviceRecvPackageCheck removes the frames
        /// that do not belong to SOCA nodes. Both lock on this list.
        /// </summary>
        static List<CAN_Bootloader.CAN_msg> m_CanPackage = new List<CAN_Bootloader.CAN_msg>();
        static string QueryValueStr = "";
        static byte[] rv_RxBuffer = new byte[1024];
        static int read_Index = 0;//定义了内部变量read_Index用于标记buffer中未被处理的数据
        #endregion

        /// <summary>
        /// These static fields hold the receive delegates, which keeps them referenced for as long
        /// as the USB and TCP layers may call them.
        /// </summary>
        static CAN_Bootloader.RxCallBackFunc RxCallback = null;
        static CanTCP.RxCallBackFunc tcpRxCallback = null;
        /// <summary>
        /// When true, most public operations return success at once ("", true or 0) without sending
        /// anything.
        /// </summary>
        public bool IfDebug { get; set; } = false;
        static bool ifRecvPackageCheck = false;//标识接包监听线程
        /// <summary>
        /// Static, so while one DeviceRecvPackageCheck is running, any other one started, even from
        /// another instance, returns at once.
        /// </summary>
        static bool ifRecvPackageCheckDevice = false;//标识设备包监听线程
        static readonly Dictionary<int, bool> ifRecvPackageChecks = new Dictionary<int, bool>();//标识设备包监听线程
        /// <summary>
        /// Set by a successful OpenPort and cleared by ClosePort. While it is set, OpenPort does
        /// nothing and returns true.
        /// </summary>
        bool bIsOpen = false;
        CanTCP tcpCan = new CanTCP();
        #endregion

        /// <summary>
        /// CanSend picks the TCP link when this is CONN_TCP and the USB adapter otherwise.
        /// </summary>
        public e_ConnectType ConnectType { get; set; } = e_ConnectType.CONN_USB;

        #region ==========init==========
        /// <summary>
        /// Starts the receive threads for nodes 3 and 4 and then registers OnRecvPackage and
        /// OnRecvPackageTcp as receivers, so that frames from either link land in the shared
        /// package list.
        /// </summary>
        [Obsolete("已过时的接口类，建议不再使用，该类已统一至SCDevice")]
        public unsafe SocaXY()
        {
            // The threads test bExit, so it has to be false before they start or their loops end
            // at once.
            bExit = false;//启动后台状态查询线程
            // Passes a new list with the same values as the initial SocaNodes. The threads started
            // here work for nodes 3 and 4 even if SocaNodes is replaced later.
            StartNewThread(new List<int> { 3, 4 });
            RxCallback = OnRecvPackage;
            CAN_Bootloader.SetRxPackageCallBack(RxCallback, null);
            tcpRxCallback = OnRecvPackageTcp;
            tcpCan.SetRxPackageCallBack(tcpRxCallback, null);
        }

        /// <summary>
        /// 重新生效新的nodeID线程
        /// </summary>
        /// <param name="zNodeIDs"></param>
        void StartNewThread( List<int> zNodeIDs)
        {
            // Starts one device-frame thread, passed 0, and one background thread per node ID,
            // each passed its own node ID. Background threads do not keep the process alive after
            // the main thread ends.
            Thread ThdDeviceRecvPackage = new Thread(DeviceRecvPackageCheck);
            ThdDeviceRecvPackage.IsBackground = true;
            ThdDeviceRecvPackage.Start(0);
            for (int i = 0; i < zNodeIDs.Count; i++)
            {
                Thread ThdSOCARecvPackage = new Thread(SOCARecvPackageCheck);
                ThdSOCARecvPackage.IsBackground = true;
                ThdSOCARecvPackage.Start(zNodeIDs[i]);
            }
        }
        #endregion

        #region ==========Device==========
        /// <summary>
        /// 阿苏打复位
        /// </summary>
        /// <returns></returns>
        public string ADPReset(int nodeID, double speed = 5000, double startSpeed = 2000, double acceleration = 300000, double retention = 0)
        {
            // Both the b and c fields receive startSpeed. speed and startSpeed are truncated by
            // the int casts, so 5000.9 is sent as 5000.
            if (IfDebug) return "";
            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2a{0}s{1}b{2}c{3}A{4}E", acceleration, (int)speed, (int)startSpeed, (int)startSpeed, retention));
            int isTimeOut = WaitACK(nodeID);
            // Fails if the send reported false or if no ACK came within WaitACK's default 4000 ms.
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        /// <summary>
        /// 吸液，微量吸液时先多吸三微升再排出
        /// </summary>
        /// <param name="aspirationVol"></param>
        /// <param name="speed">设定速度</param>
        /// <param name="startSpeed">起跳速度</param>
        /// <param name="acceleration">加速度</param>
        /// <param name="ifFollowup">是否Follow up</param>
        /// <returns></returns>
        public string Aspirate(int nodeID, double aspirationVol,
            double speed = 5000, double startSpeed = 2000, double acceleration = 300000,
             bool ifFollowup = false, bool ifCheck = false, bool ifMicroVol = false,
            double followupSpeed = 10, double followupDistance = 3, double maxDistance = 0, int timeout = 0)
        {
            if (IfDebug) return "";
            bool b = false;

            // The micro-volume branch takes precedence over follow-up and applies only below 5. A
            // volume of exactly 5 takes one of the other branches.
            if ((ifMicroVol) && (aspirationVol < 5))
            {
                // Sends 3 more than the requested volume, so 2 becomes 5. This branch uses the
                // acceleration parameter. The "/3T" prefix appears only when timeout > 0.
                b = SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}s{2}b{3}c{4}f{5}P{6}f0D3E", timeout > 0 ? $"/3T{timeout}" : "", acceleration, (int)speed, (int)startSpeed, (int)startSpeed, ifCheck ? 1 : 0, 3 + aspirationVol));
            }
            else if (ifFollowup)
            {
                // Follow-up distance in Z steps: 3 mm / 0.09525 = 31.5, rounded to 31 steps.
                int followupIndex = (int)Math.Round(followupDistance / PerMMZ);
                if (maxDistance != 0)
                {
                    // Example: maxDistance 10 mm gives 105 steps. At a current index of 90 the
                    // stroke becomes min(31, 15) = 15, and at 120 it becomes -15, clamped to 0.
                    int maxIndex = (int)Math.Round(maxDistance / PerMMZ);
                    // Adds a full query round trip, up to 10 s, before the command is sent.
                    int currentIndex = Math.Abs(QueryValueZ(nodeID));
                    // Keeps the follow-up stroke within maxDistance measured from the current Z
                    // index (without its sign, as GetZ reads it), and clamps it at 0 if the arm is
                    // already past the limit. maxDistance 0 means no limit.
                    followupIndex = Math.Min(followupIndex, maxIndex - currentIndex);
                    if (followupIndex < 0) followupIndex = 0;
                }
                // Follow-up speed in steps: 10 mm/s / 0.09525 = 105.
                int followSpeedByStep = (int)Math.Round(followupSpeed / PerMMZ);
                // The acceleration parameter is not used here; 30000 is fixed. Volume is written
                // with three decimals, so 12.5 becomes "12.500". speed and startSpeed are written
                // as doubles without truncation.
                b = SendCommandStringsBySOCA(nodeID, string.Format("1{0}(/2a30000s{1}b{2}c{3}f{4}P{5:0.000}f0E/1s{6}R{7}E)",
                    timeout > 0 ? $"/3T{timeout}" : "", speed, startSpeed, startSpeed, ifCheck ? 1 : 0, aspirationVol, followSpeedByStep, followupIndex));
            }
            else//常规，可超过30液
            {
                // Also uses the fixed 30000 rather than the acceleration parameter, and the same
                // three-decimal volume.
                b = SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a30000s{1}b{2}c{3}f{4}P{5:0.000}f0E",
                    timeout > 0 ? $"/3T{timeout}" : "",
                    speed, startSpeed, startSpeed, ifCheck ? 1 : 0, aspirationVol));
            }

            // One ACK is awaited whichever branch built the command.
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        /// <summary>
        /// 吸液,带torque力
        /// </summary>
        /// <param name="aspirationVol"></param>
        /// <param name="speed">设定速度</param>
        /// <param name="startSpeed">起跳速度</param>
        /// <param name="acceleration">加速度</param>
        /// <param name="ifFollowup">是否Follow up</param>
        /// <returns></returns>
        public string AspirateWithMoment(int nodeID, double aspirationVol,
            double speed = 5000, double startSpeed = 2000, double acceleration = 300000,
             bool ifFollowup = false, bool ifCheck = false, bool ifMicroVol = false,
            double followupSpeed = 10, double followupDistance = 3, double maxDistance = 0,
            int timeout = 0, int momentCurrent = 40 //吸液Torque
            )
        {
            if (IfDebug) return "";
            bool b = false;

            // Same micro-volume rule as Aspirate: below 5 and flagged, 3 is added to the volume.
            if ((ifMicroVol) && (aspirationVol < 5))
            {
                b = SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}s{2}b{3}c{4}f{5}P{6}f0D3E", timeout > 0 ? $"/3T{timeout}" : "", acceleration, (int)speed, (int)startSpeed, (int)startSpeed, ifCheck ? 1 : 0, 3 + aspirationVol));
            }
            else if (ifFollowup)
            {
                // The follow-up stroke is limited against maxDistance exactly as in Aspirate. For
                // example, 3 mm gives 31 steps, capped by maxIndex - currentIndex and floored at
                // 0.
                int followupIndex = (int)Math.Round(followupDistance / PerMMZ);
                if (maxDistance != 0)
                {
                    int maxIndex = (int)Math.Round(maxDistance / PerMMZ);
                    int currentIndex = Math.Abs(QueryValueZ(nodeID));
                    followupIndex = Math.Min(followupIndex, maxIndex - currentIndex);
                    if (followupIndex < 0) followupIndex = 0;
                }
                int followSpeedByStep = (int)Math.Round(followupSpeed / PerMMZ);

                // momentCurrent is applied before the follow-up move, and conf.WorkCurrent / 10
                // (140 by default) is written back after it. Unlike Aspirate, this branch passes
                // the acceleration parameter.
                b = SendCommandStringsBySOCA(nodeID, string.Format("1{0}(/1>40={1}s{2}R{3}>{4}={5}E/2a{6}s{7}b{8}c{9}f{10}P{11:0.000}f0E)",
                    timeout > 0 ? $"/3T{timeout}" : "", momentCurrent, followSpeedByStep, followupIndex, conf.WorkCurrent / 10, conf.WorkCurrent / 10,
                    acceleration, speed, startSpeed, startSpeed, ifCheck ? 1 : 0, aspirationVol));
            }
            else//常规，可超过30液
            {
                // The regular branch uses the acceleration parameter here, where Aspirate fixes
                // 30000.
                b = SendCommandStringsBySOCA(nodeID, string.Format("1{0}/2a{1}s{2}b{3}c{4}f{5}P{6:0.000}f0E",
                    timeout > 0 ? $"/3T{timeout}" : "",
                    acceleration,
                    speed, startSpeed, startSpeed, ifCheck ? 1 : 0, aspirationVol));
            }

            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        /// <summary>
        /// bIsOpen is cleared before the close call and whatever it returns, so the next OpenPort
        /// tries to open again.
        /// </summary>
        public virtual bool ClosePort()
        {
            if (IfDebug) return true;
            bIsOpen = false;
            return CAN_Bootloader.CAN_BL_CloseDevice();
        }

        /// <summary>
        /// 喷液(先回吸一段空气再喷液)
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="dispenseVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="suckbackVol"></param>
        /// <param name="suckMaxSpeed"></param>
        /// <param name="suckCutSpeed"></param>
        /// <returns></returns>
        public string Dispense(int nodeID, double dispenseVol, double speed = 5000, double startSpeed = 2000, double acceleration = 300000, double suckbackVol = 0, double suckMaxSpeed = 9000, double suckCutSpeed = 7000, int suckViscosity = 30)
        {
            if (IfDebug) return "";

            // Sends dispenseVol + suckbackVol rounded to three decimals, so 100 + 10 becomes 110.
            // The suck-back suffix is added only when suckbackVol > 0, and with 0 the command ends
            // right after the volume.
            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2a{0}s{1}b{2}c{3}D{4}{5}E",
                acceleration, speed, startSpeed, startSpeed, Math.Round(dispenseVol + suckbackVol, 3),
                suckbackVol > 0 ? $"a500000b{suckCutSpeed}c{suckCutSpeed}s{suckMaxSpeed}]{suckViscosity}P{suckbackVol}" : ""));
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();

            }
            return "";
        }

        public string DropDiti(int nodeID)
        {
            if (IfDebug) return "";
            // The send result is not checked. Only a missing ACK turns into an error.
            SendCommandStringsBySOCA(nodeID, string.Format("1/2RE"));
            int isTimeOut = WaitACK(nodeID);
            if (isTimeOut == 0)
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }


        public bool EnableTrackY(int nodeID, bool enable)
        {
            if (IfDebug) return true;
            // Goes through SendCommandStrings rather than the SOCA path, and writes the same 0 or
            // 1 flag into both fields of the command.
            SendCommandStrings(nodeID, string.Format("Y{0}K{1}E",
                enable ? 1 : 0,
                enable ? 1 : 0));//自动检测丢步且报警
            int isTimeOut = WaitACK(nodeID);
            if (isTimeOut == 0)
            {
                // On timeout this logs and returns false. EnableTrackZ returns false without
                // logging.
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, $"[{nodeID}]Ack time out");
                return false;
            }
            return true;
        }

        public bool EnableTrackZ(int nodeID, bool enable)
        {
            if (IfDebug) return true;
            // Sent through the SOCA path with the "1/1" prefix, unlike EnableTrackY.
            SendCommandStringsBySOCA(nodeID, string.Format("1/1Y{0}E", enable ? 1 : 0));
            int isTimeOut = WaitACK(nodeID);
            if (isTimeOut == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取阿苏打堵死阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public int GetADPBlockThr(int nodeID)
        {
            if (IfDebug) return 0;
            // The threshold query pattern is: clear the reply, send, wait, then parse. An empty
            // reply gives 0.
            int iReturn = 0;
            // The old reply is cleared first, so a reply that does not come gives 0 rather than
            // an earlier value.
            ResponseQueryValue[nodeID] = "";
            SendCommandStringsBySOCA(nodeID, "0/3Qs31");
            // The result of WaitActionDone is not checked. The reply is read whatever the wait
            // returned, and a non-numeric reply makes int.Parse throw.
            WaitActionDone(nodeID);
            string strValue = (string)ResponseQueryValue[nodeID];
            if (strValue != "")
            {
                iReturn = int.Parse(strValue);
            }

            return iReturn;
        }

        /// <summary>
        /// 获取阿苏打校准偏移
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public double GetADPCalOffset(int nodeID)
        {
            if (IfDebug) return 0;
            double dReturn = 0;

            ResponseQueryValue[nodeID] = "";
            // The offset query reads a string reply rather than a plain number. GetADPCalRatio
            // below follows the same steps.
            SendCommandStringsBySOCA(nodeID, "0/3Qstr33");
            WaitActionDone(nodeID);
            string strValue = (string)ResponseQueryValue[nodeID];
            if (strValue != "")
            {
                // Drops the first character before parsing, so a six-character reply is parsed
                // from its last five characters.
                strValue = strValue.Substring(1, strValue.Length - 1);
                dReturn = double.Parse(strValue);
            }

            return dReturn;
        }

        /// <summary>
        /// 获取阿苏打校准系数
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public double GetADPCalRatio(int nodeID)
        {
            if (IfDebug) return 0;
            double dReturn = 0;

            ResponseQueryValue[nodeID] = "";
            SendCommandStringsBySOCA(nodeID, "0/3Qstr29");
            WaitActionDone(nodeID);
            string strValue = (string)ResponseQueryValue[nodeID];
            if (strValue != "")
            {
                // Same first-character strip as GetADPCalOffset before double.Parse.
                strValue = strValue.Substring(1, strValue.Length - 1);
                dReturn = double.Parse(strValue);
            }

            return dReturn;
        }

        /// <summary>
        /// 获取阿苏打判空阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public int GetADPEmptyThr(int nodeID)
        {
            if (IfDebug) return 0;
            int iReturn = 0;
            ResponseQueryValue[nodeID] = "";
            // Same query pattern as GetADPBlockThr: an empty reply gives 0.
            SendCommandStringsBySOCA(nodeID, "0/3Qs30");
            WaitActionDone(nodeID);
            string strValue = (string)ResponseQueryValue[nodeID];
            if (strValue != "")
            {
                iReturn = int.Parse(strValue);
            }

            return iReturn;
        }

        /// <summary>
        /// 获取阿苏打探泡阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public int GetADPFoamThr(int nodeID)
        {
            if (IfDebug) return 0;
            int iReturn = 0;

            ResponseQueryValue[nodeID] = "";
            // Same query pattern as GetADPBlockThr, with a different query code.
            SendCommandStringsBySOCA(nodeID, "0/3Qs32");
            WaitActionDone(nodeID);
            string strValue = (string)ResponseQueryValue[nodeID];
            if (strValue != "")
            {
                iReturn = int.Parse(strValue);
            }

            return iReturn;
        }

        public string GetDiTi(int nodeID, double posBymm, double speedBymm = 200, bool ifCheck = false, e_TIPSize tipSize = e_TIPSize.TIP_1000ul, int acceleration = 60000)
        {
            if (IfDebug) return "";
            string sErr = "";
            bool b = false;
            bool bTipExist = false;

            // Depths over 180 mm are rejected before anything is sent. This bound is fixed and
            // does not use maxTrip.
            if (posBymm > 180)
            {
                return e_SOCAErrCode.SOCA_Parameter_Wrong.ToString();
            }

            // Example: posBymm 50 gives 525 steps. checkPos below is (50 - 10) / 0.09525 = 419.9,
            // rounded to 420 steps.
            var posByStep = (int)Math.Round(posBymm / PerMMZ);
            // checkPos is 10 mm above the pickup depth: after pressing down to posByStep the arm rises
            // to checkPos. The multi-node overload below only moves each node to posByStep.
            var checkPos = (int)Math.Round((posBymm - 10) / PerMMZ);
            // Speed in steps: 200 mm/s / 0.09525 = 2099.7, rounded to 2100.
            var speed = (int)Math.Round(speedBymm / PerMMZ);

            //Z轴Encoder方向为向下为负，向上为正
            b = SendCommandStringsBySOCA(nodeID,
                string.Format("1/1O1K0b50c50a{0}s{1}A{2}A{3}O0K1E",
                acceleration,
                speed, posByStep, checkPos));

            // A failed send returns at once, without waiting for an ACK or a completed action.
            if (!b)
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }

            // Without ifCheck this returns "" right after sending. No ACK or completion is
            // awaited, so the caller has to wait for the node itself.
            if (ifCheck)
            {

                // Waits at most 5000 ms for the move to finish before checking for a tip.
                WaitActionDone(nodeID, 5000);

                // Checks up to three times, 100 ms apart, and stops at the first positive reply.
                for (var i = 0; i < 3; i++)
                {
                    bTipExist = CheckTipIsMounted(nodeID);
                    if (bTipExist)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                if (!bTipExist)
                {
                    // Raises onCriticalErrorHappened as well as returning SOCA_No_TIP.
                    NotifyCriticalError("No TIP!");
                    sErr = e_SOCAErrCode.SOCA_No_TIP.ToString();
                }
            }
            return sErr;
        }


        public string GetDiTi(List<int> nodeIDs, double posBymm, double speedBymm = 200, bool ifCheck = false, e_TIPSize tipSize = e_TIPSize.TIP_1000ul, int acceleration = 60000)
        {
            if (IfDebug) return "";
            string sErr = "";
            bool b = false;
            bool bTipExist = false;
            List<string> strErr = new List<string>();

            if (posBymm > 180)
            {
                return e_SOCAErrCode.SOCA_Parameter_Wrong.ToString();
            }
            // posBymm and speed are converted once and shared by every node in the list.
            var posByStep = (int)Math.Round(posBymm / PerMMZ);
            var speed = (int)Math.Round(speedBymm / PerMMZ);

            for (int i = 0; i < nodeIDs.Count; i++)
            {
                // Each node gets the same command in list order, and strErr receives exactly one
                // entry per node, so strErr[i] matches nodeIDs[i].
                b = SendCommandStringsBySOCA(nodeIDs[i], string.Format("1/1b50c50a{2}s{0}O1K0A{1}s{0}O0K1E", speed, posByStep, acceleration));
                if (b)
                {
                    // An empty entry marks a node whose send succeeded. Only those nodes are
                    // checked for a tip later.
                    strErr.Add($"");
                    continue;
                }
                strErr.Add($"{nodeIDs[i]}:{e_SOCAErrCode.SOCA_Command_Send_Fail}");
            }

            if (ifCheck)
            {
                // i advances at the bottom of the loop, so every node is visited once, including
                // nodes skipped for an earlier send failure.
                for (int i = 0; i < nodeIDs.Count;)
                {

                   if (strErr[i] != "")
                    {//当前nodeid已发生错误不重复检查
                    }
                    else
                    {
                        // Nodes are waited on one after another, so with two nodes this can take
                        // up to 10 s before any tip query.
                        WaitActionDone(nodeIDs[i], 5000);
                        for (int j = 0; j < 3; j++)
                        {
                            bTipExist = CheckTipIsMounted(nodeIDs[i]);
                            if (bTipExist)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(100);
                        }

                        if (!bTipExist)
                        {
                            NotifyCriticalError(string.Format("{0}:No TIP!", nodeIDs[i]));
                            strErr[i] = string.Format("{0}:{1}", nodeIDs[i], e_SOCAErrCode.SOCA_No_TIP);
                        }
                    }
                    i++;
                }
            }
            // Joins the non-empty entries with leading commas.
            for (int i = 0; i < strErr.Count; i++)
            {
                if (strErr[i] != "")
                {
                    sErr = sErr + "," + strErr[i];
                }
            }
            // Drops the leading comma. If node 4 of [3, 4] has no tip, the result is
            // "4:SOCA_No_TIP", and if all nodes succeed it is "".
            if (sErr != "") sErr = sErr.Substring(1);
            return sErr;
        }

        /// <summary>
        /// 查询是否已装TIP
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public bool CheckTipIsMounted(int nodeID)
        {
            // Has no IfDebug check, so it always queries the node, even when called directly.
            bool bReturn = false;
            ResponseQueryValue[nodeID] = "";
            // Clears the ACK flag as well as the old reply before sending.
            bACKGotWithID[nodeID] = 0;
            SendCommandStringsBySOCA(nodeID, string.Format("0/3Qs28"), false);
            // Waits up to 10000 ms. The reply stays "" if nothing arrived, and the method then
            // returns false.
            WaitActionDone(nodeID, 10000);
            string strValue = (string)ResponseQueryValue[nodeID];
            if (strValue != "")
            {
                // Any reply above 0 counts as a mounted tip. A non-numeric reply makes int.Parse
                // throw.
                bReturn = int.Parse(strValue) > 0;
            }
            return bReturn;
        }

        /// <summary>
        /// Without a stored limit for the node, X defaults to 500 mm. Any stored value is shared
        /// with Y and Z.
        /// </summary>
        public double GetMaxTripX(int nodeID)
        {
            if (IfDebug) return 0;
            if (maxTrip.ContainsKey(nodeID))
            {
                return maxTrip[nodeID];
            }
            return 500;
        }

        /// <summary>
        /// Defaults to 300 mm. SetMaxTripY writes the same entry that GetMaxTripX and GetMaxTripZ
        /// read.
        /// </summary>
        public double GetMaxTripY(int nodeID)
        {
            if (IfDebug) return 0;
            if (maxTrip.ContainsKey(nodeID))
            {
                return maxTrip[nodeID];
            }
            return 300;
        }

        /// <summary>
        /// Defaults to 180 mm. MoveZ, MoveZWithSyncEncoder, LiqDet and LiqDetWithMoment reject
        /// targets above this value.
        /// </summary>
        public double GetMaxTripZ(int nodeID)
        {
            if (IfDebug) return 0;
            if (maxTrip.ContainsKey(nodeID))
            {
                return maxTrip[nodeID];
            }
            return 180;
        }

        public double GetY(int nodeID)
        {
            if (IfDebug) return 0;
            // The sign of the position is dropped. An index of -1000 gives 1000 * 0.0635 = 63.5
            // mm.
            int index = Math.Abs(MyConvert.CInt(QueryValueY(nodeID, 27)));
            return index * PerMMY;
        }

        public double GetZ(int nodeID)
        {
            if (IfDebug) return 0;
            // The sign of the position is dropped. An index of -525 gives 525 * 0.09525 = 50.006
            // mm.
            int index = Math.Abs(QueryValueZ(nodeID));
            return index * PerMMZ;
        }

        /// <summary>
        /// 阿苏打初始化，最大体积限制在10~1080之间
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="maxVolume"></param>
        /// <returns></returns>
        public string InitADP(int nodeID, double maxVolume = 1000)
        {
            if (IfDebug) return "";
            // Clamps the volume to 10..1080, so 5 becomes 10 and 2000 becomes 1080.
            if (maxVolume < 10) maxVolume = 10;
            if (maxVolume > 1080) maxVolume = 1080;
            // The "/3T15" prefix is fixed here, and maxVolume is written with its default double
            // formatting.
            SendCommandStringsBySOCA(nodeID, string.Format("1/3T15/2C{0}HE", maxVolume));
            int isTimeOut = WaitACK(nodeID);
            if (isTimeOut == 0)
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        /// <summary>
        /// Receives the message text passed to NotifyCriticalError.
        /// </summary>
        public delegate void CriticalEvent(string message);

        /// <summary>
        /// Raised by NotifyCriticalError, currently for a missing tip after GetDiTi.
        /// </summary>
        public event CriticalEvent onCriticalErrorHappened;
        /// <summary>
        /// 等待电机（nodeID）发送的ACK
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="timeout"></param>
        /// <returns></returns> 
        int WaitACK(int nodeID, int timeout = 4000)
        {
            // Returns the positive ACK value, or 0 when none arrived in time. Every caller treats
            // 0 as a failed send.
            int iReturn = 0;
            while (timeout > 0)
            {
                // Polls every 10 ms, so the default 4000 ms gives 400 checks and CheckNode's 80 ms
                // gives 8.
                timeout -= 10;
                System.Threading.Thread.Sleep(10);
                if (bACKGotWithID.ContainsKey(nodeID) && (bACKGotWithID[nodeID] > 0))
                {
                    iReturn = bACKGotWithID[nodeID];
                    MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, string.Format("{0} Got ACK", nodeID));
                    break;
                }
            }
            // The timeout is logged here, so callers that only return an error string still leave
            // a log entry.
            if (iReturn == 0) MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, string.Format("{0} ACK time out", nodeID));
            return iReturn;
        }

        private void DeviceRecvPackageCheck(object obj)
        {

            // The flag is checked and set without a lock, and it keeps a second device thread from
            // processing the same list.
            if (ifRecvPackageCheckDevice) return;
            ifRecvPackageCheckDevice = true;

            CAN_Bootloader.CAN_msg can;
            byte[] NetBuffer = new byte[1024];
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "begin DeviceRecvPackageCheck");
            while (!bExit)
            {
                lock (m_CanPackage)
                {
                    // Picks the first frame whose id is not a SOCA node. Frames for nodes in
                    // SocaNodes stay in the list for their own threads.
                    if (m_CanPackage.Exists(p => !SocaNodes.Contains((int)p.id)))
                    {
                        can = m_CanPackage.Find(p => !SocaNodes.Contains((int)p.id));
                        ParseCanProtocal(can);
                        // The frame is removed only after ParseCanProtocal returns, under the same
                        // lock, so OnRecvPackage cannot add frames meanwhile.
                        m_CanPackage.Remove(can);
                    }
                    else
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                }
            }
            // Interlocked keeps this count correct when several threads leave at the same time,
            // which Dispose relies on.
            System.Threading.Interlocked.Increment(ref exitCnt);
            // Clearing the guard lets StartNewThread launch a new device thread after Dispose.
            ifRecvPackageCheckDevice = false;
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "end DeviceRecvPackageCheck");
        }


        void NotifyCriticalError(string errMsg)
        {
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, errMsg);
            // Logging always happens, and the event is raised only when a handler is attached.
            if (onCriticalErrorHappened != null)
            {
                onCriticalErrorHappened(errMsg);
            }

        }

        /// <summary>
        /// Returns the raw signed Z position in steps, or 0 if no reply arrived. GetZ and the
        /// follow-up clamps in Aspirate and AspirateWithMoment take its absolute value.
        /// </summary>
        private int QueryValueZ(int nodeID)
        {
            int iReturn = 0;
            ResponseQueryValue[nodeID] = "";
            bACKGotWithID[nodeID] = 0;
            // Both the reply and the ACK flag are cleared first, so a value left over from an
            // earlier query is never returned.
            SendCommandStringsBySOCA(nodeID, string.Format("0/3Qm27"), false);
            WaitActionDone(nodeID, 10000);
            if ((string)ResponseQueryValue[nodeID] != "")
            {
                // A non-numeric reply makes int.Parse throw.
                iReturn = int.Parse((string)ResponseQueryValue[nodeID]);
            }
            return iReturn;
        }
        #endregion

        #region ==========CAN API==========
        /// <summary>
        /// 统一发送接口
        /// </summary>
        /// <param name="TxMessage"></param>
        internal unsafe void CanSend(CAN_Bootloader.CAN_msg TxMessage)
        {
            // Logs the frame as hex bytes before sending. A failure while logging is itself logged
            // and does not stop the send.
            try
            {
                byte[] NetBuffer = Utility.StructToBytes(TxMessage);
                StringBuilder sb = new StringBuilder();
                foreach (var item in NetBuffer)
                {
                    sb.Append(item.ToString("X2") + " ");
                }
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG,
                    $"[{DateTime.Now.ToString("hh:mm:ss.ffff")}]T:{sb.ToString()}");
            }
            catch (Exception ex)
            {
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, ex.ToString());
            }
            // Only one frame is sent at a time across all threads using this instance.
            muxSendCan.WaitOne();
            // Chooses the link from ConnectType: TCP sends a converted frame object, and USB
            // passes the struct's address with a 1000 argument.
            if (ConnectType == e_ConnectType.CONN_TCP)
            {
                tcpCan.SendMsg(0, CanTCP.ToCanObj(TxMessage));
            }
            else
            {
                CAN_Bootloader.SendCANMessage(&TxMessage, 1000);
            }
            muxSendCan.ReleaseMutex();
        }

        /// <summary>
        /// 收包回调函数
        /// </summary>
        /// <param name="pParam"></param>
        /// <param name="pData"></param>
        /// <param name="len"></param>
        protected unsafe void OnRecvPackage(void* pParam, IntPtr pData, uint len = 0)
        {
            // Copies the frame out of the native buffer into a managed struct before the buffer
            // can be reused.
            var msg = (*(CAN_Bootloader.CAN_msg*)pData.ToPointer());
            lock (m_CanPackage)
            {
                // Locked because the receive threads remove frames from this list at the same
                // time.
                m_CanPackage.Add(msg);
            }

            //记录流水callback
            try
            {
                // Hex logging happens after the frame is queued, so a logging failure cannot lose
                // the frame.
                byte[] NetBuffer = Utility.StructToBytes(msg);
                StringBuilder sb = new StringBuilder();
                foreach(var item in NetBuffer)
                {
                    sb.Append(item.ToString("X2") + " ");
                }
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG,
                    string.Format("R:{0}", sb.ToString()));
            }
            catch(Exception ex)
            {
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, ex.ToString());
            }
        }
        #endregion

        #region ==========Utility==========
        /// <summary>
        /// Shifts the node ID left three bits and puts the frame type in the low three bits. Node 3
        /// with a frame type of value 2 gives 24 | 2 = 26.
        /// </summary>
        int GetCanSTDID(int nodeID, eFRAMETYPE cmdtype)
        {
            return (nodeID << 3 | (int)cmdtype);
        }
        #endregion

        /// <summary>
        /// X轴初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="ifReverseDirection"></param>
        /// <returns></returns>
        public string InitX(int nodeID, bool ifReverseDirection = false)
        {
            if (IfDebug) return "";
            // The command is fixed except for the character after "d", which is "1" when
            // ifReverseDirection is set and "0" otherwise.
            SendCommandStrings(nodeID, "X64%10J100b20c20a15000>200=200<100d" + (ifReverseDirection ? "1" : "0") + "H100>200=300E");
            int isTimeOut = WaitACK(nodeID);
            if (isTimeOut == 0)
            {
                // Logs before returning, unlike the Z and ADP methods, which only return the code.
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, e_SOCAErrCode.SOCA_Command_Send_Fail.ToString());
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        public string InitY(int nodeID, double speedBymm = 50, bool ifReverseDirection = false)
        {
            if (IfDebug) return "";
            // Homing speed in steps: 50 mm/s / 0.0635 = 787.4, rounded to 787.
            int iSpeedY = (int)Math.Round(speedBymm / PerMMY);
            SendCommandStrings(nodeID, string.Format("b200c200a30000o1>100=100<40d{0}]1H{1}>150=150K0E",
            ifReverseDirection ? "1" : "0", iSpeedY));
            int isTimeOut = WaitACK(nodeID);
            if (isTimeOut == 0)
            {
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, e_SOCAErrCode.SOCA_Command_Send_Fail.ToString());
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        public string InitZ(int nodeID, double speedBymm = 35, bool bWaitACK = false)
        {
            if (IfDebug) return "";
            // Homing speed in steps: 35 mm/s / 0.09525 = 367.5, rounded to 367.
            int iSpeedZ = (int)Math.Round(speedBymm / PerMMZ);
            // Writes conf.InitCurrent / 10 and conf.HoldCurrent / 10 before the homing part, and
            // conf.WorkCurrent / 10 after it. The defaults give 100, 40 and 140.
            SendCommandStringsBySOCA(nodeID, string.Format("1/1b50c50J50>{0}={1}<{2}d0H{3}>{4}={5}E",
                conf.InitCurrent / 10, conf.InitCurrent / 10, conf.HoldCurrent / 10,
                iSpeedZ, conf.WorkCurrent / 10, conf.WorkCurrent / 10));
            // By default returns "" as soon as the command is sent, and only waits for an ACK when
            // bWaitACK is true.
            if (bWaitACK)
            {
                int isTimeOut = WaitACK(nodeID);
                if (isTimeOut == 0)
                {
                    MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, e_SOCAErrCode.SOCA_Command_Send_Fail.ToString());
                    return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// 液面探测
        /// </summary>
        /// <returns></returns>
        public string LiqDet(int nodeID, double startPos, double maxPos, e_LiqDetType pcd = e_LiqDetType.pLLD,
            double mmSpeedDet = 20, int liqDetSens = 5, int ADPSuckSpeed = 200, int timeout = 10,
            bool silence = false)
        {
            if (IfDebug) return "";
            bool b = false;
            // maxPos is checked against the Z limit for this node. startPos is not range-checked.
            if (maxPos > GetMaxTripZ(nodeID))
            {
                return e_SOCAErrCode.SOCA_Parameter_Wrong.ToString();
            }
            int posStartStep = (int)Math.Round(startPos / PerMMZ);
            int posMaxStep = (int)Math.Round(maxPos / PerMMZ);
            // Approach speed comes from conf.MaxSpeedBymm. The default 500 gives 5249 steps, but
            // after a MoveZ it is that move's speed.
            int maxSpeedByStep = (int)Math.Round(conf.MaxSpeedBymm / PerMMZ);
            // Detection speed in steps: 20 mm/s / 0.09525 = 210.
            int detSpeedByStep = (int)Math.Round(mmSpeedDet / PerMMZ);
            // A timeout of 1 or less becomes 10 s.
            if (timeout <= 1) timeout = 10;

            // The second part of the command gets (timeout - 1) * 1000, so 10 s gives 9000.
            // silence is written as "1" or "0".
            b = SendCommandStringsBySOCA(nodeID,
                $"1(/3T{timeout}/1b50c50a60000s{maxSpeedByStep}A{posStartStep}F1s{detSpeedByStep}A{posMaxStep}F0E/2G{(silence ? "1" : "0")}#{(timeout - 1) * 1000}k{ADPSuckSpeed}m{(int)pcd}L{liqDetSens}E)");
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        public string LiqDetWithMoment(int nodeID, double startPos, double maxPos, e_LiqDetType pcd = e_LiqDetType.pLLD,
            double mmSpeedDet = 20, int liqDetSens = 5, int ADPSuckSpeed = 200, int timeout = 10,
            e_LIQMode LiqMode = e_LIQMode.LIQMode_suction,
            int momentCurrent = 40//吸液Torque
            )
        {
            if (IfDebug) return "";
            bool b = false;
            // Same limit check and step conversions as LiqDet.
            if (maxPos > GetMaxTripZ(nodeID))
            {
                return e_SOCAErrCode.SOCA_Parameter_Wrong.ToString();
            }
            int posStartStep = (int)Math.Round(startPos / PerMMZ);
            int posMaxStep = (int)Math.Round(maxPos / PerMMZ);
            int maxSpeedByStep = (int)Math.Round(conf.MaxSpeedBymm / PerMMZ);
            int detSpeedByStep = (int)Math.Round(mmSpeedDet / PerMMZ);
            if (timeout <= 1) timeout = 10;
            // Applies momentCurrent during the approach and restores conf.WorkCurrent / 10 after
            // the detection move. LiqMode is written as its integer value in place of LiqDet's
            // silence flag.
            b = SendCommandStringsBySOCA(nodeID,
                $"1(/3T{timeout}S/1b50c50a60000s{maxSpeedByStep}A{posStartStep}>40={momentCurrent}F1s{detSpeedByStep}A{posMaxStep}F0>{conf.WorkCurrent / 10}={conf.WorkCurrent / 10}E/2G{(int)LiqMode}#{(timeout - 1) * 1000}k{ADPSuckSpeed}m{(int)pcd}L{liqDetSens}E)");
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return "";
        }

        public string MoveX(int nodeID, double value, double speedBymm = 300, double acceleration = 40000)
        {
            if (IfDebug) return "";
            // Only the upper limit is checked, and negative targets are passed through.
            if (value > GetMaxTripX(nodeID))
                return e_MotorErrorCode.ERRCODE_OVERLIMIT_D.ToString();

            // Example: value 100 mm gives 222 steps, and 300 mm/s gives 666.7, rounded to 667.
            int iSpeedX = (int)Math.Round(speedBymm / PerMMX);
            string cmd = string.Format("a{0}s{1}A{2}E", acceleration, iSpeedX, (int)Math.Round(value / PerMMX));

            // Sent through SendCommandStrings, not the SOCA path. A false result returns
            // ERRCODE_CMD_FAILED without waiting for an ACK.
            bool b = SendCommandStrings(nodeID, cmd);
            if (b)
            {
                int isTimeOut = WaitACK(nodeID);
                if ((isTimeOut == 0) || (!b))
                {
                    return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
                }
                return "";
            }
            else
                return eERRORCODE.ERRCODE_CMD_FAILED.ToString();
        }

        public string MoveY(int nodeID, double value, double speedBymm = 300, double acceleration = 40000)
        {
            if (IfDebug) return "";
            if (value > GetMaxTripY(nodeID))
                return e_MotorErrorCode.ERRCODE_OVERLIMIT_D.ToString();

            // Example: 300 mm/s gives 4724 steps per second, and value 100 mm gives 1575 steps.
            int iSpeedY = (int)Math.Round(speedBymm / PerMMY);
            string cmd = string.Format("a{0}s{1}A{2}E", acceleration, iSpeedY, (int)Math.Round(value / PerMMY));
            bool b = SendCommandStrings(nodeID, cmd);
            if (b)
            {
                int isTimeOut = WaitACK(nodeID);
                if ((isTimeOut == 0) || (!b))
                {
                    return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
                }
                return "";
            }
            else
                return eERRORCODE.ERRCODE_CMD_FAILED.ToString();
        }

        public string MoveZ(int nodeID, double value, double speedBymm = 300, double acceleration = 60000)
        {
            if (IfDebug) return "";
            // Overwrites the shared conf.MaxSpeedBymm even when the limit check below rejects the
            // move, so later LiqDet approaches use this speed.
            conf.MaxSpeedBymm = speedBymm;
            if (value > GetMaxTripZ(nodeID))
                return e_MotorErrorCode.ERRCODE_OVERLIMIT_D.ToString();

            int posByStep = (int)Math.Round(value / PerMMZ);
            int speed = (int)Math.Round(speedBymm / PerMMZ);
            string cmd = $"1/1b50c50a{acceleration}s{speed}A{posByStep}E";
            // Does not wait for an ACK or completion. Callers must use WaitActionDone to know when
            // the move ended.
            bool b = SendCommandStringsBySOCA(nodeID, cmd, false);
            if (b)
            {
                return "";
            }
            return eERRORCODE.ERRCODE_CMD_FAILED.ToString();
        }

        /// <summary>
        /// 同步马达移动
        /// </summary>
        /// <returns></returns>
        public string MoveZWithSyncEncoder(int nodeID, double value, double speedBymm = 300, double acceleration = 60000)
        {
            if (IfDebug) return "";
            conf.MaxSpeedBymm = speedBymm;
            if (value > GetMaxTripZ(nodeID))
                return e_MotorErrorCode.ERRCODE_OVERLIMIT_D.ToString();

            int posByStep = (int)Math.Round(value / PerMMZ);
            int speed = (int)Math.Round(speedBymm / PerMMZ);
            // Differs from MoveZ only by the "K1" written right after the "1/1" prefix. It also
            // sets conf.MaxSpeedBymm and does not wait.
            string cmd = $"1/1K1b50c50a{acceleration}s{speed}A{posByStep}E";
            bool b = SendCommandStringsBySOCA(nodeID, cmd, false);
            if (b)
            {
                return "";
            }
            return eERRORCODE.ERRCODE_CMD_FAILED.ToString();
        }

        /// <summary>
        /// 使用usb通讯时，先此方法打开端口
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public bool OpenPort(int comPort, int baudrate=115200)
        {
            // Returns true without reopening when already open.
            if (IfDebug || bIsOpen) return true;
            // Closes any device left open before opening with the given port and baud rate.
            CAN_Bootloader.CAN_BL_CloseDevice();
            bool b=CAN_Bootloader.CAN_BL_OpenDevice(comPort, baudrate);
            if (!b) return false;
            bIsOpen = true;
            return true;
        }

        /// <summary>
        /// 设置阿苏打堵死阈值
        /// </summary>
        /// <returns></returns>
        public string SetADPBlockThr(int nodeID, int value)
        {
            if (IfDebug) return "";
            // The setter pattern is: send, require an ACK, then return WaitActionDone's error
            // string for up to 10000 ms.
            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2%{0}E", value));
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return WaitActionDone(nodeID, 10000);
        }

        /// <summary>
        /// 设置阿苏打校准偏移
        /// </summary>
        /// <returns></returns>
        public string SetADPCalOffset(int nodeID, double value)
        {
            if (IfDebug) return "";
            // value is written with its default double formatting.
            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2e{0}E", value));
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return WaitActionDone(nodeID, 10000);
        }

        /// <summary>
        /// 设置阿苏打校准系数
        /// </summary>
        /// <returns></returns>
        public string SetADPCalRatio(int nodeID, double value)
        {
            if (IfDebug) return "";

            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2j{0}E", value));
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return WaitActionDone(nodeID, 10000);
        }

        /// <summary>
        /// 设置阿苏打判空阈值
        /// </summary>
        /// <returns></returns>
        public string SetADPEmptyThr(int nodeID, int value)
        {
            if (IfDebug) return "";
            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2${0}E", value));
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return WaitActionDone(nodeID, 10000);
        }

        /// <summary>
        /// 设置阿苏打探泡阈值
        /// </summary>
        /// <returns></returns>
        public string SetADPFoamThr(int nodeID, int value)
        {
            if (IfDebug) return "";

            // Same setter pattern, with the foam threshold written after "!".
            bool b = SendCommandStringsBySOCA(nodeID, string.Format("1/2!{0}E", value));
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return WaitActionDone(nodeID, 10000);
        }

        /// <summary>
        /// 保存阿苏打检测校准等配置
        /// </summary>
        /// <returns></returns>
        public string SaveADPSetting(int nodeID)
        {
            if (IfDebug) return "";

            // Same setter pattern, for a command without a value.
            bool b = SendCommandStringsBySOCA(nodeID, "1/2WE");
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return WaitActionDone(nodeID, 10000);
        }

        public void SetMaxTripY(int nodeID, double value)
        {
            if (IfDebug) return;
            // Writes the shared per-node entry, which GetMaxTripX and GetMaxTripZ return as well.
            maxTrip[nodeID] = value;
        }

        public void SetMaxTripZ(int nodeID, double value)
        {
            if (IfDebug) return;
            // Writes the same entry as SetMaxTripY, so the last call for a node wins for every
            // axis.
            maxTrip[nodeID] = value;
        }

        public string StopY(int nodeID)
        {
            if (IfDebug) return "";
            // Uses the raw sub-command path rather than a command string, and returns "" without
            // waiting for an ACK.
            SendCommand((uint)nodeID, eCANSUBCMD.CAN_SUBCMD_STOP);//用急停终止当前执行的指令，以便接收新指令
            return "";
        }

        public string StopZ(int nodeID)
        {
            if (IfDebug) return "";
            // On success this returns the SOCA_Command_OK name rather than "", unlike the other Z
            // methods.
            string errCode = e_SOCAErrCode.SOCA_Command_OK.ToString();
            bool b = SendCommandStringsBySOCA(nodeID, "0/3S", false);
            int isTimeOut = WaitACK(nodeID);
            if ((isTimeOut == 0) || (!b))
            {
                return e_SOCAErrCode.SOCA_Command_Send_Fail.ToString();
            }
            return errCode;
        }

        /// <summary>
        /// 等待动作完成
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string WaitActionDone(int nodeID, int timeout = 10000)
        {
            // Returns the node's stored error text as soon as its done flag is set. With the
            // default 10000 ms it polls up to 1000 times.
            if (IfDebug) return "";
            while (timeout > 0)
            {
                timeout -= 10;
                System.Threading.Thread.Sleep(10);
                // Reads the flag only and does not reset it. Whatever sets it decides when a new
                // action counts as unfinished.
                if (bActionDone.ContainsKey(nodeID) && bActionDone[nodeID])
                {
                    return strErrCode[nodeID];
                }
            }
            // With a timeout that is a multiple of 10 the loop ends at exactly 0, and the node's
            // error is then replaced by SOCA_Timeout.
            if (timeout == 0)
            {
                strErrCode[nodeID] = e_SOCAErrCode.SOCA_Timeout.ToString();
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, string.Format("Done:{0} time out\n", nodeID));
            }
            return strErrCode[nodeID].ToString();
        }

        /// <summary>
        /// 返回错误代码格式如下：
        /// nodeID:错误代码,
        /// </summary>
        /// <param name="nodeIDs"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string WaitActionDone(List<int> nodeIDs, int timeout = 10000)
        {
            if (IfDebug) return "";
            while (timeout > 0)
            {
                timeout -= 10;
                System.Threading.Thread.Sleep(10);
                // The count and error text are rebuilt on every poll, so errors are never
                // duplicated across polls.
                int count = 0;
                string errStr = "";
                for (int i = 0; i < nodeIDs.Count; i++)
                {
                    if (bActionDone.ContainsKey(nodeIDs[i]) && bActionDone[nodeIDs[i]])
                    {
                        count++;
                        // Only nodes with non-empty error text are listed. Each entry ends with a
                        // comma, so node 4 failing gives "4:" plus its code plus ",".
                        if (strErrCode.ContainsKey(nodeIDs[i]) && strErrCode[nodeIDs[i]] != "")
                        {
                            errStr += $"{nodeIDs[i]}:{strErrCode[nodeIDs[i]]},";
                        }
                    }
                }
                // Returns only when every node in the list is done. The result is "" when none
                // reported an error.
                if (count == nodeIDs.Count) return errStr;
            }
            for (int i = 0; i < nodeIDs.Count; i++)
            {
                // A node that never reported any status is marked as timed out too.
                if (!bActionDone.ContainsKey(nodeIDs[i]) || bActionDone[nodeIDs[i]] == false)
                {
                    strErrCode[nodeIDs[i]] = e_SOCAErrCode.SOCA_Timeout.ToString();
                    MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, string.Format("Done:{0} time out\n", nodeIDs[i]));
                }
            }
            // On timeout this returns only SOCA_Timeout, not the per-node list. The late nodes are
            // recorded in strErrCode.
            return e_SOCAErrCode.SOCA_Timeout.ToString();
        }

        /// <summary>
        /// Stops the receive threads and leaves the instance ready for StartNewThread again. The
        /// links are not closed here.
        /// </summary>
        public void Dispose()
        {
            exitCnt = 0;
            bExit = true;
            int i = 0;
            // Waits at most 100 * 50 ms = 5 s for SocaNodes.Count + 1 threads to report their
            // exit, then continues anyway.
            while (exitCnt < SocaNodes.Count + 1 && i < 100)
            {
                i++;
                System.Threading.Thread.Sleep(50);
            }

            ifRecvPackageCheck = false;
            exitCnt = 0;
            // Resets the exit flag so that threads started by a later ReregisterZNodeIDs do not
            // stop at once.
            bExit = false;
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "SocaXY Dispose");
        }

        /// <summary>
        /// Tcp的连接，用于开关转换板和测试台等情况
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool Connect(string ipAddress, int port)
        {
            // The TCP connect result is compared with 1, and any other value gives false.
            return tcpCan.Connect(ipAddress, port) == 1;
        }

        #region --无连接查询--

        public int CheckNode(int nodeID)
        {
            // Node IDs of 0 or below are answered with 0 without sending.
            if (nodeID <= 0) return 0;
            // Sends an empty command, and any ACK within the short wait counts as the node being
            // present.
            SendCommandStringsBySOCA(nodeID, "");
            int timeoutMs = 80;
            // Waits only 80 ms, or 8 polls. The return value is the ACK value, or 0 when there was
            // none.
            int i = WaitACK(nodeID, timeoutMs);
            return i;
        }

        public void ReregisterZNodeIDs(List<int> nodeIDs)
        {
            // Dispose must come first so the old threads stop before new ones are started for the
            // new list.
            Dispose();
            SocaNodes = nodeIDs;
            StartNewThread(SocaNodes);
        }

        /// <summary>
        /// 设置XYZ方向每步对应的移动距离
        /// </summary>
        /// <param name="axisType"></param>
        /// <param name="value"></param>
        public void SetHelicalPitch(AxisTypeEnum axisType, double value)
        {
            // Changes only the factor for later conversions. Limits in maxTrip stay in
            // millimetres, and axis types other than X, Y and Z are ignored.
            switch (axisType)
            {
                case AxisTypeEnum.X:
                    PerMMX = value;
                    break;
                case AxisTypeEnum.Y:
                    PerMMY = value;
                    break;
                case AxisTypeEnum.Z:
                    PerMMZ = value;
                    break;
            }
        }
        #endregion
    }
}
