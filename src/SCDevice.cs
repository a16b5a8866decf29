/*
 * Drives motor, pump, gripper and I/O nodes over a CAN link (USB or TCP) or an RS485 serial port
 * by turning millimetre, microlitre and current settings into short ASCII command strings. Those
 * strings go out through SendCommandStrings, SendCommandStringsBySOCA or SendCommand. Which string
 * form a node receives depends on whether its ID is in protoSOCA, so RegisteNodeID or
 * RegisteNewNodeID must run before any motion or pump call. Replies come in on driver callbacks,
 * are queued in m_CanPackage and are parsed by the RecvPackageCheck thread that OpenPort or
 * Connect starts; the parsers fill per-node dictionaries such as bActionDone, iErrCode and
 * ResponseQueryValue. WaitActionDone polls those dictionaries and maps a numeric error to an enum
 * name chosen by the node's registered device type, returning an empty string on success.
 * Distances are checked against a maximum travel and then divided by a per-axis or per-node factor
 * to get steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;
using JALNELIO.Utility;
using static JALNELIO.API.CAN_Bootloader;
using System.Net.Sockets;
using System.Net;

namespace JALNELIO.API
{
    public partial class SCDevice : IDisposable
    {

        /// <summary>
        /// IpAddress is set at constructor and build_connect function
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Port is set at constructor and build_connect function
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// the COM port into which the CAN network router is connected
        /// </summary>
        public int ComPort { get; set; }
        /// <summary>
        /// Serves the RS485 link: OpenPort names it COM plus the port number and opens it at the
        /// given baud rate, SendRS485Cmd writes frames to it, and ClosePort closes it on every
        /// non-debug call, whatever ConnectType is.
        /// </summary>
        private SerialPort serialPort = new SerialPort();

        /// <summary>
        /// SOCA模块默认配置
        /// </summary>
        private s_SOCAConf conf = new s_SOCAConf()
        {
            Acceleration = 60000d,
            MaxSpeedBymm = 500d,
            InitSpeedBymm = 35d,
            InitCurrent = 1000,
            WorkCurrent = 1400,
            HoldCurrent = 400,
            LiqDetSens = 5,
            LiqDetSpeedBymm = 30d,
            TecanVer = 12
        };

        /// <summary>
        /// TCP方式的CAN通讯
        /// </summary>
        private CanTCP tcpCan = new CanTCP();

        /// <summary>
        /// Z轴的启动电流，带力矩移动后恢复使用
        /// </summary>
        private int zStartCurrent = 100;

        /// <summary>
        /// 判断是否连接在运行机器上
        /// </summary>
        public bool IfDebug { get; set; } = false;

        /// <summary>
        /// The connection type of the device
        /// </summary>
        public e_ConnectType ConnectType { get; set; } = e_ConnectType.CONN_USB;

        public ProtocolTypeEnum ADPAndZProtocol { get; set; } = ProtocolTypeEnum.SOCA;

        /// <summary>
        /// a local mutex, not accessible by any module outside this class library, dedicated to resource usage on this host
        /// </summary>
        private Mutex muxSendCan = new Mutex();

        /// <summary>
        /// a transducer-type self-defining factor that signifies how much distance in millimeter corresponds to 1 step the the motor moves for X-axis
        /// </summary>
        private float PerMMX = 0.45f;
        /// <summary>
        /// a transducer-type self-defining factor that signifies how much distance in millimeter corresponds to 1 step the the motor moves for Y-axis
        /// </summary>
        private float PerMMY = 0.0635f;
        /// <summary>
        /// a transducer-type self-defining factor that signifies how much distance in millimeter corresponds to 1 step the the motor moves for Z-axis
        /// </summary>
        private float PerMMZ = 0.095249996f;
        /// <summary>
        /// a transducer-type self-defining factor that signifies how much distance in millimeter corresponds to 1 step the the motor moves for scanning motor
        /// </summary>
        public float PerMMScanMotor { get; set; } = 0.059f;
        /// <summary>
        /// a transducer-type self-defining factor that signifies how much volume in uL corresponds to 1 step the the motor moves for a plunger pump
        /// </summary>
        public float PerULPlungerPump { get; set; } = 8.333333f;

        /// <summary>
        /// X轴转换系数  如2.5表示，每mm是2.5个脉冲
        /// Z轴转换系数 如0.15表示，每个脉冲是0.15mm
        /// </summary>
        private Dictionary<int, float> PerMMByID = new Dictionary<int, float>();
        /// <summary>
        /// 最大行程 如: MaxTripX=400表示X轴从0到400需要400/PerMMX个脉冲
        /// </summary>
        private float MaxTripX = 500.0f;
        /// <summary>
        /// 最大行程 如: MaxTripX=400表示X轴从0到400需要400/PerMMX个脉冲
        /// </summary>
        private float MaxTripY = 400.0f;
        /// <summary>
        /// 最大行程 如: MaxTripX=400表示X轴从0到400需要400/PerMMX个脉冲
        /// </summary>
        private float MaxTripZ = 180.0f;
        /// <summary>
        /// 单个设备的最大行程（行程大于ID对应的值时，失败，主要用于X,Y,Z三轴）
        /// 如: maxTrip[1] = 400表示id=1的设备从0到400需要400/PerMMByID[1]个脉冲
        /// </summary>
        private Dictionary<int, float> maxTrip = new Dictionary<int, float>();

        //---------------------响应信息----------------------
        /// <summary>
        /// 电机当前是否在动作中
        /// </summary>
        private readonly Dictionary<int, int> OpStatus = new Dictionary<int, int>();  
        /// <summary>
        /// Per-node completion flag that WaitActionDone reads under a lock on this dictionary;
        /// ParseCanProtocalByTECAN sets it false on an ACK and true on a completion frame. An entry
        /// still true from an earlier reply ends the next wait at once, which is why GetVersion
        /// sets it to false before sending.
        /// </summary>
        protected readonly Dictionary<int, bool> bActionDone = new Dictionary<int, bool>();  
        /// <summary>
        /// Per-node ACK marker: ParseCanProtocalByTECAN stores the node ID here when an empty
        /// action frame arrives, and WaitACK returns as soon as the entry is above zero. Node 0
        /// stores 0, so it can never be seen as acknowledged; CheckNodeSOCA returns 0 for it
        /// without sending anything.
        /// </summary>
        private readonly Dictionary<int, int> bACKGotWithID = new Dictionary<int, int>();  
        private readonly Dictionary<int, int> currentposition = new Dictionary<int, int>();
        /// <summary>
        /// Last error number per node, where 0 means no error; WaitActionDone maps a nonzero value
        /// to an enum name. A node with no entry here also counts as error-free once its done flag
        /// is set.
        /// </summary>
        protected readonly Dictionary<int, int> iErrCode = new Dictionary<int, int>(); 
        /// <summary>
        /// Last query reply per node, stored as an object. Callers cast it to string and use the
        /// indexer directly, so reading a node that has never had a reply stored throws
        /// KeyNotFoundException rather than giving an empty value.
        /// </summary>
        private readonly Dictionary<int, object> ResponseQueryValue = new Dictionary<int, object>();
        /// <summary>
        /// Sub-type of each node registered as DeviceTypeEnum.SOCA. Both WaitActionDone overloads
        /// index it without a presence check to choose the error enum, so every such node needs an
        /// entry here.
        /// </summary>
        protected readonly Dictionary<int, eSubDeviceType> subDeviceType = new Dictionary<int, eSubDeviceType>();  
        /// <summary>
        /// Raw reply bytes and lengths per node. GetADPVersionSOCA and GetADPMACSOCA read
        /// uData[nodeID] and dataLen[nodeID] after a successful wait, and they test the first byte
        /// as a marker before decoding the rest.
        /// </summary>
        private s_ResponseQueryData sResponseQueryData = new s_ResponseQueryData();
        //---------------------IO状态----------------------
        private readonly int ioNum = 32;
        /// <summary>
        /// For each node, a map from input index to state. GetIOState returns the inner dictionary
        /// object itself after a refresh, and GetIOStateWithCache returns it without asking the
        /// node whenever an entry already exists.
        /// </summary>
        protected Dictionary<int, Dictionary<int, bool>> IoState = new Dictionary<int, Dictionary<int, bool>>();

        //---------------------其他----------------------
        private bool bExit = false;

        private List<VCI_CAN_OBJ> m_CanPackageObj = new List<VCI_CAN_OBJ>();
        /// <summary>
        /// Inbox shared by the driver callback and the parser thread. OnRecvPackage adds each frame
        /// under a lock on this list; RecvPackageCheck copies the frames out and clears the list
        /// under the same lock, then parses them after releasing it, so the callback is not held up
        /// while frames are decoded.
        /// </summary>
        private List<CAN_msg> m_CanPackage = new List<CAN_msg>();

        private string QueryValueStr = "";

        //SOCA通讯协议
        private byte[] rv_RxBuffer = new byte[1024];
        private int read_Index = 0;
        /// <summary>
        /// Scratch buffer for hex dumps in log lines. Both OnRecvPackage and SendRS485Cmd clear and
        /// refill it, writing each byte as two hex digits and a space, so bytes 0x0A and 0x1F give
        /// "0A 1F ".
        /// </summary>
        StringBuilder builder = new StringBuilder();

        /// <summary>
        /// Kept in a field so that Connect can hand the same delegate to tcpCan again after
        /// Disconnect has set the receive callback to null.
        /// </summary>
        private CanTCP.RxCallBackFunc tcpRxCallback = null;

        /// <summary>
        /// 各节点注册的模块类型
        /// </summary>
        private Dictionary<int, DeviceTypeEnum> deviceTypes = new Dictionary<int, DeviceTypeEnum>();

        //RS485接收缓存
        private byte[] RS485Buf = new byte[1024];
        private int RS485Cnt = 0;

        #region 事件

        /// <summary>
        /// Raised for every received frame on a new thread that OnRecvPackage starts for that
        /// frame, so handlers run alongside parsing and alongside each other, and the order in
        /// which they run is not tied to arrival order.
        /// </summary>
        public event RecvPackageHandler RecvPackage;
        public event IOStateChangedHandler IOStateChanged;
        /// <summary>
        /// Raised through RaiseSDataRecivedEvent, which unpacks an object array holding the node
        /// ID, data, last-frame flag and data type, in that order.
        /// </summary>
        public event SDataRecivedHandler SDataRecived;
        /// <summary>
        /// Raised through RaiseHeartbeatEvent with the node ID boxed as its only argument.
        /// </summary>
        public event HeartbeatHandler Heartbeat;

        /// <summary>
        /// 严重影响整个系统运行的错误抛出（如电机丢脉冲、板卡运动中掉电等），用于提前通知上位机抛出错误信息关闭系统。
        /// </summary>
        public event CriticalEvent onCriticalErrorHappened;

        /// <summary>
        /// 报文通知回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="msg"></param>
        public delegate void RecvPackageHandler(object sender, CAN_msg msg);
        /// <summary>
        /// IO状态改变通知回调函数
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="index"></param>
        /// <param name="oldState"></param>
        /// <param name="newState"></param>
        public delegate void IOStateChangedHandler(int nodeID, int index, int oldState, int newState);
        public delegate void SDataRecivedHandler(int nodeID, object data, bool isLastFrame, SDataType sDataType);
        /// <summary>
        /// 心跳回调函数
        /// </summary>
        /// <param name="nodeID"></param>
        public delegate void HeartbeatHandler(int nodeID);
        /// <summary>
        /// The critical error event by causing the program to exit
        /// </summary>
        /// <param name="message"></param>
        public delegate void CriticalEvent(string message);

        /// <summary>
        /// 注射泵速度代码
        /// </summary>
        public enum e_PUMPSpeedCode : int
        {
            /// <summary>
            /// The integer value, not the name, is written after S in the syringe-pump commands, so
            /// PPSC_1400HZ sends S11. Reordering or renumbering members changes what is sent.
            /// </summary>
            PPSC_6000HZ = 0,
            PPSC_5600HZ = 1,
            PPSC_5000HZ = 2,
            PPSC_4400HZ = 3,
            PPSC_3800HZ = 4,
            PPSC_3200HZ = 5,
            PPSC_2600HZ = 6,
            PPSC_2200HZ = 7,
            PPSC_2000HZ = 8,
            PPSC_1800HZ = 9,
            PPSC_1600HZ = 10,
            PPSC_1400HZ = 11,
            PPSC_1200HZ = 12,
            PPSC_1000HZ = 13,
        }

        #endregion
        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public unsafe SCDevice()
        {
            // Registers both receive callbacks, on CAN_Bootloader and on tcpCan, and leaves
            // ConnectType at its default CONN_USB. No link is opened until OpenPort or Connect is
            // called.
            bExit = false;
            RxCallback = new CAN_Bootloader.RxCallBackFunc(OnRecvPackage);
            CAN_Bootloader.SetRxPackageCallBack(RxCallback, null);
            tcpRxCallback = new CanTCP.RxCallBackFunc(OnRecvPackageTcp);
            tcpCan.SetRxPackageCallBack(tcpRxCallback, null);
        }

        public unsafe SCDevice(e_ConnectType connectType)
        {
            bExit = false;
            // An RS485 link registers neither CAN callback; the only receive work set up for it is
            // the SerialPort_DataReceived thread that OpenPort starts.
            if (connectType == e_ConnectType.CONN_RS485)
            {
                ConnectType = e_ConnectType.CONN_RS485;
            }
            else
            {
                // Callers wanting TCP must still call Connect; the type is stored so that frames go
                // out through the gateway.
                ConnectType = connectType;
                // Any type other than RS485, TCP included, registers both CAN receive callbacks,
                // exactly as the parameterless constructor does.
                RxCallback = new CAN_Bootloader.RxCallBackFunc(OnRecvPackage);
                CAN_Bootloader.SetRxPackageCallBack(RxCallback, null);
                tcpRxCallback = new CanTCP.RxCallBackFunc(OnRecvPackageTcp);
                tcpCan.SetRxPackageCallBack(tcpRxCallback, null);
            }
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Close USB_CAN Port
        /// </summary>
        /// <returns></returns>
        public virtual bool ClosePort()
        {
            if (IfDebug) return true;
            // Clearing the flag before closing lets a later OpenPort reopen even if the close call
            // fails. The serial port of an RS485 link is closed too.
            bIsOpen = false;
            serialPort.Close();
            // The return value is that of CAN_BL_CloseDevice alone. The serial close above returns
            // nothing, so an RS485 caller gets whatever the CAN driver reports.
            return CAN_BL_CloseDevice();
        }
        /// <summary>
        /// Set by OpenPort after a successful open and cleared by ClosePort. While it is true,
        /// OpenPort returns true at once without touching any port, even if a different COM number
        /// is asked for. Connect neither reads nor sets it.
        /// </summary>
        private bool bIsOpen = false;
        /// <summary>
        /// Open USB_CAN Port
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public bool OpenPort(int comPort, int baudrate = 115200)
        {
            if (IfDebug || bIsOpen) return true;
            ComPort = comPort;
            // The receive thread starts before the port is opened and before the link type is
            // checked. RecvPackageCheck keys itself on the COM number, so if a loop for that
            // number is already running, the new thread sees the flag and exits at once.
            Thread thr = new Thread(new ParameterizedThreadStart(RecvPackageCheck));
            thr.IsBackground = true;
            thr.Start(0);
            if (ConnectType == e_ConnectType.CONN_USB)
            {
                // Any device left open by an earlier call is closed first and that close result is
                // ignored; only the open result decides whether this returns false.
                CAN_BL_CloseDevice();
                var bCancontrolInit = CAN_BL_OpenDevice(comPort, baudrate);
                if (!bCancontrolInit) return false;
            }
            else if (ConnectType == e_ConnectType.CONN_RS485)
            {
                // The serial reader thread starts before the port is configured. If
                // serialPort.Open then throws, for example because the port does not exist, the
                // exception reaches the caller and bIsOpen stays false, but both threads have
                // already been started.
                Thread thrCom = new Thread(new ThreadStart(SerialPort_DataReceived));
                thrCom.IsBackground = true;
                thrCom.Start();
                serialPort.Close();
                serialPort.PortName = string.Format("COM{0}", comPort);
                serialPort.BaudRate = baudrate;
                serialPort.Open();
            }
            else
            {
                // Any other link type, TCP included, is refused here; a TCP link is opened through
                // Connect instead.
                return false;
            }
            bIsOpen = true;
            return true;
        }
        /// <summary>
        /// 通用等待下发完成,成功返回""
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public virtual string WaitActionDone(int nodeID, int timeout = 10000)
        {
            // In debug mode it sleeps 30 ms and reports success without reading any node state.
            if (IfDebug)
            {
                Thread.Sleep(30);
                return "";
            }
            // Polls every 5 ms and takes 5 off the budget on each pass, so the default 10000 gives
            // at most 2000 checks; real elapsed time is longer because lock and sleep overhead are
            // not counted. A timeout of 0 or less skips the loop and reports ERRCODE_TIMEOUT at
            // once.
            while (timeout > 0)
            {
                string strDevice;
                bool isDone;
                // The done flag and the error code are read under two separate short locks, the
                // same dictionaries the receive side locks when it writes them.
                lock (this.bActionDone)
                {
                    // A node with no entry yet counts as not done, so the loop keeps waiting
                    // instead of failing.
                    isDone = bActionDone.ContainsKey(nodeID) && bActionDone[nodeID];
                }
                if (isDone)
                {
                    bool errOccurred;
                    int err = 0;
                    lock (this.iErrCode)
                    {
                        // A missing error entry means success even though the done flag is set.
                        if (iErrCode.ContainsKey(nodeID))
                        {
                            err = iErrCode[nodeID];
                            errOccurred = err != 0;
                        }
                        else
                        {
                            errOccurred = false;
                        }
                    }
                    if (errOccurred)
                    {
                        // err is first cast to the generic motor enum and then mapped per device
                        // type, because the same number means different errors on different
                        // modules.
                        e_MotorErrorCode errorCode = (e_MotorErrorCode)err;
                        // The type comes from RegisteDeviceType. An unregistered node is reported
                        // as DeviceTypeEnum.Motor by GetDeviceType, which has no case of its own
                        // here and therefore lands in the default branch.
                        switch (GetDeviceType(nodeID))
                        {
                            case DeviceTypeEnum.ADP:
                                strDevice = ((e_ADPSOCONErrorCode)err).ToString();
                                break;
                            case DeviceTypeEnum.Claw:
                                // For a gripper, two generic codes are renamed: ERRCODE_LIQ_DET
                                // becomes ERRCODE_CLAMP_FAILED and ERRCODE_CMD_FAILED becomes
                                // ERRCODE_RELEASE_FAILED. ClampingByLA applies the same mapping to
                                // its own result, so callers see the same names either way.
                                if (errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET)
                                {
                                    strDevice = e_ClampErrorCode.ERRCODE_CLAMP_FAILED.ToString();
                                }
                                else if (errorCode == e_MotorErrorCode.ERRCODE_CMD_FAILED)
                                {
                                    strDevice = e_ClampErrorCode.ERRCODE_RELEASE_FAILED.ToString();
                                }
                                else
                                {
                                    strDevice = errorCode.ToString();
                                }
                                break;
                            case DeviceTypeEnum.SOCA:
                                // Indexes subDeviceType directly, so a node registered as SOCA
                                // must also have a sub-type entry, or this throws
                                // KeyNotFoundException.
                                switch (subDeviceType[nodeID])
                                {
                                    case eSubDeviceType.ZAxis:
                                        // On a Z axis, ERRCODE_LIQ_DET ends the wait as success
                                        // and nothing is logged.
                                        if (errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET)
                                        {
                                            return "";
                                        }
                                        strDevice = errorCode.ToString();
                                        break;
                                    case eSubDeviceType.ADP_JALNELIO:
                                        strDevice = ((e_ADPSOCONErrorCode)errorCode).ToString();
                                        break;
                                    case eSubDeviceType.ADP_Tecan:
                                    case eSubDeviceType.ADP_Hamilton:
                                        strDevice = ((e_ADPErrorCode)errorCode).ToString();
                                        break;
                                    default:
                                        strDevice = ((e_SOCAErrCode)errorCode).ToString();
                                        break;
                                }
                                break;
                            case DeviceTypeEnum.SyringePump:
                                strDevice = ((e_SyringePumpErrorCode)errorCode).ToString();
                                break;
                            case DeviceTypeEnum.Normal:
                                strDevice = errorCode.ToString();
                                break;
                            default:
                                // Reached by unregistered (Motor) nodes and by any type not listed
                                // above: ERRCODE_LIQ_DET counts as success, as it does for a SOCA
                                // Z axis, and every other code keeps its generic motor name.
                                if (errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET)
                                {
                                    return "";
                                }
                                strDevice = errorCode.ToString();
                                break;
                        }
                        // Each mapped error is logged for the node and then returned. The success
                        // path and the liquid-detected cases log nothing.
                        Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, "WaitActionDone Err:" + strDevice);
                        return strDevice;
                    }
                    return "";
                }

                timeout -= 5;
                Thread.Sleep(5);
            }
            
            // Reached only when the budget runs out before the done flag turns true; a node that
            // finished with an error has already returned above.
            Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, "WaitActionDone Err:time out");
            return e_MotorErrorCode.ERRCODE_TIMEOUT.ToString();
        }
        /// <summary>
        /// 通用等待下发完成 成功返回""
        /// </summary>
        /// <param name="nodeIDs"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public virtual string WaitActionDone(List<int> nodeIDs, int timeout = 10000)
        {
            // In debug mode it sleeps 100 ms and reports success for the whole list.
            if (IfDebug)
            {
                Thread.Sleep(100);
                return "";
            }
            string listErrorCode = "";
            // Each pass rebuilds the error text from scratch, so only the errors seen on the last
            // pass are reported. With an empty list, nCount equals Count on the first pass and ""
            // is returned at once.
            while (timeout > 0)
            {
                int nCount = 0;
                listErrorCode = "";
                for (int i = 0; i < nodeIDs.Count; i++)
                {
                    bool isDone;
                    lock (this.bActionDone)
                    {
                        isDone = bActionDone.ContainsKey(nodeIDs[i]) && bActionDone[nodeIDs[i]];
                    }
                    if (isDone)
                    {
                        bool errorOccurred;
                        int err = 0;
                        lock (this.iErrCode)
                        {
                            if (iErrCode.ContainsKey(nodeIDs[i]))
                            {
                                err = iErrCode[nodeIDs[i]];
                                errorOccurred = err != 0;
                            }
                            else
                            {
                                errorOccurred = false;
                            }
                        }
                        // A node counts as finished whether or not it ended with an error. The
                        // wait therefore ends only when every node is done, and an early error
                        // from one node does not cut the wait short.
                        nCount++;
                        if (errorOccurred)
                        {
                            e_MotorErrorCode errorCode = (e_MotorErrorCode)err;
                            switch (GetDeviceType(nodeIDs[i]))
                            {
                                case DeviceTypeEnum.ADP:
                                    // Each error is appended as node, colon, name and comma; node
                                    // 5 mapped to ERRCODE_CMD_FAILED adds "5:ERRCODE_CMD_FAILED,",
                                    // and the text keeps its trailing comma.
                                    listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_ADPSOCONErrorCode)err);
                                    break;
                                case DeviceTypeEnum.Claw:
                                    if (errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET)
                                    {
                                        listErrorCode += string.Format("{0}:{1},", nodeIDs[i], e_ClampErrorCode.ERRCODE_CLAMP_FAILED);
                                    }
                                    else if (errorCode == e_MotorErrorCode.ERRCODE_CMD_FAILED)
                                    {
                                        listErrorCode += string.Format("{0}:{1},", nodeIDs[i], e_ClampErrorCode.ERRCODE_RELEASE_FAILED);
                                    }
                                    else
                                    {
                                        listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_MotorErrorCode)err);
                                    }
                                    break;
                                case DeviceTypeEnum.SOCA:
                                    switch (subDeviceType[nodeIDs[i]])
                                    {
                                        case eSubDeviceType.ZAxis:
                                            // ERRCODE_LIQ_DET on a Z axis adds nothing, so that
                                            // node counts as a clean finish.
                                            if (!(errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET))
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
                                case DeviceTypeEnum.Normal:
                                    listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_MotorErrorCode)err);
                                    break;
                                default:
                                    if (!(errorCode == e_MotorErrorCode.ERRCODE_LIQ_DET))
                                    {
                                        listErrorCode += string.Format("{0}:{1},", nodeIDs[i], (e_MotorErrorCode)err);
                                    }
                                    break;
                            }
                        }
                    }
                }
                if (nCount == nodeIDs.Count)
                    return listErrorCode;//if all motors are all done and NO error, return right away
                // Same 5 ms step as the single-node overload, so a budget of 10000 allows about
                // 2000 passes over the whole list.
                timeout -= 5;
                Thread.Sleep(5);
            }//while
            // Timeout reporting covers every node that is not done, including a node that never
            // had an entry.
            for (int i = 0; i < nodeIDs.Count; i++)
            {
                lock (this.bActionDone)
                {
                    if (!bActionDone.ContainsKey(nodeIDs[i]) || !bActionDone[nodeIDs[i]])
                    {
                        listErrorCode += string.Format("{0}:time out,", nodeIDs[i]);
                    }
                }
            }
            // The timeout text combines the errors from the last pass with "node:time out,"
            // entries. If node 3 failed and node 4 never finished, the result is
            // "3:ERRCODE_CMD_FAILED,4:time out,".
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, "WaitActionDone Err:" + listErrorCode);
            return listErrorCode; //all motors are NOT all done, OR return time out. 
        }
        /// <summary>
        /// Only sets bExit, which ends each RecvPackageCheck loop of this instance on its next pass
        /// and frees its link key. Ports, sockets and callbacks are left as they are, so ClosePort
        /// or Disconnect still has to be called.
        /// </summary>
        public void Dispose()
        {
            bExit = true;
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "Exit SCDevice");
        }
        /// <summary>
        /// Starts a receive thread and then connects tcpCan; success is a return of exactly 1 from
        /// tcpCan.Connect. The thread key is "address,port" only when ConnectType is not CONN_USB;
        /// with the default CONN_USB it is the COM number. The thread keeps running even if the
        /// connect fails.
        /// </summary>
        public unsafe bool Connect(string ipAddress, int port)
        {
            if (IfDebug) return true;
            // Disconnect removes the receive callback, so it is set again for this link.
            tcpCan.SetRxPackageCallBack(tcpRxCallback, null);
            this.IpAddress = ipAddress;
            this.Port = port;
            Thread thr = new Thread(new ParameterizedThreadStart(RecvPackageCheck));
            thr.IsBackground = true;
            thr.Start(0);
            return tcpCan.Connect(ipAddress, port) == 1;
        }
        /// <summary>
        /// The callback is removed first and then the link is closed. bExit is not set, so the
        /// thread started by Connect keeps polling its queue until Dispose.
        /// </summary>
        public unsafe void Disconnect()
        {
            tcpCan.SetRxPackageCallBack(null, null);
            tcpCan.Disconnect();
        }

        /// <summary>
        /// 电机初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedBymm"></param>
        /// <param name="speedStartBymm"></param>
        /// <param name="speedStopBymm"></param>
        /// <param name="acceleration"></param>
        /// <param name="startCurrent"></param>
        /// <param name="uniformCurrent"></param>
        /// <param name="holdCurrent"></param>
        /// <param name="direction"></param>
        /// <param name="syncEncoder"></param>
        /// <param name="ifMicrostep"></param>
        /// <param name="microstepMode"></param>
        /// <returns></returns>
        public string InitX(int nodeID, float speedBymm = 35, float speedStartBymm = 20, float speedStopBymm = 20, float acceleration = 30000, int startCurrent = 100, int uniformCurrent = 100, int holdCurrent = 40, int direction = 1, bool syncEncoder = false, bool ifMicrostep = true, int microstepMode = 64)
        {
            // Speeds are converted from mm/s to steps by dividing by the X factor and rounding:
            // with the default 0.45, a speed of 35 gives 77.8, sent as 78, and 20 gives 44.4, sent
            // as 44. Acceleration and the currents are sent unconverted.
            float perMM = GetPerMM(AxisTypeEnum.X, nodeID);
            int speedByStep = (int)Math.Round(speedBymm / perMM);
            int speedStartByStep = (int)Math.Round(speedStartBymm / perMM);
            int speedStopByStep = (int)Math.Round(speedStopBymm / perMM);
            // Each letter is followed by the value bound to it here: b start speed, c stop speed,
            // a acceleration, > start current, = uniform current, < hold current, d direction, H
            // the converted speed and K the encoder-sync flag. The X part appears only when
            // ifMicrostep is true, and E ends the string.
            var result = SendCommandStrings(nodeID, string.Format("{0}o1b{1}c{2}a{3}>{4}={5}<{6}d{7}H{8}K{9}E",
                                                                              ifMicrostep ? string.Format("X{0}", microstepMode) : "", speedStartByStep, speedStopByStep, acceleration,
                                                                              startCurrent, uniformCurrent, holdCurrent, direction,
                                                                              speedByStep, syncEncoder ? "1" : "0"));
            if (result != "")
            {
                // A failure is wrapped in a message that names the node, logged and returned, so
                // callers should test for a non-empty string rather than for a particular error
                // name.
                result = string.Format(string.Format("初始化X{0}失败！[{1}]", nodeID, result));
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// Z轴初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedBymm"></param>
        /// <param name="speedStartBymm"></param>
        /// <param name="acceleration"></param>
        /// <param name="startCurrent"></param>
        /// <param name="holdCurrent"></param>
        /// <param name="direction"></param>
        /// <param name="syncEncoder"></param>
        /// <param name="encoderZeroing"></param>
        /// <param name="ifMicrostep"></param>
        /// <param name="microstepMode"></param>
        /// <returns></returns>
        public string InitZ(int nodeID, float speedBymm = 35, float speedStartBymm = 20, float acceleration = 30000, int startCurrent = 100, int holdCurrent = 40, int direction = 1, bool syncEncoder = false, bool encoderZeroing = true, bool ifMicrostep = false, int microstepMode = 64)
        {
            float perMM = GetPerMM(AxisTypeEnum.Z, nodeID);
            int speedByStep = (int)Math.Round(speedBymm / perMM);
            int speedStartByStep = (int)Math.Round(speedStartBymm / perMM);
            // SOCA nodes go to InitZSOCA, which converts the speeds again and also stores
            // startCurrent in zStartCurrent for later torque-limited moves.
            if (protoSOCA.Contains(nodeID))
            {
                return InitZSOCA(nodeID, speedBymm, speedStartBymm, acceleration, startCurrent, holdCurrent);
            }
            else
            {
                // startCurrent fills both > and =, and the converted start speed fills both b and
                // c. encoderZeroing selects ]1 or ]0. Unlike InitX and InitY, this path returns
                // the result without wrapping or logging it.
                return SendCommandStrings(nodeID, string.Format("{0}o1b{1}c{1}a{2}>{3}={4}<{5}d{6}{7}H{8}K{9}A20E",
                                                                     ifMicrostep ? string.Format("X{0}", microstepMode) : "", speedStartByStep, acceleration,
                                                                     startCurrent, startCurrent, holdCurrent, direction,
                                                                     encoderZeroing ? "]1" : "]0", speedByStep, syncEncoder ? "1" : "0"));
            }
        }

        /// <summary>
        /// Y轴初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedBymm"></param>
        /// <param name="speedStartBymm"></param>
        /// <param name="acceleration"></param>
        /// <param name="startCurrent"></param>
        /// <param name="holdCurrent"></param>
        /// <param name="direction"></param>
        /// <param name="syncEncoder"></param>
        /// <param name="initCurrent"></param>
        /// <param name="encoderZeroing"></param>
        /// <param name="ifMicrostep"></param>
        /// <param name="microstepMode"></param>
        /// <returns></returns>
        public string InitY(int nodeID, float speedBymm = 35, float speedStartBymm = 20, float acceleration = 30000, int startCurrent = 100, int holdCurrent = 40, int direction = 1, bool syncEncoder = false, int initCurrent = 60, bool encoderZeroing = true, bool ifMicrostep = false, int microstepMode = 64)
        {
            float perMM = GetPerMM(AxisTypeEnum.Y, nodeID);
            int speedByStep = (int)Math.Round(speedBymm / perMM);
            int speedStartByStep = (int)Math.Round(speedStartBymm / perMM);
            // Currents are set twice. Before homing, > and = take initCurrent, or startCurrent
            // when initCurrent is 0; after K the string sets >startCurrent, =startCurrent and
            // <holdCurrent. With the defaults that is 60/60 for homing, then 100/100 with hold 40.
            var result = SendCommandStrings(nodeID, string.Format("{0}o1b{1}c{1}a{2}>{3}={4}d{5}{6}H{7}K{8}>{9}={10}<{11}E",
                                                                              ifMicrostep ? string.Format("X{0}", microstepMode) : "", speedStartByStep, acceleration,
                                                                              initCurrent != 0 ? initCurrent : startCurrent, initCurrent != 0 ? initCurrent : startCurrent, direction,
                                                                              encoderZeroing ? "]1" : "]0", speedByStep, syncEncoder ? "1" : "0", startCurrent, startCurrent, holdCurrent));
            if (result != "")
            {
                result = string.Format(string.Format("初始化Y{0}失败！[{1}]", nodeID, result));
                Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                return result;
            }
            return "";
        }

        /// <summary>
        /// 吸液泵初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="maxVolume"></param>
        /// <returns></returns>
        public string InitSOPA(int nodeID, float maxVolume = 1000)
        {
            string result = "";
            // SOCA nodes go to InitADPSOCA, which raises volumes below 10 to 10. Other nodes get C
            // with the volume followed by HE, or just HE when maxVolume is 0, so no C part is
            // sent.
            if (protoSOCA.Contains(nodeID))
            {
                result = InitADPSOCA(nodeID, maxVolume);
            }
            else
            {
                result = SendCommandStrings(nodeID, (maxVolume != 0 ? string.Format("C{0}", maxVolume) : "") + "HE");
            }
            return result;
        }

        /// <summary>
        /// 液面探测
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedBymm"></param>
        /// <param name="liqSpeedBymm"></param>
        /// <param name="startBymm"></param>
        /// <param name="maxBymm"></param>
        /// <param name="sens"></param>
        /// <param name="type"></param>
        /// <param name="sopaID"></param>
        /// <param name="adpSuckSpeed"></param>
        /// <param name="liqMode"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string LiqDet(int nodeID, float speedBymm, float liqSpeedBymm, float startBymm, float maxBymm, int sens, int type, int sopaID, int adpSuckSpeed = 300, int liqMode = 0, int timeout = 0)
        {
            string result = "";
            // Not offered for SOCA nodes, which use LiqDetSOCA instead: the call returns
            // ERRCODE_INAPPLICABLE and sends nothing.
            if (protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            else
            {
                result = SOPALiqDet(sopaID, sens, adpSuckSpeed, type, false, false, liqMode, timeout);//先执行，等待SOPALiqDet的回调函数启动监控电流
                // If starting detection on the pump fails, the Z node is sent the stop sub-command
                // before returning, and the returned message names the pump's ID, not the Z
                // node's.
                if (result != "")
                {
                    SendCommand((uint)nodeID, eCANSUBCMD.CAN_SUBCMD_STOP, true);
                    result = string.Format(string.Format("执行命令失败ID={0}！[{1}]", sopaID, result));
                    Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                    return result;
                }
                // Speeds and positions use the Z factor, or the node's own factor if one has been
                // set. With 0.09525, 20 mm becomes 210 steps and 100 mm becomes 1050.
                int speedByStep = (int)Math.Round(speedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
                int liqSpeedByStep = (int)Math.Round(liqSpeedBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
                int posMaxStep = (int)Math.Round(maxBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
                int posStartStep = (int)Math.Round(startBymm / GetPerMM(AxisTypeEnum.Z, nodeID));
                // The Z node moves to the start position at the fast speed, sends F1, moves at the
                // detection speed toward maxBymm and sends F0 before E.
                result = SendCommandStrings(nodeID, string.Format("s{0}A{1}F1s{2}A{3}F0E", speedByStep, posStartStep, liqSpeedByStep, posMaxStep));
                // A result equal to the ERRCODE_LIQ_DET name becomes success; any other non-empty
                // result is returned unchanged.
                if (result == e_MotorErrorCode.ERRCODE_LIQ_DET.ToString()) result = "";
                return result;
            }
        }

        /// <summary>
        /// 按步数液面探测
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speed"></param>
        /// <param name="liqSpeed"></param>
        /// <param name="start"></param>
        /// <param name="max"></param>
        /// <param name="sens"></param>
        /// <param name="type"></param>
        /// <param name="sopaID"></param>
        /// <param name="adpSuckSpeed"></param>
        /// <param name="liqMode"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string LiqDetByStep(int nodeID, int speed, int liqSpeed, int start, int max, int sens, int type, int sopaID, int adpSuckSpeed = 300, int liqMode = 0, int timeout = 0)
        {
            string result = "";
            if (protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            else
            {
                result = SOPALiqDet(sopaID, sens, adpSuckSpeed, type, false, false, liqMode, timeout);//先执行，等待SOPALiqDet的回调函数启动监控电流
                if (result != "")
                {
                    SendCommand((uint)nodeID, eCANSUBCMD.CAN_SUBCMD_STOP, true);
                    result = string.Format(string.Format("执行命令失败ID={0}！[{1}]", sopaID, result));
                    Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, result);
                    return result;
                }
                // Same sequence as LiqDet, but every speed and position is taken as steps and sent
                // unconverted.
                result = SendCommandStrings(nodeID, string.Format("s{0}A{1}F1s{2}A{3}F0E", speed, start, liqSpeed, max));
                if (result == e_MotorErrorCode.ERRCODE_LIQ_DET.ToString()) result = "";
                return result;
            }
        }

        /// <summary>
        /// sopa液面探测 在sopa回零之后可启动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="sens"></param>
        /// <param name="speed"></param>
        /// <param name="type"></param>
        /// <param name="bWait"></param>
        /// <param name="ifCurveout"></param>
        /// <param name="liqMode"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string SOPALiqDet(int nodeID, int sens = 10, int speed = 200, int type = 0, bool bWait = false, bool ifCurveout = false, int liqMode = 0, int timeout = 0)
        {
            string result = "";
            // timeout is given in seconds and multiplied by 1000 for the # part, so 5 sends #5000;
            // 0 or less leaves # out. The remaining fields follow in order: @ curve flag, k speed,
            // m type, G liqMode, L sensitivity, then @0.
            result = SendCommandStrings(nodeID, string.Format("@{0}{1}k{2}m{3}G{4}L{5}@0E", ifCurveout ? 1 : 0, timeout > 0 ? string.Format("#{0}", timeout * 1000) : "", speed, type, liqMode, sens));
            // Without bWait the call returns once the send result is known. LiqDet passes false
            // here so that its Z move follows right after.
            if (bWait)
            {
                if (result == "") result = WaitActionDone(nodeID);
            }
            return result;
        }

        /// <summary>
        /// 使能跟随
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="enable"></param>
        /// <returns></returns>
        public string EnableTrack(int nodeID, bool enable)
        {
            // SOCA nodes get the Y flag addressed to their Z part through EnableTrackZSOCA; other
            // nodes get Y1E or Y0E.
            if (protoSOCA.Contains(nodeID))
            {
                return EnableTrackZSOCA(nodeID, enable);
            }
            else
            {
                return SendCommandStrings(nodeID, "Y" + (enable ? "1" : "0") + "E");
            }
        }
        /// <summary>
        /// 使能跟随并开启编码器反馈
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="enable"></param>
        /// <returns></returns>
        public string EnableTrackWithEncoder(int nodeID, bool enable)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return EnableTrackWithEncoderSOCA(nodeID, enable);
            }
            else
            {
                // Y and K are always set to the same value, so disabling tracking also sends K0.
                return SendCommandStrings(nodeID, "Y" + (enable ? "1" : "0") + "K" + (enable ? "1" : "0") + "E");
            }
        }

        /// <summary>
        /// 获取X轴实际值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetX(int nodeID)
        {
            if (IfDebug) return 0;
            // Reads query 27 through GetDecoderValue and multiplies the count by the X factor;
            // with 0.45, a count of 1000 gives 450. A null reply gives 0, while a non-numeric one
            // throws in Int32.Parse.
            float result = GetDecoderValue(nodeID, 27) * GetPerMM(AxisTypeEnum.X, nodeID);
            return result;
        }



        public float GetXPos(int nodeID)
        {
            if (IfDebug) return 0;
            // Reads query 18 through GetPosValue instead of query 27, with the same X factor.
            float result = GetPosValue(nodeID, 18) * GetPerMM(AxisTypeEnum.X, nodeID);
            return result;
        }

        /// <summary>
        /// 获取Y轴实际值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetY(int nodeID)
        {
            if (IfDebug) return 0;
            // With the Y factor 0.0635, a count of 1000 gives 63.5.
            float result = GetDecoderValue(nodeID, 27) * GetPerMM(AxisTypeEnum.Y, nodeID);
            return result;
        }
        public float GetYPos(int nodeID)
        {
            if (IfDebug) return 0;
            float result = GetPosValue(nodeID, 18) * GetPerMM(AxisTypeEnum.Y, nodeID);
            return result;
        }

        /// <summary>
        /// 获取Z轴实际值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetZ(int nodeID)
        {
            if (IfDebug) return 0;

            // SOCA nodes are read through GetZSOCA, which takes the absolute value of the step
            // count; other nodes keep the sign of the query-18 count.
            if (protoSOCA.Contains(nodeID))
            {
                return GetZSOCA(nodeID);
            }
            else
            {
                float result = GetPosValue(nodeID, 18) * GetPerMM(AxisTypeEnum.Z, nodeID);
                return result;
            }
        }


        /// <summary>
        /// 获取Pos轴实际值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetPos(int nodeID)
        {
            if (IfDebug) return 0;
            // AxisTypeEnum.Other gives a factor of 1 unless SetPerMMByID set one, so by default
            // the raw count is returned as a float.
            float result = GetPosValue(nodeID, 18) * GetPerMM(AxisTypeEnum.Other, nodeID);
            return result;
        }

        /// <summary>
        /// 获取扫描电机实际值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public float GetScanMotor(int nodeID)
        {
            if (IfDebug) return 0;
            // Uses PerMMScanMotor directly, so a per-node factor from SetPerMMByID has no effect
            // here.
            float result = GetDecoderValue(nodeID, 27) * PerMMScanMotor;
            return result;
        }

        /// <summary>
        /// X轴移动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="alarmSettings"></param>
        /// <returns></returns>
        public string MoveX(int nodeID, float distance, float speed = 250, AlarmSettings alarmSettings = AlarmSettings.None)
        {
            string result = "";
            float perMM = GetPerMM(AxisTypeEnum.X, nodeID);
            int speedByStep = (int)Math.Round(speed / perMM);
            int distanceByStep = (int)Math.Round(distance / perMM);
            float maxTrip = GetMaxTrip(AxisTypeEnum.X, nodeID);
            // The travel limit is checked on the millimetre value before anything is sent, and a
            // limit of 0 turns the check off. With MaxTripX 500, a distance of 520 returns
            // ERRCODE_EXCEED_MAX_TRIP and nothing is sent, while any negative distance passes.
            if (maxTrip != 0 && distance > maxTrip) return e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString();
            // A non-None alarm setting puts F with its integer value before the move and F0 after
            // it; None leaves both parts out.
            result = SendCommandStrings(nodeID, string.Format("{0}s{1}A{2}{3}E", alarmSettings != 0 ? string.Format("F{0}", (int)alarmSettings) : "",
                                speedByStep, distanceByStep, alarmSettings != 0 ? "F0" : ""));
            return result;
        }

        /// <summary>
        /// Same conversion and trip check as MoveX, using the Y factor and no alarm wrapping. With
        /// 0.0635, a speed of 250 becomes 3937 steps and 10 mm becomes 157 steps.
        /// </summary>
        public virtual string MoveY(int nodeID, float distance, float speed = 250)
        {
            string result = "";
            float perMM = GetPerMM(AxisTypeEnum.Y, nodeID);
            int speedByStep = (int)Math.Round(speed / perMM);
            int distanceByStep = (int)Math.Round(distance / perMM);
            float maxTrip = GetMaxTrip(AxisTypeEnum.Y, nodeID);
            if (maxTrip != 0 && distance > maxTrip) return e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString();
            result = SendCommandStrings(nodeID, string.Format("s{0}A{1}E", speedByStep, distanceByStep));
            return result;
        }

        /// <summary>
        /// The travel check runs for SOCA nodes too, before the branch to MoveZSOCA. ifWait is
        /// passed only on the non-SOCA path.
        /// </summary>
        public string MoveZ(int nodeID, float distance, float speed = 250, bool ifWait = true, bool syncEncoder = false)
        {
            string result = "";
            float perMM = GetPerMM(AxisTypeEnum.Z, nodeID);
            int speedByStep = (int)Math.Round(speed / perMM);
            int distanceByStep = (int)Math.Round(distance / perMM);
            float maxTrip = GetMaxTrip(AxisTypeEnum.Z, nodeID);
            if (maxTrip != 0 && distance > maxTrip) return e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString();
            if (protoSOCA.Contains(nodeID))
            {
                result = MoveZSOCA(nodeID, distance, speed, syncEncoder);
            }
            else
            {
                result = SendCommandStrings(nodeID, string.Format("K{0}s{1}A{2}E", syncEncoder ? "1" : "0", speedByStep, distanceByStep), ifWait);
            }
            return result;
        }

        /// <summary>
        /// Lowers the start and run currents to momentCurrent for this move, then restores them to
        /// zStartCurrent. zStartCurrent is set only by InitZSOCA and InitSOCA (default 100).
        /// </summary>
        public string MoveZWithMoment(int nodeID, float distance, float speed = 250, bool ifWait = true, bool syncEncoder = false, int momentCurrent = 40)
        {
            string result = "";
            float perMM = GetPerMM(AxisTypeEnum.Z, nodeID);
            int speedByStep = (int)Math.Round(speed / perMM);
            int distanceByStep = (int)Math.Round(distance / perMM);
            float maxTrip = GetMaxTrip(AxisTypeEnum.Z, nodeID);
            if (maxTrip != 0 && distance > maxTrip) return e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString();
            if (protoSOCA.Contains(nodeID))
            {
                result = MoveZSOCAWithMoment(nodeID, distance, speed, syncEncoder, momentCurrent);
            }
            else
            {
                // The restore at the end of the command uses zStartCurrent. If this instance has
                // never run InitZSOCA or InitSOCA, that is the field's default of 100.
                result = SendCommandStrings(nodeID, string.Format("K{0}>{1}={2}s{3}A{4}>{5}={6}E", syncEncoder ? "1" : "0", momentCurrent, momentCurrent, speedByStep, distanceByStep, zStartCurrent, zStartCurrent), ifWait);
            }
            return result;
        }

        public string MoveZWithSyncEncoder(int nodeID, float distance, float speed = 250)
        {
            string result = "";
            float perMM = GetPerMM(AxisTypeEnum.Z, nodeID);
            int speedByStep = (int)Math.Round(speed / perMM);
            int distanceByStep = (int)Math.Round(distance / perMM);
            float maxTrip = GetMaxTrip(AxisTypeEnum.Z, nodeID);
            if (maxTrip != 0 && distance > maxTrip) return e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString();
            if (protoSOCA.Contains(nodeID))
            {
                // SOCA nodes get MoveZSOCA with syncEncoder false, so their command carries K0;
                // the fixed K1 prefix applies only to the non-SOCA string below.
                result = MoveZSOCA(nodeID, distance, speed, false);
            }
            else
            {
                result = SendCommandStrings(nodeID, string.Format("K1s{0}A{1}E", speedByStep, distanceByStep));
            }
            return result;
        }

        /// <summary>
        /// PosY轴移动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="ifRelativeDistance"></param>
        /// <returns></returns>
        public string Move(int nodeID, float distance, float speed = 250, bool ifRelativeDistance = false)
        {
            string result = "";
            // AxisTypeEnum.Other has factor 1 and limit 0 unless per-node values were set, so by
            // default the values go out as steps and no limit applies. Relative moves (R) skip the
            // trip check, since a relative value gives no end position to compare.
            float perMM = GetPerMM(AxisTypeEnum.Other, nodeID);
            int speedByStep = (int)Math.Round(speed / perMM);
            int distanceByStep = (int)Math.Round(distance / perMM);
            float maxTrip = GetMaxTrip(AxisTypeEnum.Other, nodeID);
            if (maxTrip != 0 && !ifRelativeDistance && distance > maxTrip) return e_CommonErrorCode.ERRCODE_EXCEED_MAX_TRIP.ToString();
            result = SendCommandStrings(nodeID, string.Format("s{0}{1}{2}E", speedByStep, ifRelativeDistance ? "R" : "A", distanceByStep));
            return result;
        }

        /// <summary>
        /// 蠕动泵移动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public string MovePeristalticPump(int nodeID, float distance, float speed = 500)
        {
            string result = "";
            // Speed and distance are written into the string as given, with no factor and no
            // rounding, and R makes the move relative.
            result = SendCommandStrings(nodeID, string.Format("s{0}R{1}E", speed, distance));
            return result;
        }

        /// <summary>
        /// 停止电机
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string Stop(int nodeID)
        {
            // SendCommand signals success by returning the node ID as text; any other return maps
            // to ERRCODE_CMD_FAILED.
            var result = SendCommand((uint)nodeID, eCANSUBCMD.CAN_SUBCMD_STOP, false);
            if (result == nodeID.ToString())
            {
                return "";
            }
            else
            {
                return eERRORCODE.ERRCODE_CMD_FAILED.ToString();
            }
        }

        /// <summary>
        /// Stops each node in list order and discards the individual results, so this returns ""
        /// even when some stops failed. In debug mode nothing is sent.
        /// </summary>
        public string Stop(List<int> nodeIDs)
        {
            if (IfDebug) return "";
            foreach (var item in nodeIDs)
            {
                Stop(item);
            }
            return "";
        }



        /// <summary>
        /// 按步数电机移动
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="ifRelativeDistance"></param>
        /// <param name="ifWait"></param>
        /// <param name="acceleration"></param>
        /// <param name="startSpeed"></param>
        /// <param name="stopSpeed"></param>
        /// <param name="alarmSettings"></param>
        /// <returns></returns>
        public string MoveStep(int nodeID, int distance, int speed, bool ifRelativeDistance = false, bool ifWait = true, int acceleration = 0, int startSpeed = 0, int stopSpeed = 0, AlarmSettings alarmSettings = AlarmSettings.None)
        {
            // Optional parts are written only when above 0: acceleration, start speed, stop speed
            // and speed. For example distance 500, speed 1000 and relative, with everything else
            // at its default, sends s1000R500E.
            string result = SendCommandStrings(nodeID, string.Format("{0}{1}{2}{3}{4}{5}{6}{7}E", alarmSettings != 0 ? string.Format("F{0}", (int)alarmSettings) : "", acceleration > 0 ? string.Format("a{0}", acceleration) : "",
                                                                      startSpeed > 0 ? string.Format("b{0}", startSpeed) : "", stopSpeed > 0 ? string.Format("c{0}", stopSpeed) : "", speed > 0 ? string.Format("s{0}", speed) : "", ifRelativeDistance ? "R" : "A", distance, alarmSettings != 0 ? "F0" : ""), ifWait);
            return result;
        }

        /// <summary>
        /// 设置电机最大速度，启始速度和停止速度,默认可以直接在完成此接口后直接WaitActionDone
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="maxSpeed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="stopSpeed"></param>
        /// <param name="ifWait"></param>
        /// <param name="acceleration"></param>
        /// <returns></returns>
        public string SetDeviceMovePara(int nodeID, int maxSpeed = 0, int acceleration = 0, int startSpeed = 0, int stopSpeed = 0, bool ifWait = true)
        {
            // If all four values are 0, success is returned and nothing is sent. Zero parts are
            // left out and the send result is not checked: with ifWait the outcome comes only from
            // WaitActionDone with a 2000 ms budget, and without it "" is returned.
            if (maxSpeed == 0 && acceleration == 0 && startSpeed == 0 && stopSpeed == 0) return "";
            SendCommandStrings(nodeID, (maxSpeed != 0 ? string.Format("s{0}", maxSpeed) : "") + (acceleration != 0 ? string.Format("a{0}", acceleration) : "") + (startSpeed != 0 ? string.Format("b{0}", startSpeed) : "") + (stopSpeed != 0 ? string.Format("c{0}", stopSpeed) : "") + "E");
            if (ifWait)
            {
                return WaitActionDone(nodeID, 2000);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 吸液 带z轴
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="aspirationVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="zNodeID"></param>
        /// <param name="ifFollowup"></param>
        /// <param name="ifCheck"></param>
        /// <param name="ifMicroVol"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="maxDistance"></param>
        /// <param name="evacuationGap"></param>
        /// <param name="ifCurveout"></param>
        /// <param name="stopSpeed"></param>
        /// <returns></returns>
        public string AspirateWithZ(int nodeID, float aspirationVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, int zNodeID = 0, bool ifFollowup = false, bool ifCheck = false, bool ifMicroVol = false, float followupSpeed = 10, float followupDistance = 3, float maxDistance = 0, float evacuationGap = 0, bool ifCurveout = false, float stopSpeed = 0)
        {
            string result = "";
            // A stop speed of 0 means the start speed is used.
            if (stopSpeed == 0) stopSpeed = startSpeed;
            if (ifFollowup)
            {
                // Follow-up distance and speed are converted with the PerMMZ field directly, so a
                // per-node factor from SetPerMMByID is not applied. With 0.09525, 3 mm becomes 31
                // steps.
                int followDistanceMM = (int)Math.Round(followupDistance / PerMMZ);
                // When maxDistance is set, the follow distance is shortened so the Z axis stops at
                // that limit: maxDistance 100 mm gives 1050 steps, so with the axis at 1040 the
                // follow becomes min(31, 10) = 10 steps. A position already past the limit gives
                // 0.
                if (maxDistance != 0)
                {
                    int maxDistanceMM = (int)Math.Round(maxDistance / PerMMZ);
                    int posZ = GetPosValue(zNodeID,18);
                    followDistanceMM = Math.Min(followDistanceMM, maxDistanceMM - posZ);
                    if (followDistanceMM < 0) followDistanceMM = 0;
                }

                int followerSpeedMM = (int)Math.Round(followupSpeed / PerMMZ); //mm/s
                // The Z relative move is sent first and its result is discarded; only the pump
                // command's result is returned.
                SendCommandStrings(zNodeID, string.Format("s{0}R{1}E", followerSpeedMM, followDistanceMM));
                // Pump speeds and acceleration are sent unconverted. f carries the check flag and
                // f0 resets it at the end, and the volume is written with three decimals, so 10.5
                // is sent as P10.500.
                result = SendCommandStrings(nodeID, string.Format("@{0}a{1}s{2}b{3}c{4}f{5}P{6:0.000}@0f0E",
                                                                         ifCurveout ? 1 : 0, acceleration, speed, startSpeed, stopSpeed, ifCheck ? 1 : 0, aspirationVol));
            }
            else result = SendCommandStrings(nodeID, string.Format("@{0}a{1}s{2}b{3}c{4}f{5}P{6:0.000}@0f0E",
                                                                         ifCurveout ? 1 : 0, acceleration, speed, startSpeed, stopSpeed, ifCheck ? 1 : 0, aspirationVol));
            return result;
        }

        /// <summary>
        /// 排液 带z轴
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="dispenseVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="suckbackVol"></param>
        /// <param name="suckMaxSpeed"></param>
        /// <param name="suckCutSpeed"></param>
        /// <param name="suckViscosity"></param>
        /// <param name="ifCurveout"></param>
        /// <param name="stopSpeed"></param>
        /// <param name="zNodeID"></param>
        /// <param name="ifFollowup"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <returns></returns>
        public string DispenseWithZ(int nodeID, float dispenseVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float suckbackVol = 0, float suckMaxSpeed = 9000, float suckCutSpeed = 7000, int suckViscosity = 30, bool ifCurveout = false, float stopSpeed = 0, int zNodeID = 0, bool ifFollowup = false, float followupSpeed = 10, float followupDistance = 3)
        {
            string result = "";
            // Follow values are converted even when ifFollowup is false, but they are sent only
            // when it is true.
            int followerSpeedMM = (int)Math.Round(followupSpeed / PerMMZ); //mm/s
            int followerDistanceMM = (int)Math.Round(followupDistance / PerMMZ);
            if(ifFollowup)
            {
                // The follow is sent as a negative relative move, the opposite sign from
                // AspirateWithZ: 3 mm gives R-31.
                SendCommandStrings(zNodeID, string.Format("s{0}R{1}E", followerSpeedMM, -followerDistanceMM));
            }
            // The pump dispenses the requested volume plus the suck-back volume, rounded to three
            // places, and then draws the suck-back volume back in with its own speeds and ] value.
            // dispenseVol 50 with suckbackVol 5 gives D55, followed by a part ending in P5; with
            // no suck-back that part is empty.
            result = SendCommandStrings(nodeID, string.Format("@{0}a{1}s{2}b{3}c{4}D{5}{6}@0E", ifCurveout ? 1 : 0, acceleration, speed, startSpeed, stopSpeed != 0 ? stopSpeed : startSpeed, Math.Round(dispenseVol + suckbackVol, 3),
                                                               suckbackVol > 0 ? string.Format("a500000b{0}c{1}s{2}]{3}P{4}", suckCutSpeed, suckCutSpeed, suckMaxSpeed, suckViscosity, suckbackVol) : ""));
            return result;
        }

        /// <summary>
        /// 吸液 不带z轴
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="aspirationVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="ifCheck"></param>
        /// <param name="ifMicroVol"></param>
        /// <param name="ifCurveout"></param>
        /// <param name="evacuationGap"></param>
        /// <param name="suckMixTimes"></param>
        /// <param name="suckMixSpeed"></param>
        /// <param name="suckMixVol"></param>
        /// <param name="stopSpeed"></param>
        /// <returns></returns>
        public string Aspirate(int nodeID, float aspirationVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, bool ifCheck = false, bool ifMicroVol = false, bool ifCurveout = false, float evacuationGap = 0, int suckMixTimes = 0, int suckMixSpeed = 5000, float suckMixVol = 100, float stopSpeed = 0)
        {
            // SOCA nodes are refused here; they use AspirateSOCA.
            if (protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            else
            {
                string result = "";
                if (stopSpeed == 0) stopSpeed = startSpeed;
                ifMicroVol = false;
                if (ifMicroVol && aspirationVol <= 4)
                {
                    result = SendCommandStrings(nodeID, string.Format("a{0}s{1}b{2}c{3}f{4}{5}P{6}f0E",
                                                                      acceleration, (int)speed, (int)startSpeed, (int)stopSpeed, (ifCheck ? 1 : 0) + 2, evacuationGap > 0 ? string.Format("z{0}", evacuationGap) : "", aspirationVol));
                }
                else
                {
                    // The suck-mix part from GetSuckMixCmd comes after the stop speed and before
                    // the main s value, so the aspiration speed is written after the mix part's
                    // own speed. The int casts truncate the speeds to whole numbers.
                    result = SendCommandStrings(nodeID, string.Format("@{0}a{1}b{2}c{3}{4}s{5}f{6}P{7:0.000}@0f0E",
                                                                     ifCurveout ? 1 : 0, acceleration, (int)startSpeed, (int)stopSpeed,
                                                  GetSuckMixCmd(suckMixTimes, suckMixSpeed, suckMixVol), (int)speed, ifCheck ? 1 : 0, aspirationVol));
                }
                return result;
            }
        }

        /// <summary>
        /// 排液 不带z轴
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="dispenseVol"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="suckbackVol"></param>
        /// <param name="suckMaxSpeed"></param>
        /// <param name="suckCutSpeed"></param>
        /// <param name="suckViscosity"></param>
        /// <param name="ifCurveout"></param>
        /// <param name="stopSpeed"></param>
        /// <param name="suckMixTimes"></param>
        /// <param name="suckMixSpeed"></param>
        /// <param name="suckMixVol"></param>
        /// <returns></returns>
        public string Dispense(int nodeID, float dispenseVol, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float suckbackVol = 0, float suckMaxSpeed = 9000, float suckCutSpeed = 7000, int suckViscosity = 30, bool ifCurveout = false, float stopSpeed = 0, int suckMixTimes = 0, int suckMixSpeed = 5000, float suckMixVol = 100)
        {
            // SOCA nodes are refused here; they use DispenseSOCA.
            if (protoSOCA.Contains(nodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            else
            {
                string result = "";
                if (stopSpeed == 0) stopSpeed = startSpeed;
                // The suck-mix part is appended after the suck-back part, so the mixing strokes
                // come last, just before @0 and E.
                result = SendCommandStrings(nodeID, string.Format("@{0}a{1}s{2}b{3}c{4}D{5}{6}{7}@0E", ifCurveout ? 1 : 0, acceleration, speed, startSpeed, stopSpeed, Math.Round(dispenseVol + suckbackVol, 3),
                                                                       suckbackVol > 0 ? string.Format("a500000b{0}c{1}s{2}]{3}P{4}", suckCutSpeed, suckCutSpeed, suckMaxSpeed, suckViscosity, suckbackVol) : "", GetSuckMixCmd(suckMixTimes, suckMixSpeed, suckMixVol)));
                return result;
            }
        }
        /// <summary>
        /// 混匀  zNodeID申明后ifFollow有效
        /// </summary>
        /// <param name="sopaNodeID"></param>
        /// <param name="zNodeID"></param>
        /// <param name="suckMixTimes"></param>
        /// <param name="suckMixVol"></param>
        /// <param name="aspStartSpeed"></param>
        /// <param name="aspMaxSpeed"></param>
        /// <param name="aspAcceleration"></param>
        /// <param name="aspFollowSpeed"></param>
        /// <param name="dispStartSpeed"></param>
        /// <param name="dispMaxSpeed"></param>
        /// <param name="dispAcceleration"></param>
        /// <param name="dispFollowSpeed"></param>
        /// <param name="ifFollow"></param>
        /// <param name="followDistance"></param>
        /// <param name="maxDistance"></param>
        /// <returns></returns>
        public string SuckMix(int sopaNodeID, int zNodeID, int suckMixTimes = 1, float suckMixVol = 100,
            int aspStartSpeed = 2000, int aspMaxSpeed = 5000, int aspAcceleration = 300000, int aspFollowSpeed = 10,
            int dispStartSpeed = 2000, int dispMaxSpeed = 5000, int dispAcceleration = 300000, int dispFollowSpeed = 10,
            bool ifFollow = false, float followDistance = 0, float maxDistance = 0)
        {
            // Zero or fewer rounds returns success at once. If either node is registered as SOCA,
            // the call is refused with ERRCODE_INAPPLICABLE.
            if (suckMixTimes <= 0) return "";
            string result = "";
            if (protoSOCA.Contains(sopaNodeID) || protoSOCA.Contains(zNodeID))
            {
                return e_CommonErrorCode.ERRCODE_INAPPLICABLE.ToString();
            }
            else
            {
                List<int> listNode = new List<int> { sopaNodeID, zNodeID };
                // Each round aspirates and then dispenses the same volume, waiting up to 10000 ms
                // for both the pump and the Z node after each stroke. The first non-empty result
                // ends the loop and is returned. Suck-back and its speeds are passed as 0, so the
                // dispense has no suck-back part.
                for (int i = 0; i < suckMixTimes; i++)
                {
                    // With ifFollow, the Z node makes a positive relative move during aspiration
                    // and a negative one of the same size during dispense. maxDistance can shorten
                    // only the aspiration move, because DispenseWithZ does not receive it.
                    result = AspirateWithZ(sopaNodeID, suckMixVol, aspMaxSpeed, aspStartSpeed, aspAcceleration, zNodeID, ifFollow, false, false, aspFollowSpeed, followDistance, maxDistance, 0, false);
                    if (result != "") return result;
                    result = WaitActionDone(listNode, 10000);
                    if (result != "") return result;
                    result = DispenseWithZ(sopaNodeID, suckMixVol, dispMaxSpeed, dispStartSpeed, dispAcceleration,0,0,0,0,false,0,zNodeID,ifFollow,dispFollowSpeed,followDistance);
                    if (result != "") return result;
                    result = WaitActionDone(listNode, 10000);
                    if (result != "") return result;
                }
                return result;
            }
        }

        /// <summary>
        /// 取吸头  slaveNodeID：带Z轴的ADP工作站 等待下发完成
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="tipPos"></param>
        /// <param name="tipPosLeave"></param>
        /// <param name="speed"></param>
        /// <param name="bCheck"></param>
        /// <param name="bWait"></param>
        /// <param name="syncEncoder"></param>
        /// <param name="sopaID"></param>
        /// <returns></returns>
        public string GetDiTi(int nodeID, float tipPos, float tipPosLeave = 10, float speed = 100, bool bCheck = true, bool bWait = true, bool syncEncoder = true, int sopaID = 0)
        {
            string result = "";
            // SOCA nodes go to GetDiTiSOCA, which checks the tip on the same node. Here the check
            // uses sopaID, which defaults to 0, so a caller that relies on bCheck must pass the
            // pump's ID.
            if (protoSOCA.Contains(nodeID))
            {
                return GetDiTiSOCA(nodeID, tipPos, tipPosLeave, speed, bCheck, bWait, syncEncoder);
            }
            else
            {
                int speedByStep = (int)Math.Round(speed / GetPerMM(AxisTypeEnum.Z, nodeID));
                int posByStep = (int)Math.Round(tipPos / GetPerMM(AxisTypeEnum.Z, nodeID));
                int posGapByStep = (int)Math.Round((tipPos - tipPosLeave) / GetPerMM(AxisTypeEnum.Z, nodeID));
                // The Z node moves to tipPos, then back to tipPos minus tipPosLeave; a tipPosLeave
                // of 0 leaves out the second move. With tipPos 100 mm and tipPosLeave 10, the
                // targets are 1050 and 945 steps. The moves are bracketed by O and K values taken
                // from syncEncoder.
                result = SendCommandStrings(nodeID, string.Format("O{0}K0s{1}A{2}{3}O0K{4}E", syncEncoder ? "1" : "0", speedByStep, posByStep, tipPosLeave != 0 ? string.Format("A{0}", posGapByStep) : "", syncEncoder ? "1" : "0"));
                if (bWait)
                {
                    // With bWait, the wait result replaces the send result. A missing tip then
                    // replaces even a timeout with ERRCODE_NOTIPMOUNTED, while a mounted tip
                    // leaves the wait result as it was.
                    result = WaitActionDone(nodeID, 10000);
                    if (bCheck)
                    {
                        if (!CheckTipIsMounted(sopaID))
                        {
                            result = e_ADPSOCONErrorCode.ERRCODE_NOTIPMOUNTED.ToString();
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// 按步数取吸头
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="tipPos"></param>
        /// <param name="tipPosLeave"></param>
        /// <param name="speed"></param>
        /// <param name="bCheck"></param>
        /// <param name="bWait"></param>
        /// <param name="syncEncoder"></param>
        /// <returns></returns>
        public virtual string GetDiTiByStep(int nodeID, int tipPos, int tipPosLeave = 100, int speed = 1000, bool bCheck = true, bool bWait = true, bool syncEncoder = true)
        {
            string result = "";
            if (protoSOCA.Contains(nodeID))
            {
                return GetDiTiSOCAByStep(nodeID, tipPos, tipPosLeave, speed, bCheck, bWait, syncEncoder);
            }
            else
            {
                // Same sequence in raw steps. The non-SOCA path does no tip check even when bCheck
                // is true; the SOCA path does.
                result = SendCommandStrings(nodeID, string.Format("O{0}K0s{1}A{2}{3}O0K{4}E", syncEncoder ? "1" : "0", speed, tipPos, tipPosLeave != 0 ? string.Format("A{0}", tipPos - tipPosLeave) : "", syncEncoder ? "1" : "0"));
                if (bWait)
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }
        /// <summary>
        /// Check whether tip-board is mounted or not. When IfDebug mode is at true this function always returns true.
        /// </summary>
        /// <param name="nodeID">Node ID of the ADP, relate to the header string of SOCA CAN protocol.</param>
        /// <returns>If success, return true. If failed, return false.</returns>
        public bool CheckTipIsMounted(int nodeID)
        {
            if (IfDebug) return true;
            if (protoSOCA.Contains(nodeID))
            {
                return CheckTipIsMountedSOCA(nodeID);
            }
            else
            {
                // Only the exact text "1" counts as mounted; any other reply, including null or
                // "01", gives false.
                var Result = (string)QueryValue(nodeID, 28);
                //Tip mounted.
                if (Result == "1") return true; else return false;
            }
        }
        /// <summary>
        /// Check whether a ADP is initialized or not. When IfDebug mode is at true this function always returns true. 
        /// </summary>
        /// <param name="nodeID">Node ID of the ADP, relate to the header string of SOCA CAN protocol.</param>
        /// <returns>If success, return true. If failed, return false.</returns>
        public bool CheckIsInited(int nodeID)
        {
            if (IfDebug) return true;
            if (protoSOCA.Contains(nodeID))
            {
                return CheckIsInitedSOCA(nodeID);
            }
            else
            {
                // Query 62 must return exactly "1" for true.
                var Result = (string)QueryValue(nodeID, 62);
                if (Result == "1") return true; else return false;
            }
        }

        /// <summary>
        /// drop diti slaveNodeID：带z轴的adp工作站 
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string DropDiti(int nodeID)
        {
            string result = "";
            if (protoSOCA.Contains(nodeID))
            {
                result = DropDitiSOCA(nodeID);
            }
            else
            {
                // Non-SOCA nodes receive the fixed string RE.
                result = SendCommandStrings(nodeID, "RE");
            }
            return result;
        }

        /// <summary>
        /// adp slaveNodeID:带z轴的adp工作站 无吸头可以执行 
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="acceleration"></param>
        /// <param name="retention"></param>
        /// <param name="ifFollowup"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="stopSpeed"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string SOPAReset(int nodeID, float speed = 5000, float startSpeed = 2000, float acceleration = 300000, float retention = 0, bool ifFollowup = false, float followupSpeed = 10, float followupDistance = 3, float stopSpeed = 0, int timeout = 0)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return ADPResetSOCA(nodeID, speed, startSpeed, acceleration, retention, ifFollowup, followupSpeed, followupDistance, timeout);
            }
            else
            {
                // stopSpeed is used only on this path; ADPResetSOCA does not receive it and uses
                // startSpeed for both b and c. ifFollowup and the follow values are used only by
                // the SOCA path. retention is an absolute A target sent unconverted.
                if (stopSpeed == 0) stopSpeed = startSpeed;
                return SendCommandStrings(nodeID, string.Format("a{0}s{1}b{2}c{3}A{4}E", acceleration, (int)speed, (int)startSpeed, (int)stopSpeed, retention));
            }
        }

        /// <summary>
        /// 复位电机
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="speedHome"></param>
        /// <param name="speedStart"></param>
        /// <param name="speedStop"></param>
        /// <param name="acceleration"></param>
        /// <param name="startCurrent"></param>
        /// <param name="uniformCurrent"></param>
        /// <param name="holdCurrent"></param>
        /// <param name="direction"></param>
        /// <param name="syncEncoder"></param>
        /// <param name="enableEncoder"></param>
        /// <param name="encoderZeroing"></param>
        /// <param name="ifMicrostep"></param>
        /// <param name="initCurrent"></param>
        /// <param name="moveMode"></param>
        /// <param name="ifWait"></param>
        /// <param name="microstepMode"></param>
        /// <param name="speedMax"></param>
        /// <returns></returns>
        public string InitDevice(int nodeID, int speedHome = 200, int speedStart = 200, int speedStop = 200, int acceleration = 30000, int startCurrent = 100, int uniformCurrent = 100, int holdCurrent = 40, int direction = 0, bool syncEncoder = false, bool enableEncoder = false, bool encoderZeroing = false, bool ifMicrostep = false, int initCurrent = 0, int moveMode = 0, bool ifWait = true, int microstepMode = 64, int speedMax = 0)
        {
            // During homing, > is startCurrent and = is initCurrent when it is above 0, otherwise
            // uniformCurrent. After H and K the string sets >startCurrent, =uniformCurrent and
            // <holdCurrent, so the hold current is set only after homing. speedMax is appended as
            // s only when above 0. With the defaults that is >100=100 for homing, then
            // >100=100<40.
            var result = SendCommandStrings(nodeID, string.Format("{0}{1}m0w{2}b{3}c{4}a{5}>{6}={7}d{8}{9}H{10}{11}>{12}={13}<{14}{15}E",
                                                                              ifMicrostep ? string.Format("X{0}", microstepMode) : "", enableEncoder ? "o1" : "o0", moveMode, speedStart,
                                                                              speedStop, acceleration, startCurrent, initCurrent > 0 ? initCurrent : uniformCurrent,
                                                                              direction, encoderZeroing ? "]1" : "]0", speedHome,
                                                                              syncEncoder ? "K1" : "K0", startCurrent, uniformCurrent, holdCurrent, speedMax > 0 ? string.Format("s{0}", speedMax) : ""), ifWait);
            return result;
        }

        /// <summary>
        /// Differs from the overload above in two ways: zeroing is written as ] with the integer
        /// zeroingType, and initCurrent is sent as = during homing with no fallback, defaulting to
        /// 60, so passing 0 sends =0.
        /// </summary>
        public string InitDevice(int nodeID, int speedHome = 200, int speedStart = 200, int speedStop = 200, int acceleration = 30000, int startCurrent = 100, int uniformCurrent = 100, int holdCurrent = 40, int direction = 0, bool syncEncoder = false, bool enableEncoder = false, int zeroingType = 0, bool ifMicrostep = false, int initCurrent = 60, int moveMode = 0, bool ifWait = true, int microstepMode = 64, int speedMax = 0)
        {
            var result = SendCommandStrings(nodeID, string.Format("{0}{1}m0w{2}b{3}c{4}a{5}>{6}={7}d{8}]{9}H{10}{11}>{12}={13}<{14}{15}E",
                                                                              ifMicrostep ? string.Format("X{0}", microstepMode) : "", enableEncoder ? "o1" : "o0", moveMode, speedStart,
                                                                              speedStop, acceleration, startCurrent, initCurrent, direction,
                                                                              zeroingType, speedHome, syncEncoder ? "K1" : "K0", startCurrent, uniformCurrent, holdCurrent, speedMax > 0 ? string.Format("s{0}", speedMax) : ""), ifWait);
            return result;
        }
        /// <summary>
        /// 设置XYZ的转换系数
        /// </summary>
        /// <param name="axisType"></param>
        /// <param name="value"></param>
        public void SetPerMM(AxisTypeEnum axisType, float value)
        {
            // AxisTypeEnum.Other and any other value are ignored. A per-node factor set by
            // SetPerMMByID still takes precedence over the value set here.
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
                default:
                    break;
            }
        }

        /// <summary>
        /// 自定义转换系数，覆盖PerMMX,Y,Z
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        public void SetPerMMByID(int nodeID, float value)
        {
            // A nonzero value overrides the axis factor for this node in every conversion that
            // goes through GetPerMM, whichever axis the caller names; 0 removes the override.
            if (value != 0)
            {
                PerMMByID[nodeID] = value;
            }
            else
            {
                if (PerMMByID.ContainsKey(nodeID))
                    PerMMByID.Remove(nodeID);
            }
        }
        /// <summary>
        /// 清除自定义转换系数，使用默认的PerMMX,Y,Z
        /// </summary>

        public void ClearPerMMByID()
        {
            PerMMByID.Clear();
        }

        /// <summary>
        /// Four protocol lists of node IDs, kept disjoint by the registration methods. The public
        /// methods test protoSOCA to choose the SOCA command form. ParseCanMsgID checks protoSOCA,
        /// then protoTECAN, then protoOther, and treats everything else as Device, so protoDevice
        /// is not consulted there.
        /// </summary>
        private List<int> protoDevice = new List<int>();
        private List<int> protoSOCA = new List<int>();
        private List<int> protoTECAN = new List<int>();
        private List<int> protoOther = new List<int>();
        /// <summary>
        /// 注册指定协议的节点ID
        /// </summary>
        /// <param name="protocolType"></param>
        /// <param name="nodeIDs"></param>
        public void RegisteNodeID(ProtocolTypeEnum protocolType, List<int> nodeIDs)
        {
            // Replaces the whole list for the chosen protocol and removes those IDs from the other
            // three. The caller's list object is stored itself, not copied, so later changes the
            // caller makes to it change this registration, and a later RegisteNewNodeID adds to
            // the caller's list.
            switch (protocolType)
            {
                case ProtocolTypeEnum.Device:
                    protoSOCA.RemoveAll(a => nodeIDs.Contains(a));
                    protoTECAN.RemoveAll(a => nodeIDs.Contains(a));
                    protoOther.RemoveAll(a => nodeIDs.Contains(a));
                    protoDevice = nodeIDs;
                    break;
                case ProtocolTypeEnum.SOCA:
                    protoDevice.RemoveAll(a => nodeIDs.Contains(a));
                    protoTECAN.RemoveAll(a => nodeIDs.Contains(a));
                    protoOther.RemoveAll(a => nodeIDs.Contains(a));
                    protoSOCA = nodeIDs;
                    break;
                case ProtocolTypeEnum.TECAN:
                    protoDevice.RemoveAll(a => nodeIDs.Contains(a));
                    protoSOCA.RemoveAll(a => nodeIDs.Contains(a));
                    protoOther.RemoveAll(a => nodeIDs.Contains(a));
                    protoTECAN = nodeIDs;
                    break;
                case ProtocolTypeEnum.Other:
                    protoDevice.RemoveAll(a => nodeIDs.Contains(a));
                    protoSOCA.RemoveAll(a => nodeIDs.Contains(a));
                    protoTECAN.RemoveAll(a => nodeIDs.Contains(a));
                    protoOther = nodeIDs;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 为指定协议新增一个nodeID
        /// </summary>
        /// <param name="protocolType"></param>
        /// <param name="nodeID"></param>
        public void RegisteNewNodeID(ProtocolTypeEnum protocolType, int nodeID)
        {
            // Moves one ID into the chosen protocol after removing it from the others. Adding an
            // ID that is already present does nothing, so duplicates never appear.
            switch (protocolType)
            {
                case ProtocolTypeEnum.Device:
                    if (protoSOCA.Contains(nodeID))
                        protoSOCA.Remove(nodeID);
                    if (protoTECAN.Contains(nodeID))
                        protoTECAN.Remove(nodeID);
                    if (protoOther.Contains(nodeID))
                        protoOther.Remove(nodeID);
                    if (!protoDevice.Contains(nodeID))
                        protoDevice.Add(nodeID);
                    break;
                case ProtocolTypeEnum.SOCA:
                    if (protoDevice.Contains(nodeID))
                        protoDevice.Remove(nodeID);
                    if (protoTECAN.Contains(nodeID))
                        protoTECAN.Remove(nodeID);
                    if (protoOther.Contains(nodeID))
                        protoOther.Remove(nodeID);
                    if (!protoSOCA.Contains(nodeID))
                        protoSOCA.Add(nodeID);
                    break;
                case ProtocolTypeEnum.TECAN:
                    if (protoDevice.Contains(nodeID))
                        protoDevice.Remove(nodeID);
                    if (protoSOCA.Contains(nodeID))
                        protoSOCA.Remove(nodeID);
                    if (protoOther.Contains(nodeID))
                        protoOther.Remove(nodeID);
                    if (!protoTECAN.Contains(nodeID))
                        protoTECAN.Add(nodeID);
                    break;
                case ProtocolTypeEnum.Other:
                    if (protoDevice.Contains(nodeID))
                        protoDevice.Remove(nodeID);
                    if (protoSOCA.Contains(nodeID))
                        protoSOCA.Remove(nodeID);
                    if (protoTECAN.Contains(nodeID))
                        protoTECAN.Remove(nodeID);
                    if (!protoOther.Contains(nodeID))
                        protoOther.Add(nodeID);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Cancel registing nodeIDs.
        /// </summary>
        public void DeregisterNodeID()
        {
            // Empties all four lists in place, so a list handed in through RegisteNodeID is
            // emptied too, because it is the same object. A null list is replaced with a new empty
            // one.
            if (protoDevice == null)
            {
                protoDevice = new List<int>();
            }
            else
            {
                protoDevice.Clear();
            }
            if (protoSOCA == null)
            {
                protoSOCA = new List<int>();
            }
            else
            {
                protoSOCA.Clear();
            }
            if (protoTECAN == null)
            {
                protoTECAN = new List<int>();
            }
            else
            {
                protoTECAN.Clear();
            }
            if (protoOther == null)
            {
                protoOther = new List<int>();
            }
            else
            {
                protoOther.Clear();
            }
        }

        /// <summary>
        /// Register the moudule type for a nodeID
        /// </summary>
        /// <param name="nodeID">ID of the device node</param>
        /// <param name="deviceType">Device moudule type</param>
        public void RegisteDeviceType(int nodeID, DeviceTypeEnum deviceType)
        {
            // Overwrites any earlier type for the node. WaitActionDone reads this type to decide
            // which error enum names the node's codes.
            deviceTypes[nodeID] = deviceType;
            Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.DEBUG, string.Format("RegisteDeviceType:{0}", deviceType));
        }
        public void DeregisteDeviceType()
        {
            // After this, GetDeviceType reports every node as DeviceTypeEnum.Motor.
            deviceTypes.Clear();
        }

        /// <summary>
        /// 获取节点注册的模块类型，未注册时按电机处理
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        protected DeviceTypeEnum GetDeviceType(int nodeID)
        {
            // Nodes with no registered type count as Motor.
            if (!deviceTypes.ContainsKey(nodeID)) return DeviceTypeEnum.Motor;
            return deviceTypes[nodeID];
        }

        /// <summary>
        /// 夹持控制
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public string Clamping(int nodeID, float distance, float speed)
        {
            string result = "";
            // Uses the Other-axis factor, which is 1 unless set per node, so distance and speed
            // pass through as rounded steps. The move is bracketed by O1K0 and O0K1, and no trip
            // check is made.
            int speedByStep = (int)Math.Round(speed / GetPerMM(AxisTypeEnum.Other, nodeID));
            int distanceByStep = (int)Math.Round(distance / GetPerMM(AxisTypeEnum.Other, nodeID));
            result = SendCommandStrings(nodeID, string.Format("O1K0s{0}A{1}O0K1E", speedByStep, distanceByStep));
            return result;
        }

        /// <summary>
        /// 抓手初始化
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="homeSpeed"></param>
        /// <param name="acceleration"></param>
        /// <returns></returns>
        public string InitClaw(int nodeID, int homeSpeed, int acceleration)
        {
            string result = "";
            // homeSpeed and acceleration are sent as given, after a fixed #3000 prefix and before
            // d1.
            result = SendCommandStrings(nodeID, string.Format("#3000a{0}d1H{1}E", acceleration, homeSpeed));
            return result;
        }

        /// <summary>
        /// 抓手夹紧或释放 ifClamp=true:夹紧 ifClamp=false:释放
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="distance"></param>
        /// <param name="speed"></param>
        /// <param name="acceleration"></param>
        /// <param name="ifClamp"></param>
        /// <param name="ifAlarm"></param>
        /// <returns></returns>
        public string ClampingByLA(int nodeID, int distance, int speed, int acceleration, bool ifClamp, bool ifAlarm = true)
        {
            string result = "";
            // Clamping moves to the given position and releasing always moves to 0. With ifAlarm,
            // the F value before the move is 5 for clamping and 4 for releasing; F0 follows the
            // move in both cases.
            if (ifClamp)//夹紧
            {
                result = SendCommandStrings(nodeID, string.Format("F{0}a{1}s{2}A{3}F0E", ifAlarm ? "5" : "0", acceleration, speed, distance));
            }
            else  //释放
            {
                result = SendCommandStrings(nodeID, string.Format("F{0}a{1}s{2}A0F0E", ifAlarm ? "4" : "0", acceleration, speed));
            }
            // The generic names are translated as in WaitActionDone's gripper branch, so callers
            // get the same names whether the error appears here or in a later wait.
            if (result == e_MotorErrorCode.ERRCODE_LIQ_DET.ToString())
            {
                result = e_ClampErrorCode.ERRCODE_CLAMP_FAILED.ToString();
            }
            else if (result == e_MotorErrorCode.ERRCODE_CMD_FAILED.ToString())
            {
                result = e_ClampErrorCode.ERRCODE_RELEASE_FAILED.ToString();
            }
            return result;
        }

        /// <summary>
        /// 设置最大行程(行程大于ID对应的值时，失败，主要用于X,Y,Z三轴)
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        public void SetMaxTripByID(int nodeID, float value)
        {
            // A per-node limit takes precedence over the axis limit in GetMaxTrip. Setting 0 turns
            // the check off for that node, since every move method skips the check when the limit
            // is 0.
            maxTrip[nodeID] = value;
        }
        /// <summary>
        /// 按轴设置最大行程（大于最大行程时，失败，主要用于X,Y,Z三轴）
        /// </summary>
        /// <param name="axisType"></param>
        /// <param name="value"></param>
        public void SetMaxTrip(AxisTypeEnum axisType, float value)
        {
            // Other is ignored, so Move has no axis-wide limit unless a per-node one is set.
            switch (axisType)
            {
                case AxisTypeEnum.X:
                    MaxTripX = value;
                    break;
                case AxisTypeEnum.Y:
                    MaxTripY = value;
                    break;
                case AxisTypeEnum.Z:
                    MaxTripZ = value;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 获取CAN波特率
        /// </summary>
        /// <returns></returns>

        public uint GetCANBaudrate()
        {
            // Debug mode reports 100000. Otherwise the driver writes into baudrate through a
            // pointer, with pLen giving the four-byte size and a 1000 ms limit. The driver status
            // is not checked, so the return is whatever baudrate holds afterwards, starting from
            // 0.
            if (IfDebug) return 100000;
            uint baudrate = 0;
            uint pLen = sizeof(uint);
            unsafe { CAN_Bootloader.GetConfigValue(CAN_Bootloader.CAN_BAUD_ID, &baudrate, &pLen, 1000); }
            return baudrate;
        }
        /// <summary>
        /// 设置CAN波特率
        /// </summary>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public int SetCANBaudrate(uint baudrate)
        {
            if (IfDebug) return 0;
            uint pLen = sizeof(uint);
            unsafe
            {
                // Returns 0 when the driver reports CAN_OK and -1 otherwise; debug mode returns 0
                // without calling the driver.
                if (CAN_Bootloader.SetConfigValue(CAN_Bootloader.CAN_BAUD_ID, &baudrate, &pLen, 1000) == CAN_Bootloader.CAN_ERROR.CAN_OK)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// 设置吸液泵标定系数
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetSOPACalRatio(int nodeID, string value)
        {
            // The SOCA path needs text that float.Parse accepts under the current culture, or a
            // FormatException is thrown; other nodes get the text unchanged after j. After a
            // successful send the method waits up to 10000 ms for the node to report done.
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPCalRatioSOCA(nodeID, float.Parse(value));
            }
            else
            {
                var result = SendCommandStrings(nodeID, "j" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸液泵标定偏移
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetSOPACalOffset(int nodeID, string value)
        {
            // Same pattern, with e for the offset.
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPCalOffsetSOCA(nodeID, float.Parse(value));
            }
            else
            {
                var result = SendCommandStrings(nodeID, "e" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置疏散间隙
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [Obsolete("该方法已不用，调用后无效果")]
        public string SetEvacuationGap(int nodeID, string value)
        {
            // Sends nothing and returns success.
            return "";
        }

        /// <summary>
        /// 设置吸液的空置阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAspirateEmptyThreshhold(int nodeID, string value)
        {
            // The SOCA path parses the text as an int, so "12.5" throws; other nodes get the text
            // after $.
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPEmptyThrSOCA(nodeID, int.Parse(value));
            }
            else
            {
                var result = SendCommandStrings(nodeID, "$" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸液的泡沫阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAspirateFoamThreshhold(int nodeID, string value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPFoamThrSOCA(nodeID, int.Parse(value));
            }
            else
            {
                var result = SendCommandStrings(nodeID, "!" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸液压力下限值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAspiratePressureLower(int nodeID, int value)
        {
            // Clamped to -1600..0 before either path, so -2000 is sent as -1600 and 50 as 0.
            if (value < -1600) value = -1600;
            if (value > 0) value = 0;
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPPressureLowerSOCA(nodeID, value);
            }
            else
            {
                var result = SendCommandStrings(nodeID, string.Format("OD{0}E", value));
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸液压力上限值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAspiratePressureUpper(int nodeID, int value)
        {
            // Clamped to 0..2000, so 2500 is sent as 2000 and -5 as 0.
            if (value < 0) value = 0;
            if (value > 2000) value = 2000;
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPPressureUpperSOCA(nodeID, value);
            }
            else
            {
                var result = SendCommandStrings(nodeID, string.Format("OU{0}E", value));
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸液的堵塞阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAspirateBlockThreshhold(int nodeID, string value)
        {
            // SOCA path parses an int; other nodes get the text after %.
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPBlockThrSOCA(nodeID, int.Parse(value));
            }
            else
            {
                var result = SendCommandStrings(nodeID, "%" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置排液的空置阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetDispenseEmptyThreshhold(int nodeID, string value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPDispEmptyThrSOCA(nodeID, int.Parse(value));
            }
            else
            {
                // { and } here are plain characters in a concatenation; the SOCA setters need {{
                // and }} because they go through string.Format.
                var result = SendCommandStrings(nodeID, "{" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置排液的堵塞阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetDispenseBlockThreshhold(int nodeID, string value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetADPDispBlockThrSOCA(nodeID, int.Parse(value));
            }
            else
            {
                var result = SendCommandStrings(nodeID, "}" + value + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸滴吸液量
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAntiDrippingSuckVol(int nodeID, float value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetAntiDrippingSuckVolSOCA(nodeID, value);
            }
            else
            {
                // Each anti-drip setter ends with W before E, the same letter that SaveSetting
                // sends alone.
                var result = SendCommandStrings(nodeID, string.Format("LV{0}WE", value));
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸滴阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAntiDrippingThr(int nodeID, int value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetAntiDrippingThrSOCA(nodeID, value);
            }
            else
            {
                var result = SendCommandStrings(nodeID, string.Format("LL{0}WE", value));
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸滴开关
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAntiDripping(int nodeID, bool value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetAntiDrippingSOCA(nodeID, value);
            }
            else
            {
                // The switch is written as K4 or K0, and GetAntiDripping reads it back as bit 2 of
                // query 24, so a stored 4 reads as true.
                var result = SendCommandStrings(nodeID, string.Format("K{0}WE", value ? 4 : 0));
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 设置吸滴采样时间
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string SetAntiDrippingSampleTime(int nodeID, int value)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SetAntiDrippingSampleTimeSOCA(nodeID, value);
            }
            else
            {
                var result = SendCommandStrings(nodeID, string.Format("LS{0}WE", value));
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 获取吸滴吸液量
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAntiDrippingSuckVol(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetAntiDrippingSuckVolSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 54);
            }
        }

        public string GetAntiDrippingThr(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetAntiDrippingThrSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 53);
            }
        }

        /// <summary>
        /// 获取吸滴开关
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public bool GetAntiDripping(int nodeID)
        {
            if (IfDebug) return false;
            if (protoSOCA.Contains(nodeID))
            {
                return GetAntiDrippingSOCA(nodeID);
            }
            else
            {
                // Parses query 24 and tests bit 2: a reply of 5 gives (5 >> 2) & 1 = 1, true, and
                // 3 gives 0, false. A non-numeric reply throws in int.Parse.
                int value = int.Parse(QueryValue(nodeID, 24).ToString());
                return ((value >> 2) & 1) == 1;
            }
        }

        /// <summary>
        /// 获取吸滴采样时间 
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAntiDrippingSampleTime(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetAntiDrippingSampleTimeSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 55);
            }
        }

        /// <summary>
        /// 设置电流
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="startCurrent"></param>
        /// <param name="workCurrent"></param>
        /// <param name="holdCurrent"></param>
        /// <returns></returns>
        public string SetCurrent(int nodeID, int startCurrent, int workCurrent, int holdCurrent)
        {
            // All three at 0 sends nothing and returns success. Otherwise each current is written
            // only when above 0, so SetCurrent(id, 0, 120, 0) sends =120E.
            if (startCurrent == 0 && workCurrent == 0 && holdCurrent == 0) return "";
            if (protoSOCA.Contains(nodeID))
            {
                return SetCurrentSOCA(nodeID,startCurrent,workCurrent,holdCurrent);
            }
            else
            {
                var result = SendCommandStrings(nodeID, (startCurrent > 0 ? string.Format(">{0}", startCurrent) : "") + (workCurrent > 0 ? string.Format("={0}", workCurrent) : "") + (holdCurrent > 0 ? string.Format("<{0}", holdCurrent) : "") + "E");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 向FLASH存储 ADP参数设置。
        /// </summary>
        /// <param name="nodeID">ADP模块ID</param>
        /// <returns></returns>
        public string SaveSetting(int nodeID)
        {
            if (protoSOCA.Contains(nodeID))
            {
                return SaveADPSettingSOCA(nodeID);
            }
            else
            {
                // After a successful send it waits up to 10000 ms, like the setters.
                var result = SendCommandStrings(nodeID, "WE");
                if (result == "")
                {
                    result = WaitActionDone(nodeID, 10000);
                }
                return result;
            }
        }

        /// <summary>
        /// 获取吸液的空置阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAspirateEmptyThreshhold(int nodeID)
        {
            // The getters from here down return "0" in debug mode without a query, except
            // GetSOPACalRatio, which returns "1". SOCA nodes are read through a Q command string;
            // other nodes through QueryValue with a query number.
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPEmptyThrSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 30);
            }
        }

        /// <summary>
        /// 获取吸液的堵塞阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAspirateBlockThreshhold(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPBlockThrSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 31);
            }
        }

        /// <summary>
        /// 获取吸液的泡沫阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAspirateFoamThreshhold(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPFoamThrSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 32);
            }
        }

        /// <summary>
        /// 获取吸液压力下限值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAspiratePressureLower(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPPressureLowerSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 59);
            }
        }

        /// <summary>
        /// 获取吸液压力上限值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAspiratePressureUpper(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPPressureUpperSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 60);
            }
        }

        /// <summary>
        /// 获取吸液体积
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetAspirationVolume(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetAspirationVolumeSOCA(nodeID).ToString();
            }
            else
            {
                // Sent as a Q64 command string rather than through QueryValue, then read from
                // ResponseQueryValue once the node reports done within 2000 ms; a failed or
                // timed-out wait gives "0".
                SendCommandStrings(nodeID, "Q64E");
                if (WaitActionDone(nodeID, 2000) == "")
                {
                    return ResponseQueryValue[nodeID].ToString();
                }
                return "0";
            }
        }

        /// <summary>
        /// 获取排液的空置阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetDispenseEmptyThreshhold(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPDispEmptyThrSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 40);
            }
        }

        /// <summary>
        /// 获取排液的堵塞阈值
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetDispenseBlockThreshhold(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPDispBlockThrSOCA(nodeID).ToString();
            }
            else
            {
                return (string)QueryValue(nodeID, 41);
            }
        }

        /// <summary>
        /// 获取吸液泵标定系数
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetSOPACalRatio(int nodeID)
        {
            if (IfDebug) return "1";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPCalRatioSOCA(nodeID).ToString();
            }
            else
            {
                // A non-empty reply is reformatted to three decimals, so "1.23456" becomes
                // "1.235"; null or empty text is returned as is.
                string returnValue = (string)QueryValue(nodeID, 29);
                if (returnValue != null && returnValue != "")
                    return float.Parse(returnValue).ToString("0.000");
                return returnValue;
            }
        }

        /// <summary>
        /// 获取吸液泵标定偏移
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public string GetSOPACalOffset(int nodeID)
        {
            if (IfDebug) return "0";
            if (protoSOCA.Contains(nodeID))
            {
                return GetADPCalOffsetSOCA(nodeID).ToString();
            }
            else
            {
                // Same three-decimal formatting as GetSOPACalRatio.
                var returnValue = (string)QueryValue(nodeID, 33);
                if (returnValue != null && returnValue != "")
                    return float.Parse(returnValue).ToString("0.000");
                return returnValue;
            }
        }

        /// <summary>
        /// 获取疏散间隙
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        [Obsolete("该方法已不用，调用后永远返回0")]
        public string GetEvacuationGap(int nodeID)
        {
            // Always returns "0"; no query is made.
            return "0";
        }
        /// <summary>
        /// 设置PWM输出
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="outNo"></param>
        /// <param name="pwm"></param>
        /// <param name="ifWaitAck"></param>
        /// <returns></returns>
        public string SetPWMOut(int nodeID, int outNo, int pwm, bool ifWaitAck = false)
        {
            // The duty value is clamped to 0..100, so 120 is sent as Z100 and -3 as Z0. ifWaitAck
            // is passed to SendCommandStrings as its wait flag.
            if (pwm < 0) pwm = 0;
            if (pwm > 100) pwm = 100;
            return SendCommandStrings(nodeID, string.Format("M{0}Z{1}E", outNo, pwm), ifWaitAck);
        }
        public string SetPWMOut(int nodeID, int outNo, int pwm, int rate, bool ifWaitAck = false)
        {
            if (pwm < 0) pwm = 0;
            if (pwm > 100) pwm = 100;
            // This overload adds the rate after = and before Z, with the same clamping.
            return SendCommandStrings(nodeID, string.Format("M{0}={1}Z{2}E", outNo, rate, pwm), ifWaitAck);
        }
        /// <summary>
        /// 刷新IO状态缓存，缓存供SDK内部使用，不建议外部使用。
        /// </summary>
        /// <param name="nodeID"></param>
        public void RefreshIOState(int nodeID)
        {
            // Sends the SLOPE sub-command and waits up to 10000 ms. The wait result is dropped, so
            // a caller cannot tell from this call whether the refresh arrived.
            SendCommand((uint)nodeID, eCANSUBCMD.CAN_SUBCMD_SLOPE, false);
            WaitActionDone(nodeID, 10000);
        }

        /// <summary>
        /// Restart the ethernet adapter. Not available in USB case.
        /// </summary>
        /// <returns>When comm is valid return true, else return false.</returns>
        public bool RestartEthernetAdapter()
        {
            // A USB link returns false without sending anything.
            if (ConnectType == e_ConnectType.CONN_USB) return false;
            // Binds local UDP port 8899. If the port is already in use, this throws before the try
            // block and the exception reaches the caller. The socket is closed on every way out.
            using UdpClient udpClient = new UdpClient(8899);
            byte[] reqFrame = new byte[] { 0x3E, 0x3E, 0x19, 0x00, 0x00, 0x0d, 0x0a };
            byte[] rspFrame = new byte[] { 0x3E, 0x3E, 0x29, 0x00, 0x00, 0x0d, 0x0a };
            // The request goes to port 8801 at the address from GetIPBytes. An unset or malformed
            // IpAddress throws here, before the try block, so that exception reaches the caller.
            udpClient.Send(reqFrame, reqFrame.Length, new IPEndPoint(new IPAddress(GetIPBytes()), 8801));
            IPEndPoint EP = new IPEndPoint(new IPAddress(GetIPBytes()), 8801);
            // The reply must arrive within 50 ms and match rspFrame byte for byte and in length. A
            // receive timeout raises a SocketException, which the catch turns into false.
            udpClient.Client.ReceiveTimeout = 50;
            try
            {
                var bytes = udpClient.Receive(ref EP);
                if (bytes == null || bytes.Length != rspFrame.Length)
                    return false;
                for (int i = 0; i < rspFrame.Length; i++)
                {
                    if (bytes[i] != rspFrame[i])
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                udpClient.Close();
            }
            return true;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 呼吸带吸液混匀控制字串
        /// </summary>
        /// <param name="suckMixTimes"></param>
        /// <param name="suckMixSpeed"></param>
        /// <param name="suckMixVol"></param>
        /// <returns></returns>
        private string GetSuckMixCmd(int suckMixTimes = 0, int suckMixSpeed = 5000, float suckMixVol = 100)
        {
            // Builds f0 and the mixing speed, then one aspirate-and-dispense pair per round: 2
            // rounds at speed 5000 with volume 100 give f0s5000P100D100P100D100. Zero or fewer
            // rounds give an empty string, so callers can always insert the result.
            if (suckMixTimes <= 0) return "";
            string commands = string.Format("f0s{0}", suckMixSpeed);
            for (int i = 0; i < suckMixTimes; ++i)
            {
                commands += string.Format("P{0}D{1}", suckMixVol, suckMixVol);
            }
            return commands;
        }

        /// <summary>
        /// 以byte的形式返回IP地址
        /// </summary>
        /// <returns></returns>
        private byte[] GetIPBytes()
        {
            // Parses a dotted address into four bytes in order. Fewer than four parts leave the
            // remaining bytes at 0; more than four throw IndexOutOfRangeException; a non-numeric
            // part or one above 255 throws in byte.Parse.
            byte[] ip = new byte[4];
            var ipsplits = IpAddress.Split('.');
            for (int i = 0; i < ipsplits.Length; i++)
            {
                ip[i] = byte.Parse(ipsplits[i]);
            }
            return ip;
        }
        #endregion
    }
}
