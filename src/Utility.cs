/*
 * Shared constants for the device layer: frame marker bytes, enums for device, protocol and axis
 * kinds, CAN sub-command codes, and error-code sets for several device families, each a plain
 * numeric enum with no behaviour. The only logic is three static helpers. Two of them convert a
 * marshallable struct to its byte image and back by copying through a short-lived block of
 * unmanaged memory, so the bytes that one produces are what the other reads. The third forwards a
 * log line to MessageService with the node number in front.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using JALNELIO.Utility;

namespace JALNELIO.API
{
    public static class Utility
    {
        /// <summary>
        /// Single-byte markers for SOCA frames. They are static but not readonly, so any code in
        /// this assembly can reassign them, and every later reader then sees the new value.
        /// </summary>
        internal static Byte SOCA_FRAME_HEADER = 0x2;
        internal static Byte SOCA_FRAME_TAIL = 0x3;
        /// <summary>
        /// 0x3f is 63, the value with the six lowest bits set.
        /// </summary>
        internal static Byte SOCA_BROADCAST_ID = 0x3f;

        /// <summary>
        /// Values 1, 2 and 4 are separate bits, so settings can be combined: Overlimit_Upper | Zero
        /// is 5. There is no Flags attribute, so ToString on such a combination prints 5 rather
        /// than the member names.
        /// </summary>
        public enum AlarmSettings
        {
            None = 0,
            Overlimit_Upper = 1,
            Overlimit_Lower = 2,
            Zero = 4
        }
        public enum DeviceTypeEnum
        {
            Motor = 0,
            ADP = 1,
            Claw = 2,
            SOCA = 3,
            IOBoard = 4,
            SyringePump = 5,
            Normal = 6
        }
        /// <summary>
        /// Other is fixed at 99 rather than the next number, so new members can take 3 to 98
        /// without moving it.
        /// </summary>
        public enum ProtocolTypeEnum
        {
            Device = 0,
            SOCA = 1,
            TECAN = 2,
            Other = 99,
        }
        public enum e_LiqDetType
        {
            pLLD = 0,
            cLLD = 1,
            pLLD_cLLD = 2
        }
        /// <summary>
        /// Other is 99 here as well, which leaves 3 to 98 free for more axes.
        /// </summary>
        public enum AxisTypeEnum
        {
            X = 0,
            Y = 1,
            Z = 2,
            Other = 99
        }
        /// <summary>
        /// This is a struct, so assigning or passing it copies all three fields, and changing the
        /// copy leaves the original untouched.
        /// </summary>
        public struct CanMessageIDInfo
        {
            public Utility.ProtocolTypeEnum ProtocolType;
            public int NodeID;
            public int FrameType;
        }
        /// <summary>
        /// Codes 0x30 to 0x34 are consecutive and set explicitly, so the order of the members does
        /// not affect them.
        /// </summary>
        public enum eSubDeviceType
        {
            ADP_Tecan = 0x30,
            ZAxis = 0x31,
            ADP_JALNELIO = 0x32,
            SOCA = 0x33,
            ADP_Hamilton = 0x34
        }

        #region CAN支持的SubCMD
        /// <summary>
        /// Several codes share a value: 0x25, 0x4B, 0x53, 0x54, 0x55, 0x65, 0x6A and 0x7A each have
        /// two names, for example CAN_SUBCMD_STOP and CAN_SUBCMD_ANTIDRIPPINGTHR are both 0x53. A
        /// byte cast to this enum is equal to both names, ToString may print either one, and a
        /// switch can hold only one case label for each such value.
        /// </summary>
        public enum eCANSUBCMD
        {
            CAN_SUBCMD_NONE = 0x00,
            /// <summary>
            /// 0x04 and 0x06 are the same numbers as the ASCII EOT and ACK control characters.
            /// </summary>
            CAN_SUBCMD_EOT = 0x04,
            CAN_SUBCMD_ACK = 0x06,
            CAN_SUBCMD_TIMEOUT = 0x23,
            CAN_SUBCMD_LOSTSTEPSPER = 0x25,
            CAN_SUBCMD_STARTTORQUE = 0x3E,
            CAN_SUBCMD_RUNNINGTORQUE = 0x3D,
            CAN_SUBCMD_STOPTORQUE = 0x3C,
            CAN_SUBCMD_DEBUGOUT = 0x40,

            /// <summary>
            /// 设置泡沫阈值
            /// </summary>
            CAN_SUBCMD_THRESHHOLD_FOAM = 0x21,
            /// <summary>
            /// 设置凝块阈值
            /// </summary>
            CAN_SUBCMD_THRESHHOLD_BLOCK = 0x25,
            /// <summary>
            /// 设置空管阈值
            /// </summary>
            CAN_SUBCMD_THRESHHOLD_EMPTY = 0x24,

            /// <summary>
            /// 设置位置偏移
            /// </summary>
            CAN_SUBCMD_SETDISPOFFSET = 0x65,
            /// <summary>
            /// 设置比例系数
            /// </summary>
            CAN_SUBCMD_SETRATIO = 0x6A,
            /// <summary>
            /// 设置同步误差
            /// </summary>
            CAN_SUBCMD_SETEVACUATIONGAP = 0x7A,
            /// <summary>
            /// 绝对位置
            /// </summary>
            CAN_SUBCMD_APOS = 0x41,
            /// <summary>
            /// 查询状态
            /// </summary>
            CAN_SUBCMD_HEARTBEAT = 0x42,
            /// <summary>
            /// 改变速度
            /// </summary>
            CAN_SUBCMD_CHANGESPEED = 0x43,
            /// <summary>
            /// 延迟执行
            /// </summary>
            CAN_SUBCMD_DELAY = 0x44,
            /// <summary>
            /// 执行
            /// </summary>
            CAN_SUBCMD_EXCUTE = 0x45,
            /// <summary>
            /// 归位
            /// </summary>
            CAN_SUBCMD_HOME = 0x48,
            /// <summary>
            /// 坡度
            /// </summary>
            CAN_SUBCMD_SLOPE = 0x49,
            /// <summary>
            /// 初始化
            /// </summary>
            CAN_SUBCMD_ESC_INIT = 0x4A,
            /// <summary>
            /// 设置相位
            /// </summary>
            CAN_SUBCMD_SIG_PHASE = 0x4B,
            /// <summary>
            /// 加载调整
            /// </summary>
            CAN_SUBCMD_LOADINGADJ = 0x4C,
            /// <summary>
            /// 报警模式
            /// </summary>
            CAN_SUBCMD_ALTHMODE = 0x4D,
            /// <summary>
            /// 液面探测
            /// </summary>
            CAN_SUBCMD_LIQDET = 0x4E,
            /// <summary>
            /// 防止丢步
            /// </summary>
            CAN_SUBCMD_NOSTEPLOST = 0x4F,
            /// <summary>
            /// 停止减速度
            /// </summary>
            CAN_SUBCMD_STOPDEC = 0x50,
            /// <summary>
            /// 问询
            /// </summary>
            CAN_SUBCMD_QUESTION = 0x51,
            /// <summary>
            /// 启动
            /// </summary>
            CAN_SUBCMD_STARTSPTA = 0x52,
            /// <summary>
            /// 停止
            /// </summary>
            CAN_SUBCMD_STOP = 0x53,
            /// <summary>
            /// 测试
            /// </summary>
            CAN_SUBCMD_TEST = 0x54,
            /// <summary>
            /// 设定电流
            /// </summary>
            CAN_SUBCMD_RSENSE = 0x55,
            /// <summary>
            /// 版本
            /// </summary>
            CAN_SUBCMD_GETVERSION = 0x56,
            /// <summary>
            /// 保存
            /// </summary>
            CAN_SUBCMD_SAVE = 0x57,
            /// <summary>
            /// 跟踪
            /// </summary>
            CAN_SUBCMD_TRACKING = 0x59,
            /// <summary>
            /// 归零
            /// </summary>
            CAN_SUBCMD_ZHOME = 0x5A,
            /// <summary>
            /// 设置加速度
            /// </summary>
            CAN_SUBCMD_SETACC = 0x61,
            /// <summary>
            /// 设置起跳频率
            /// </summary>
            CAN_SUBCMD_BEGINSPEED = 0x62,
            /// <summary>
            /// 设置截止频率
            /// </summary>
            CAN_SUBCMD_CUTSPEED = 0x63,
            /// <summary>
            /// 设置方向
            /// </summary>
            CAN_SUBCMD_SETDIR = 0x64,
            /// <summary>
            /// 设置扭矩工作
            /// </summary>
            CAN_SUBCMD_SETTORQUEMODE = 0x65,
            /// <summary>
            /// 离线控制
            /// </summary>
            CAN_SUBCMD_SETOFFLINECMD = 0x66,
            /// <summary>
            /// 设置组ID
            /// </summary>
            CAN_SUBCMD_SETGRPID = 0x67,
            /// <summary>
            /// 设置扭矩
            /// </summary>
            CAN_SUBCMD_SETTORQUE = 0x68,
            /// <summary>
            /// 设置IPOS
            /// </summary>
            CAN_SUBCMD_SETIPOS = 0x69,
            /// <summary>
            /// 允许离线
            /// </summary>
            CAN_SUBCMD_ENABLEOFFLINE = 0x6A,
            /// <summary>
            /// 设置IO定义
            /// </summary>
            CAN_SUBCMD_SETIODEF = 0x6B,
            /// <summary>
            /// 当前位置
            /// </summary>
            CAN_SUBCMD_CURPOS = 0x6C,
            /// <summary>
            /// 工作模式
            /// </summary>
            CAN_SUBCMD_MODE = 0x6D,
            /// <summary>
            /// 设置ID
            /// </summary>
            CAN_SUBCMD_SETNODEID = 0x6E,
            /// <summary>
            /// 允许衰减
            /// </summary>
            CAN_SUBCMD_ENABLEDEC = 0x6F,
            /// <summary>
            /// 设置IO模式
            /// </summary>
            CAN_SUBCMD_SETIOMODE = 0x70,
            /// <summary>
            /// 边角电阻配合
            /// </summary>
            CAN_SUBCMD_MOTORRES = 0x71,
            /// <summary>
            /// 用于配合驱动
            /// </summary>
            CAN_SUBCMD_DECODERRES = 0x72,
            /// <summary>
            /// 设置速度
            /// </summary>
            CAN_SUBCMD_SETSPEED = 0x73,
            /// <summary>
            /// 波特率
            /// </summary>
            CAN_SUBCMD_BAUDRATE = 0x74,
            /// <summary>
            /// 驱动寄存器设置
            /// </summary>
            CAN_SUBCMD_REG = 0x75,
            /// <summary>
            /// 微步细分
            /// </summary>
            CAN_SUBCMD_SETDIV = 0x76,
            /// <summary>
            /// 运行模式
            /// </summary>
            CAN_SUBCMD_RUNMODE = 0x77,
            /// <summary>
            /// 驱动类型
            /// </summary>
            CAN_SUBCMD_DRVTYPE = 0x78,
            /// <summary>
            /// 保留
            /// </summary>
            CAN_SUBCMD_REV1 = 0x79,
            /// <summary>
            /// 设置减速度
            /// </summary>
            CAN_SUBCMD_SETDEC = 0x7A,
            /// <summary>
            /// 传感器数据
            /// </summary>
            CAN_SUBCMD_PHOTON = 0xB1,
            /// <summary>
            /// 完成上传
            /// </summary>
            CAN_SUBCMD_PHOTON_COMPLETE = 0xB2,
            /// <summary>
            /// 传感器数据
            /// </summary>
            CAN_SUBCMD_BARCODE = 0xB3,
            /// <summary>
            /// 完成上传
            /// </summary>
            CAN_SUBCMD_BARCODE_COMPLETE = 0xB4,
            /// <summary>
            /// 传感器数据
            /// </summary>
            CAN_SUBCMD_RFIDTAG = 0xB5,
            /// <summary>
            /// 完成上传
            /// </summary>
            CAN_SUBCMD_RFIDTAG_COMPLETE = 0xB6,
            /// <summary>
            /// 传感器数据
            /// </summary>
            CAN_SUBCMD_RFIDBLOCK = 0xB7,
            /// <summary>
            /// 完成上传
            /// </summary>
            CAN_SUBCMD_RFIDBLOCK_COMPLETE = 0xB8,
            /// <summary>
            /// 温度
            /// </summary>
            CAN_SUBCMD_THRESHHOLD_TEMP = 0xb9,
            /// <summary>
            /// 环境温度
            /// </summary>
            CAN_SUBCMD_AMBIENT_TEMP = 0xC1,
            /// <summary>
            /// 环境湿度
            /// </summary>
            CAN_SUBCMD_AMBIENT_HUMIDITY = 0xC2,

            /// <summary>
            /// 吸液触发阈值下限（压力传感器）
            /// </summary>
            CAN_SUBCMD_ASPIRATE_PRESSURE_LOWER = 0x87,
            /// <summary>
            /// 吸液触发阈值上限（压力传感器）
            /// </summary>
            CAN_SUBCMD_ASPIRATE_PRESSURE_UPPER = 0x88,
            /// <summary>
            /// 设置吸液体积（压力传感器）
            /// </summary>
            CAN_SUBCMD_ASPIRATION_VOLUME = 0x8c,
            /// <summary>
            /// 设置防滴液
            /// </summary>
            CAN_SUBCMD_ANTIDRIPPING = 0x4B,
            /// <summary>
            /// 设置防滴液阈值
            /// </summary>
            CAN_SUBCMD_ANTIDRIPPINGTHR = 0x53,
            /// <summary>
            /// 设置防滴液抽吸体积
            /// </summary>
            CAN_SUBCMD_ANTIDRIPPINGSUCKVOL = 0x54,
            /// <summary>
            /// 设置防滴液采样时间
            /// </summary>
            CAN_SUBCMD_ANTIDRIPPINGSAMPLETIME = 0x55,
            /// <summary>
            /// 检测是否已经初始化
            /// </summary>
            CAN_SUBCMD_CHECKISINITED = 0x8A,
            /// <summary>
            /// 准备完成上传索引报文
            /// </summary>
            CAN_SUBCMD_CHECK_INDEX = 0x90,
        }
        #endregion

        #region 错误代码
        /// <summary>
        /// Codes 0 to 15 have the same names and numbers as e_MotorErrorCode, so casting a value
        /// between the two keeps its name.
        /// </summary>
        public enum eERRORCODE
        {
            ERRCODE_CMD_OK = 0,				//无错误
            ERRCODE_NOTIMPLEMENT = 1,		//指令未实现
            ERRCODE_NOTINIT = 2,			//指令未初始化
            ERRCODE_OVERLOAD = 3,			//指令超载
            ERRCODE_INVALID = 4,			//指令无效
            ERRCODE_INVALID_ID = 5,		    //无效ID
            ERRCODE_ACK = 6,				//ACK
            ERRCODE_TIMEOUT = 7,			//超时
            ERRCODE_CMD_FAILED = 8,		    //失败
            ERRCODE_NOENOUGH_SPACE = 9,	    //空间不足
            ERRCODE_CMD_START = 10,		    //启动
            ERRCODE_LOSESTEPS = 11,		    //步数不足
            ERRCODE_NOT_REG = 12,			//未注册
            ERRCODE_LIQ_DET = 13,		    //过载。。
            ERRCODE_OVERLIMIT_D = 14,		//过载。。
            ERRCODE_NOT_RUN = 15,		    //不运行。。。
        }
        public enum eFRAMETYPE
        {
            FRAMETYPE_EXE = 0,
            FRAMETYPE_EXE_S = 1,
            FRAMETYPE_ACK = 2,
            FRAMETYPE_INVALID = 3,
        }
        #endregion

        #region JALNELIO_ADP_Error_Code
        /// <summary>
        /// These codes start at 0 like the general sets, so a raw number only has meaning once the
        /// enum it belongs to is known. Here 0 is ERRCODE_EXCEED_MAX_TRIP, while in eERRORCODE 0 is
        /// ERRCODE_CMD_OK.
        /// </summary>
        public enum e_CommonErrorCode
        {
            ERRCODE_EXCEED_MAX_TRIP = 0,
            ERRCODE_INAPPLICABLE = 1,
        }
        /// <summary>
        /// Only 8 and 13 have names. Casting any other number gives an unnamed value whose ToString
        /// is just the digits and for which Enum.IsDefined returns false.
        /// </summary>
        public enum e_ClampErrorCode
        {
            ERRCODE_RELEASE_FAILED = 8,
            ERRCODE_CLAMP_FAILED = 13,
        }
        /// <summary>
        /// Codes 0 to 15 follow eERRORCODE except 5, 11, 13 and 14, which name liquid-handling
        /// failures here; for example 5 is ERRCODE_LIQDET_FAILED rather than ERRCODE_INVALID_ID.
        /// Codes 16 to 19 use the same names and numbers as in e_ADPErrorCode.
        /// </summary>
        public enum e_ADPSOCONErrorCode
        {
            ERRCODE_CMD_OK = 0,
            ERRCODE_NOTIMPLEMENT = 1,
            ERRCODE_NOTINIT = 2,
            ERRCODE_OVERLOAD = 3,
            ERRCODE_INVALID = 4,
            ERRCODE_LIQDET_FAILED = 5,
            ERRCODE_ACK = 6,
            ERRCODE_TIMEOUT = 7,
            ERRCODE_CMD_FAILED = 8,
            ERRCODE_NOENOUGH_SPACE = 9,
            ERRCODE_CMD_START = 10,
            ERRCODE_NOTIPMOUNTED = 11,
            ERRCODE_NOT_REG = 12,
            ERRCODE_ASPIRATE_EMPTY = 13,
            ERRCODE_ASPIRATE_BLOCK = 14,
            ERRCODE_NOT_RUN = 15,
            ERRCODE_ASPIRATE_FOAM = 16,
            ERRCODE_OVER_TIPVOLUME = 17,
            ERRCODE_OUTOFPRESSURE = 18,
            ERRCODE_IS_Hypoinhalation = 19
        }
        #endregion

        /// <summary>
        /// Pads the node number to three digits, so node 7 with text "moved" becomes "[007] moved".
        /// Wider numbers are not cut, so 1234 gives "[1234]", and -5 gives "[-005]". The level is
        /// passed through unchanged.
        /// </summary>
        public static void WriteLogToFile(int nodeID, MessageService.LOGLEVEL LgLevel, String LogText)
        {
            MessageService.WriteLogToFile(LgLevel, String.Format("[{0:000}] {1}", nodeID, LogText));
        }

        /// <summary>
        /// Returns the unmanaged byte image of a boxed struct, sized by Marshal.SizeOf for its
        /// runtime type. A VCI_ERR_INFO, for example, gives 8 bytes: the UInt32 code and then the
        /// four single bytes in declaration order.
        /// </summary>
        internal static Byte[] StructToBytes(Object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            Byte[] strbytes = new byte[size];
            // The native block is not managed by the garbage collector, so it has to be released
            // by the FreeHGlobal call below once the bytes are copied out.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure whose contents would need releasing first.
            Marshal.StructureToPtr(structObj, ptr, false);
            Marshal.Copy(ptr, strbytes, 0, size);
            Marshal.FreeHGlobal(ptr);
            return strbytes;
        }

        /// <summary>
        /// Inverse of StructToBytes: reads one marshalled image of T starting at offset, so bytes
        /// must hold at least Marshal.SizeOf(T) bytes from there.
        /// </summary>
        internal static T BytesToStruct<T>(Byte[] bytes, int offset)
        {
            // The size comes from T, not from the input, so the offset plus this size must not
            // exceed bytes.Length. For a VCI_ERR_INFO read at offset 4, the array needs at least
            // 12 bytes, or Marshal.Copy throws.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, offset, ptr, size);
            // PtrToStructure builds a new managed value, including fresh arrays for any inline
            // array fields, so the result stays valid after the native block is freed on the next
            // line.
            T structObj = Marshal.PtrToStructure<T>(ptr);
            Marshal.FreeHGlobal(ptr);
            return structObj;
        }

        /// <summary>
        /// As a struct, a default instance has both dictionaries null, so they have to be created
        /// before use. Copying the struct copies only the references, so every copy shares the same
        /// two dictionaries.
        /// </summary>
        public struct s_ResponseQueryData
        {
            public Dictionary<int, int> dataLen;
            public Dictionary<int, Byte[]> uData;
        };

        public enum e_TECANMsgDir
        {
            TECANMsgDir_Host2Device = 0,
            TECANMsgDir_Device2Host = 1,
        }
        /// <summary>
        /// Values 0 to 6 are consecutive. 5 is a named placeholder rather than a gap, so casting 5
        /// gives a defined member.
        /// </summary>
        public enum e_TECANFrameType
        {
            TECANFT_On_the_Fly = 0,
            TECANFT_Action = 1,
            TECANFT_Common = 2,
            TECANFT_Multi_Frame_ST = 3,
            TECANFT_Multi_Frame_Data = 4,
            TECANFT_Reseved1 = 5,
            TECANFT_Report_Answer = 6,
        }
        /// <summary>
        /// The numbers are explicit and leave gaps: 21 to 29, 33, 34, 37 to 39, 41 to 49, 56 to 59,
        /// 63 to 69 and 79 have no name. A cast from one of them gives an undefined value whose
        /// ToString is only the digits.
        /// </summary>
        public enum e_ADPErrorCode
        {
            ERR_No_error = 0,
            ERR_Initialization_error = 1,
            ERR_Invalid_command = 2,
            ERR_Invalid_opration_code = 3,
            ERR_Pressure_sensor_error = 4,
            ERR_Over_pressure = 5,
            ERR_Liquit_detection_failed = 6,
            ERR_ADP_not_initialized = 7,
            ERR_Failed_to_abandon_Tip = 8,
            ERR_ADP_overload = 9,
            ERR_Tip_doesnt_exist = 10,
            ERR_Not_defined = 11,
            ERR_Extand_error = 12,
            ERR_NVMEM_access_error = 13,
            ERR_Command_buffer_empty = 14,
            ERR_Command_buffer_overflow = 15,
            ERR_ASPIRATE_FOAM = 16,
            ERR_OVER_TIPVOLUME = 17,
            ERR_OUTOFPRESSURE = 18,
            ERR_IS_Hypoinhalation = 19,
            ERR_No_communication_to_EEPROM = 20,
            ERR_Undefined_command = 30,
            ERR_Undefined_parameter = 31,
            ERR_Parameter_out_of_range = 32,
            ERR_Voltages_outside_the_permitted_range = 35,
            ERR_Emergency_stop_is_active = 36,
            ERR_Parallel_processes_not_permited = 40,
            ERR_Initialization_failed = 50,
            ERR_Drive_not_initialized = 51,
            ERR_Movement_error_on_pipetting_drive = 52,
            ERR_Maximum_volume_in_tip_reached = 53,
            ERR_Maximum_volume_in_pipetting_drive_reached = 54,
            ERR_Conductivity_check = 55,
            ERR_Transport_air_volume_in_tip = 60,
            ERR_Wrong_pipetting_order = 61,
            ERR_pLLD_not_possible = 62,
            ERR_Liquid_level_not_detected = 70,
            ERR_cLLD_Start_value_to_small = 71,
            ERR_Auto_calibration_at_pressure_sensor_not_possible = 72,
            ERR_cLLD_adjust_error = 73,
            ERR_cLLD_adjust_not_done_successfully = 74,
            ERR_No_tip_picked_up = 75,
            ERR_Tip_already_picked_up = 76,
            ERR_Tip_not_discarded = 77,
            ERR_Autoadjust_for_pLLD_not_done = 78,
            吸液时检测到堵塞 = 80,  // Hamilton和SOCON均是80
            ERR_Empty_tube_during_aspiration = 81,
            ERR_Foam_detected_during_aspiration = 82,
            ERR_Clot_detected_during_dispensation = 83,
            ERR_Foam_detected_during_dispensation = 84,
        }

        /// <summary>
        /// Members have implicit values 0 to 3 in declaration order.
        /// </summary>
        public enum e_SOCONADPType
        {
            SC_ST1000_13 = 0,
            SC_ST1000_28,
            SC_ST500_13,
            SC_ST500_28,
        }

        /// <summary>
        /// Values are implicit and count from 0 in declaration order, so TIP_1000ul is 6 and
        /// TIP_200ulfilter is 11. Inserting a member anywhere but the end renumbers every member
        /// after it, which changes the meaning of any number already stored or sent.
        /// </summary>
        public enum e_TIPSize
        {
            TIP_10ul = 0,
            TIP_10ulfilter,
            TIP_50ul,
            TIP_50ulfilter,
            TIP_300ul,
            TIP_300ulfilter,
            TIP_1000ul,
            TIP_1000ulfilter,
            TIP_300ul_slim,
            TIP_300ulfilter_slim,
            TIP_200ul,
            TIP_200ulfilter,
        }

        /// <summary>
        /// A plain value holder with no layout attribute. A default instance has every field set to
        /// zero, and assignment copies all nine fields.
        /// </summary>
        public struct s_SOCAConf
        {
            public Double Acceleration;
            public Double MaxSpeedBymm;
            public Double InitSpeedBymm;
            public int InitCurrent;
            public int WorkCurrent;
            public int HoldCurrent;
            public Double LiqDetSpeedBymm;
            public int LiqDetSens;
            public int TecanVer;
        }
        /// <summary>
        /// CONN_USB is 0 and the rest follow implicitly, so CONN_TCP is 1 and CONN_RS485 is 2.
        /// </summary>
        public enum e_ConnectType
        {
            CONN_USB = 0,
            CONN_TCP,
            CONN_RS485
        }
        /// <summary>
        /// Implicit values run from Hall = 0 to CheckIndex = 9 in declaration order. They are not
        /// the sub-command codes: Photon is 1 here, while CAN_SUBCMD_PHOTON is 0xB1, so moving
        /// between the two needs an explicit mapping.
        /// </summary>
        public enum SDataType
        {
            Hall = 0,
            Photon,
            Barcode,
            RFIDTag,
            RFIDBlock,
            Temperature,
            TemperatureThr,
            AmbientTemp,
            AmbientHumidity,
            CheckIndex
        }
        /// <summary>
        /// Implicit values 0 to 3, so LIQMode_blowing_suction is 2 and LIQMode_suction2 is 3.
        /// </summary>
        public enum e_LIQMode
        {
            LIQMode_suction = 0,
            LIQMode_nosuction,
            LIQMode_blowing_suction, // 00/03/06/0B/0E
            LIQMode_suction2 // 02/05/08/0C/0F
        }
        /// <summary>
        /// Same names and numbers as eERRORCODE. 13 and 14 are distinct codes even though their
        /// comments read alike.
        /// </summary>
        public enum e_MotorErrorCode
        {
            ERRCODE_CMD_OK = 0,				//无错误
            ERRCODE_NOTIMPLEMENT = 1,		//指令未实现
            ERRCODE_NOTINIT = 2,			//指令未初始化
            ERRCODE_OVERLOAD = 3,			//指令超载
            ERRCODE_INVALID = 4,			//指令无效
            ERRCODE_INVALID_ID = 5,		    //无效ID
            ERRCODE_ACK = 6,				//ACK
            ERRCODE_TIMEOUT = 7,			//超时
            ERRCODE_CMD_FAILED = 8,		    //失败
            ERRCODE_NOENOUGH_SPACE = 9,	    //空间不足
            ERRCODE_CMD_START = 10,		    //启动
            ERRCODE_LOSESTEPS = 11,		    //步数不足
            ERRCODE_NOT_REG = 12,			//未注册
            ERRCODE_LIQ_DET = 13,		    //过载。。
            ERRCODE_OVERLIMIT_D = 14,		//过载。。
            ERRCODE_NOT_RUN = 15,		    //不运行。。。
        }
        /// <summary>
        /// Codes 0 to 11. The numbers overlap the motor set with other meanings; for example 7 is
        /// ERRCODE_NOTINIT here but ERRCODE_TIMEOUT in e_MotorErrorCode.
        /// </summary>
        public enum e_SyringePumpErrorCode
        {
            ERRCODE_CMD_OK = 0,				//无错误
            ERRCODE_INIT_ERROR = 1,			//初始化错误
            ERRCODE_INVALID = 2,			//无效电压
            ERRCODE_INVALID_OPERATE = 3,			//无效操作码
            ERRCODE_INVALID_CMD = 4,		    //无效指令
            ERRCODE_TIMEOUT = 5,			//超时
            ERRCODE_EEPROM_ERROR = 6,				//EEPROM 访问错误
            ERRCODE_NOTINIT = 7,			//未初始化
            ERRCODE_SYRINGE_OVERLOAD = 8,		    //注射泵超载
            ERRCODE_VALVE_OVERLOAD = 9,		    //阀门超载
            ERRCODE_SYRINGEE_LOSESTEPS = 10,		    //注射泵步数丢失
            ERRCODE_BUFFER_OVERFLOW = 11,		    //队列空间不足
        }
        /// <summary>
        /// Codes 0 to 10. Only 0 and 7, the OK and timeout codes, line up with the same meaning in
        /// eERRORCODE; every other number names a different condition.
        /// </summary>
        public enum e_SOCAErrCode
        {
            SOCA_Command_OK = 0,
            SOCA_Command_Send_Fail = 1,
            SOCA_Parameter_Wrong = 2,
            SOCA_Wrong_ID = 3,
            SOCA_Buffer_Overflow = 4,
            SOCA_Invalid_command = 5,
            SOCA_Not_Register_yet = 6,
            SOCA_Timeout = 7,
            SOCA_Not_Implement = 8,
            SOCA_No_TIP = 9,
            SOCA_Not_Start = 10        
        }
        /// <summary>
        /// Implicit codes 0 to 13 run from the fastest rate to the slowest, so a larger code means
        /// a slower switch: PPSC_6000HZ is 0, PPSC_2000HZ is 8 and PPSC_1000HZ is 13.
        /// </summary>
        public enum e_PUMPSpeedCode                                // 注射器泵切换速度代码定义
        {
            PPSC_6000HZ = 0,                                    // 6000/3600 rad/s
            PPSC_5600HZ,                                          // 5600/3600 rad/s
            PPSC_5000HZ,                                          // 5000/3600 rad/s
            PPSC_4400HZ,                                          // 4400/3600 rad/s
            PPSC_3800HZ,                                          // 3800/3600 rad/s
            PPSC_3200HZ,                                          // 3200/3600 rad/s
            PPSC_2600HZ,                                          // 2600/3600 rad/s
            PPSC_2200HZ,                                          // 2200/3600 rad/s
            PPSC_2000HZ,                                          // 2000/3600 rad/s
            PPSC_1800HZ,                                          // 1800/3600 rad/s
            PPSC_1600HZ,                                          // 1600/3600 rad/s
            PPSC_1400HZ,                                          // 1400/3600 rad/s
            PPSC_1200HZ,                                          // 1200/3600 rad/s
            PPSC_1000HZ                                           // 1000/3600 rad/s
        }
    }
}
