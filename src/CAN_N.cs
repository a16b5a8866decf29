/*
 * Plain constants and two structs for board details and error details, with nothing that holds
 * state or runs logic. The structs use the default sequential layout, so their fields keep
 * declaration order when marshalled to or from native memory.
 */
using System;

namespace JALNELIO.API
{
    /// <summary>
    /// Each member is a separate bit, so several can be set in one error code and tested one by one
    /// with a bitwise AND; for example 0x0004 | 0x0010 gives 0x0014.
    /// </summary>
    public enum CAN_ERR
    {
        ERR_CAN_OVERFLOW = 0x0001,      //CAN控制器内部FIFO溢出	
        ERR_CAN_ERRALARM = 0x0002,      //CAN控制器错误报警	
        ERR_CAN_PASSIVE = 0x0004,       //CAN控制器消极错误
        ERR_CAN_LOSE = 0x0008,          //CAN控制器仲裁丢失	
        ERR_CAN_BUSERR = 0x0010,        //CAN控制器总线错误	
        ERR_CAN_BUSCLOSE = 0x0020       //CAN卡总线关闭
    }
    public enum STATUS
    {
        /// <summary>
        /// Success is 1 and failure 0, so a raw result that is checked against zero treats
        /// STATUS_ERR as false.
        /// </summary>
        STATUS_OK = 1,
        STATUS_ERR = 0
    }
    public enum CMD
    {
        CMD_DESIP = 0,
        CMD_DESPORT = 1,
        CMD_SRCPORT = 2,
        CMD_CHGDESIPANDPORT = 2,        //支持用端口改变低IP地址?
        CMD_TCP_TYPE = 4
    }
    public enum REF
    {
        REFERENCE_BAUD = 1,
        REFERENCE_SET_TRANSMIT_TIMEOUT = 2,	//设置CAN发送等待超时
        REFERENCE_ADD_FILTER = 3,				//写过滤
        REFERENCE_SET_FILTER = 4				//设置所有过滤表
    }
    public enum TCPTYPE
    {
        TCP_CLIENT = 0,
        TCP_SERVER = 1
    }


    /// <summary>
    /// The byte arrays are marshalled inline with fixed lengths. Five UInt16s (10 bytes) plus 1 +
    /// 20 + 40 + 8 bytes comes to 79, which the 2-byte alignment pads to 80, so the SizeConst
    /// values set the native size.
    /// </summary>
    public struct VCI_BOARD_INFO
    {
        public UInt16 hw_Version;		//硬件版本
        public UInt16 fw_Version;		//固件版本
        public UInt16 dr_Version;		//驱动版本
        public UInt16 in_Version;		//接口库版本
        public UInt16 irq_Num;			//中断号
        public Byte can_Num;			//CAN通道数量
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 20)]
        public Byte[] str_Serial_Num;	//NULL	序列号（可无）
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 40)]
        public Byte[] str_hw_Type;      //NULL	硬件类型，比如“USBCAN V1.00”	
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] Reserved;
    }


    public struct VCI_ERR_INFO
    {
        public UInt32 ErrCode;             //错误码	
        public Byte Passive_ErrData1;    //当产生的错误中有消极错误时表示消极错误的错误标识。
        public Byte Passive_ErrData2;    //当产生的错误中有消极错误时表示消极错误的错误标识。
        public Byte Passive_ErrData3;    //当产生的错误中有消极错误时表示消极错误的错误标识。
        public Byte ArLost_ErrData;      //当产生的错误中有消极错误时表示消极错误的错误标识
    }
}
