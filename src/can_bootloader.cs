/*
 * Declares the managed side of the native can_bootloader library. It provides P/Invoke entry
 * points for scanning and opening a device, raw CAN send and receive, configuration values, a
 * receive callback, and the bootloader steps: init, node check, erase, write, execute and baud
 * rate change. It also holds the configuration IDs, return codes and interop structs these calls
 * use. The structs use Pack=1 so that their managed layout matches the native byte layout field
 * for field.
 */
using JALNELIO.Utility;
using System;
using System.Runtime.InteropServices;

namespace JALNELIO.API
{
    public class CAN_Bootloader
    {
        #region CAN升级bootloader库接口
        /// <summary>
        /// The caller allocates the DEV_LIST array; [Out] makes the marshaler copy each element's
        /// 36-byte name back after the call.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_ScanDevice")]
        public static extern int CAN_BL_ScanDevice([Out]  DEV_LIST[] pDevName);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_OpenDevice")]
        public static extern bool CAN_BL_OpenDevice(int PortNum, int BaudRate);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_CloseDevice")]
        public static extern bool CAN_BL_CloseDevice();

        /// <summary>
        /// pValueBuf and pdwLen are raw pointers, so the buffer and length variable must be fixed
        /// or on the stack for the whole call.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "SetConfigValue")]
        public unsafe static extern CAN_ERROR SetConfigValue(uint dwID, void* pValueBuf, uint* pdwLen, uint dwTimeOut);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetConfigValue")]
        public unsafe static extern CAN_ERROR GetConfigValue(uint dwID, void* pValueBuf, uint* pdwLen, uint dwTimeOut);

        /// <summary>
        /// Passes a pointer to a Pack=1 CAN_msg, so the struct must keep its byte layout unchanged.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "SendCANMessage")]
        public unsafe static extern CAN_ERROR SendCANMessage(CAN_msg* pMsg, uint dwTimeout);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "RecvCANMessage")]
        public unsafe static extern CAN_ERROR RecvCANMessage(CAN_msg* pMsg, uint dwTimeout);

        /// <summary>
        /// The delegate is marshaled as a function pointer. The managed side must keep the delegate
        /// instance referenced for as long as native code may call it, or the garbage collector can
        /// reclaim it.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "SetRxPackageCallBack")]
        public unsafe static extern void SetRxPackageCallBack(RxCallBackFunc func, void* pParam);

        /// <summary>
        /// The eight command-code bytes of CBL_CMD_LIST are passed by reference as one contiguous
        /// block.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_Init")]
        public static extern int CAN_BL_Init(uint BaudRate, ref CBL_CMD_LIST pCmdList);

        /// <summary>
        /// The uint arrays are passed as pointers to their first element, so the caller sizes them
        /// before the call.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_NodeCheck")]
        public static extern int CAN_BL_NodeCheck(UInt16 NodeAddr, uint[] pVersion, uint[] pType, uint TimeOut);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_Erase")]
        public static extern int CAN_BL_Erase(UInt16 NodeAddr, uint FlashSize, uint TimeOut);

        /// <summary>
        /// Only a pointer to pData reaches native code; DataNum is not checked against
        /// pData.Length.
        /// </summary>
        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_Write")]
        public static extern int CAN_BL_Write(UInt16 NodeAddr, uint AddrOffset, byte[] pData, uint DataNum, uint TimeOut);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_Excute")]
        public static extern int CAN_BL_Excute(UInt16 NodeAddr, uint Type);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_SetNewBaudRate")]
        public static extern int CAN_BL_SetNewBaudRate(UInt16 NodeAddr, uint NewBaudRate, uint TimeOut);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "CAN_BL_GetBaudRate")]
        public static extern int CAN_BL_GetBaudRate(uint BaudRate, ref CBL_CMD_LIST pCmdList);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "SendDataMessage")]
        public unsafe static extern int SendDataMessage(uint dwID, int dwIdx, int nTot, void* pdate, int length, uint dwTimeOut);

        [DllImport("can_bootloader", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = "GetSendDataResult")]
        public static extern int GetSendDataResult(Byte[] rst, int length);

        #endregion
        #region 常量定义
        /// <summary>
        /// Every ID here is above 0x7FF but below 0x1FFFFFFF, so it fits only in an extended 29-bit
        /// frame, never in an 11-bit standard one.
        /// </summary>
        public static UInt32 CAN_RESET_ID = 0x1FFFEC0; //复位  
        public static UInt32 CAN_ABOM_ID = 0x1FFFEB0; //设置自动离线
        public static UInt32 CAN_ART_ID = 0x1FFFEA0;    //自动重新发送
        public static UInt32 CAN_FILTER_BASE_ID = 0x1FFFEE0;

        public static UInt32 CAN_BAUD_ID = 0x1FFFED0;  //设置baudrate
        public static UInt32 CAN_INIT_FLASH_ID = 0x1FFFEFF; //初始化FLASH

        /// <summary>
        /// The u suffix keeps the shift unsigned; the result equals ENABLE_MASK (0x80000000).
        /// </summary>
        public static UInt32 CAN_FILTER_ENABLE = (0x1u << 31);    //过滤器使能
        public static UInt32 MAX_CAN_BAUD = 1000000;
        public static UInt32 CAN_CONFIG_CHANNEL = 0xFF;
        public const UInt32 CAN_BL_BOOT = 0x55555555; //接收CAN的ID
        public const UInt32 CAN_BL_APP = 0xAAAAAAAA; //发送CAN的ID
        public const UInt32 CMD_WIDTH = 4;  //设置CAN发送命令的长度
        /// <summary>
        /// CMD_MASK is (1 &lt;&lt; CMD_WIDTH) - 1, the low 4 bits.
        /// </summary>
        public const UInt32 CMD_MASK = 0xF; //设置CAN发送命令掩码
        public const UInt32 CAN_ID_TYPE = 0x1; //设置CAN发送ID类型

        public static UInt32 FILTER_ID_MASK = 0x0F;
        public static UInt32 ENABLE_MASK = 0x80000000;
        public static UInt32 DISABLE_MASK = 0x00000000;


        /// <summary>
        /// These int codes treat 0 as success and negatives as errors. In the CAN_ERROR enum below,
        /// however, 1 means success and 0 is a transmission error, so results must be checked
        /// according to which type a function returns.
        /// </summary>
        public const int CAN_SUCCESS = 0;     // 压栈成功
        public const int CAN_ERR_NOT_SUPPORT = -1;    // CAN功能暂不支持
        public const int CAN_ERR_USB_WRITE_FAIL = -2;    // USB 写IO失败
        public const int CAN_ERR_USB_READ_FAIL = -3;     // USB 读IO失败
        public const int CAN_ERR_CMD_FAIL = -4;    // 执行命令失败
        /************************************
        * err defines
        *************************************/
        public const int CAN_BL_ERR_CONFIG = -20;    // bl配置错误
        public const int CAN_BL_ERR_SEND = -21;    // bl发送报错
        public const int CAN_BL_ERR_TIME_OUT = -22;    // 超时错误
        public const int CAN_BL_ERR_CMD = -23;    // CAN命令错误

        #endregion
        #region CAN升级定义
        /// <summary>
        /// Eight single-byte fields with Pack=1 give an 8-byte struct with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CBL_CMD_LIST
        {
            public byte Erase;      //擦除
            public byte WriteInfo;  //写入信息
            public byte Write;      //写入数据
            public byte Check;      //校验
            public byte SetBaudRate;    //设置波特率
            public byte Excute;         //固件有效化
            public byte CmdSuccess;    //成功
            public byte CmdFaild;      //失败

        };
        public enum AABB_TYPE
        {
            COMM_AABB_UNKNOWN = 0,
            COMM_AABB_CONFIG = 0x01,
            COMM_AABB_DOWNLOAD = 0x02,
            COMM_AABB_DOWNLOAD_BEGIN = 0x03,
            COMM_AABB_DOWNLOAD_END = 0x04,
            COMM_AABB_SETTING = 0x05
        };

        public enum CAN_FRAME
        {
            DATA_FRAME = 0,
            REMOTE_FRAME = 1
        };
        public enum CAN_FORMAT
        {
            STANDARD_FORMAT = 0,
            EXTENDED_FORMAT = 1
        };
        public enum CAN_ERROR
        {
            CAN_ERR_TRANS = 0,  //        代表错误：传输错误
            CAN_OK = 1,         //        准备/> 代表成功
            CAN_ERR_ACK = 2,      //       代表错误：应答错误
            CAN_ERR_CHANNEL = 3,  //        代表错误：错误的通道
            CAN_ERR_PARAM = 4,    //        代表错误：错误的参数  
            CAN_ERR_TIMEOUT = 5  //        代表错误：超时
        };
        /// <summary>
        /// With Pack=1 the size is 16 bytes: 4 for id, 8 for Data, and 1 each for len, ch, format
        /// and type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct CAN_msg
        {
            public uint id;   // id列表。
            public fixed byte Data[8];    /* Q: 数据 */
            public byte len;  // 数据长度（0 - 8 字节）       
            public byte ch; /* do... 通道调试 */
            public byte format; /* 帧格式，对于LPC43xx没有用，0: 标准帧, 1: 扩展帧 */
            public byte type; /* 数据帧或远程帧，对于LPC43xx没有用, 0: 数据帧, 1: 远程帧 */
        };
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CANMessageHead
        {
            public byte direction;
            public byte msgclass;
            public byte addr;      //short
            public byte type;
            public byte rtr;
            public byte len;
            /// <summary>
            /// Packs the fields into two bytes with no masking, so a value wider than its slot
            /// spills into its neighbour. For direction=1, msgclass=2, addr=5 the first byte is
            /// 0x80|0x20|0x05 = 0xA5; for type=1, rtr=0, len=8 the second byte is 0x20|0x08 = 0x28.
            /// </summary>
            public byte[] getid()
            {
                byte[] id = new byte[2];
                id[0] = (byte)((direction << 7) | (msgclass << 4) | addr);
                id[1] = (byte)((type << 5) | (rtr << 4) | len);
                return id;
            }
            /// <summary>
            /// Uses a different bit layout from getid and leaves out rtr and len. For direction=1,
            /// msgclass=2, addr=5, type=1 the result is 0x400|0x100|0x28|0x1 = 0x529.
            /// </summary>
            public Int16 getID()
            {
                Int16 id;
                id = (Int16)((direction << 10) | (msgclass << 7) | (addr << 3) | (type));
                return id;
            }

        };
        /// <summary>
        /// Each element marshals as exactly 36 inline bytes, so a DEV_LIST array maps to a flat
        /// native array of 36-byte names.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEV_LIST
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public Byte[] DevName;
        };

        /// <summary>
        /// Native code passes the received data as an IntPtr with its length in dwLen; the callback
        /// must read the data through that pointer during the call.
        /// </summary>
        public unsafe delegate void RxCallBackFunc(void* pParam, IntPtr byBuf, uint dwLen);


        #endregion
    }
}
