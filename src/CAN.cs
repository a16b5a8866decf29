/*
 * Provides a CAN frame interface over a TCP socket. Connect pings the host, opens the socket, and
 * starts ReceiveTcpMessage and SendMsgs on background threads. Callers queue outgoing frames with
 * SendMsg and take frames from RevFrames with GetOneFrame or GetFrames, which lock on that list.
 * Connect clears the ifExits flag and Disconnect sets it; Disconnect then closes the socket and
 * swaps in a new one so that Connect can run again. VCI_CAN_OBJ is the frame record both
 * collections hold.
 */
using JALNELIO.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using JALNELIO.API;
using System.Net.Sockets;
using System.Net.NetworkInformation;
namespace JALNELIO.API
{
    /// <summary>
    /// Sequential layout with fixed buffers keeps the 8 data bytes and 3 reserved bytes inline in
    /// the struct, so reading Data or Reserved needs an unsafe context.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct VCI_CAN_OBJ
    {
        public uint ID;
        public uint TimeStamp;  //时间标识  
        public byte TimeFlag;   // 是否使用时间标识  
        public byte SendType;   // 发送帧类型  
        public byte RemoteFlag; //是否是远程帧 0：数据帧  
        public byte ExternFlag; // 是否是扩展帧  
        public byte DataLen;    //数据长度  
        public fixed byte Data[8];//数据    
        public fixed byte Reserved[3]; //保留 
        public void Init()
        {
        }

    }
    public static class CONSTDEF
    {
        public static byte ADP_ID = 0x30;
        public static byte ZAxis_ID = 0x31;
        public static byte SOCA_ID = 0x33;
        public static byte SOCA_FRAME_HEADER = 0x2;
        public static byte SOCA_FRAME_TAIL = 0x3;
        public static byte SOCA_BROADCAST_ID = 0x3F;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct CHGDESIPANDPORT
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] szpwd;//口令
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] szdesip;//更改目的IP
        public Int32 desport;//更改目的port
        /// <summary>
        /// A default instance has null arrays, so Init allocates arrays whose lengths match the
        /// SizeConst values (10 and 20) that the marshaler uses for the inline buffers.
        /// </summary>
        public void Init()
        {
            szpwd = new byte[10];
            szdesip = new byte[20];
        }
    }
    partial class CanTCP
    {
        /// <summary>
        /// The values up to 0x20000 are single bits, but the codes from 0x30001 on share bits with
        /// them (0x30001 is 0x20000|0x10000|0x0001), so these must be compared as whole values, not
        /// tested as flags.
        /// </summary>
        public enum ERR_CODE
        {
            CAN控制器内部FIFO溢出 = 0x0001,    //CAN控制器内部FIFO溢出   
            CAN控制器错误报警 = 0x0002,    // CAN控制器错误报警   
            CAN控制器消极错误 = 0x0004,    // CAN控制器消极错误   
            CAN控制器仲裁丢失 = 0x0008,    // CAN控制器仲裁丢失   
            CAN控制器总线错误 = 0x0010,    // CAN控制器总线错误

            CAN控制器总线关闭 = 0x0020,	//CAN控制器总线关闭，

            设备已经打开 = 0x100,    //VCI_OpenDevice 时，不设备已经打开  
            打开设备错误 = 0x200,  //VCI_OpenDevice 时，打开设备错误  
            设备没有打开 = 0x400,    //VCI_CloseDevice VCI_ReadBoardInfo VCI_ReadErrInfo   
            //VCI_ReadCANStatus VCI_GetReference VCI_SetReference VCI_GetReceiveNum   
            //VCI_ClearBuffer VCI_StartCAN VCI_Transmit 时，设备没有打开   
            缓冲区溢出 = 0x800,    //VCI_Receive 时，缓冲区太小  
            此设备不存在 = 0x1000,   //VCI_OpenDevice 时，此设备不存在   
            装载动态库失败 = 0x2000,   //加载Kerner32.dll失败   
            执行命令失败错误码 = 0x4000,  //VCI_Transmit VCI_GetReceiveNum VCI_ClearBuffer VCI_ReadErrInfo 时执行命令失败导致   
            内存不足 = 0x8000,   //内存不足   

            端口已经被打开 = 0x10000,   //增加用于232  
            设备索引号已经被占用 = 0x20000, //增加用于232  
            SetReference或GetReference是传递的RefType是不存在 = 0x30001,
            创建Socket时失败 = 0x30002,
            打开socket的连接时失败 = 0x30003, //打开socket的连接时失败  
            设备没启动 = 0x30004,
            设备无连接 = 0x30005,
            只发送了部分的CAN帧 = 0x30006,     //CAN数据发送不全   
            Socket缓冲区满了 = 0x30007,     //Socket缓冲区满了  

        }
        /// <summary>
        /// Produces a little-endian byte array; bits is the number of bytes, not bits. For
        /// num=0x1234 and bits=2 the result is {0x34, 0x12}. For bits above 8, C# masks a ulong
        /// shift count to 6 bits, so byte 8 repeats byte 0.
        /// </summary>
        public byte[] IntToBytes(ulong num, int bits)
        {
            byte[] arr = new byte[bits];
            for (int i = 0; i < bits; i++)
            {
                arr[i] = (byte)((num >> (i * 8)) & 0xff);
            }
            return arr;
        }
        public int GetRevFrameNum()
        {
            return RevFrames.Count;

        }

        /// <summary>
        /// This field has the bootloader library's delegate type, which takes an IntPtr buffer, not
        /// the RxCallBackFunc declared in this class.
        /// </summary>
        protected CAN_Bootloader.RxCallBackFunc RxCallback = null;
        private uint m_devtype = 12;
        private uint m_canind = 0;
        private VCI_CAN_OBJ[] m_recobj = new VCI_CAN_OBJ[50];
        /// <summary>
        /// One socket per link: Disconnect closes it and puts a new one in its place.
        /// </summary>
        private Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        /// <summary>
        /// This list acts as a FIFO: readers take index 0 and remove it while holding a lock on the
        /// list itself.
        /// </summary>
        private List<VCI_CAN_OBJ> RevFrames = new List<VCI_CAN_OBJ>();//对象列表
        /// <summary>
        /// SendMsg only adds frames here; it never writes to the socket itself.
        /// </summary>
        private ConcurrentQueue<VCI_CAN_OBJ> TxMessages = new ConcurrentQueue<VCI_CAN_OBJ>();

        /// <summary>
        /// Connect clears this flag before it starts the worker threads, and Disconnect sets it
        /// before it closes the socket.
        /// </summary>
        private bool ifExits = false;
        /// <summary>
        /// If no frame is waiting, the result is a default frame with every field zero, so it
        /// cannot be told apart from a real all-zero frame; check GetRevFrameNum first when that
        /// matters.
        /// </summary>
        public VCI_CAN_OBJ GetOneFrame()
        {
            VCI_CAN_OBJ m_struTmpCANMsg = new VCI_CAN_OBJ();
            lock (RevFrames)
            {
                if (RevFrames.Count > 0)
                {
                    m_struTmpCANMsg = RevFrames.First();
                    // Remove compares by value and scans from the start, so it removes the element
                    // at index 0 even when identical frames follow it.
                    RevFrames.Remove(m_struTmpCANMsg);
                }
            }
            return m_struTmpCANMsg;
        }
        /// <summary>
        /// Copies frames in FIFO order until the array is full or the list is empty. With 3 frames
        /// queued and a 5-slot array it returns 3. A zero-length array returns 0, and a null array
        /// throws on Length.
        /// </summary>
        public int GetFrames(VCI_CAN_OBJ[] recobj)
        {
            int i = 0;
            lock (RevFrames)
            {
                for (; i < recobj.Length; i++)
                {
                    if (RevFrames.Count == 0)
                    {
                        break;
                    }
                    recobj[i] = RevFrames.First();
                    RevFrames.Remove(recobj[i]);
                }
            }
            // Returns the number of frames copied; slots past the last one keep whatever the
            // caller's array held.
            return i;
        }
        public uint GetErrInfo()
        {
            return 0;
        }

        public void WaitActionDone(int nID1, int nID2, int timeout)
        {
        }

        /// <summary>
        /// Returns -1 when the socket is not connected and 0 once the frame is queued; a return of
        /// 0 does not mean the frame was sent.
        /// </summary>
        public int SendMsg(int nid, VCI_CAN_OBJ TxMessage)
        {
            if (!client.Connected)
                return -1;
            TxMessages.Enqueue(TxMessage);
            return 0;
        }
        public unsafe delegate void RxCallBackFunc(void* pParam, VCI_CAN_OBJ byBuf, uint dwLen);

        private unsafe void* m_pRxPackageCallBackParam;
        private RxCallBackFunc m_RxPackageCallBack;

        /// <summary>
        /// Stores the callback and its opaque pointer as a pair, so each call replaces both.
        /// </summary>
        public unsafe void SetRxPackageCallBack(RxCallBackFunc func, void* pParam)
        {
            //此函数主要功能：接收数据回调处理

            m_pRxPackageCallBackParam = pParam;
            m_RxPackageCallBack = func;

        }
        /// <summary>
        /// Sends one ICMP echo with a 3000 ms timeout. Only IPStatus.Success gives true; TimedOut,
        /// every other status, and any exception give false.
        /// </summary>
        public bool PingNetAddress(string strNetAdd)
        {
            bool pingable = false;

            using Ping pingSender = new Ping();
            try
            {
                PingReply reply = pingSender.Send(strNetAdd, 3000);
                if (reply.Status == IPStatus.TimedOut)
                {
                    pingable = false;
                }
                if (reply.Status == IPStatus.Success)
                {
                    pingable = true;
                }
                else
                {
                    pingable = false;
                }
            }
            catch
            {
                pingable = false;
            }
            return pingable;
        }
        /// <summary>
        /// A host that does not answer ping is never connected to, and the method returns -1. A
        /// successful connect returns 1.
        /// </summary>
        public int Connect(string ip, int port)
        {
            if (!PingNetAddress(ip))
            {
                return -1;
            }
            // An already connected socket also returns 1 but starts no further threads, so
            // repeated calls do not duplicate the workers.
            if (client.Connected)
                return 1;
            try
            {
                client.Connect(ip, port);
            }
            catch (Exception)
            {
                return -1;
            }
            ifExits = false;
            Thread th = new Thread(ReceiveTcpMessage);
            th.IsBackground = true;
            th.Start();
            th = new Thread(SendMsgs);
            th.IsBackground = true;
            th.Start();
            return 1;
        }
        /// <summary>
        /// ifExits is set before the socket is shut down.
        /// </summary>
        public void Disconnect()
        {
            ifExits = true;
            // Disconnect(false) leaves this Socket unusable for another Connect, so a new one
            // takes its place.
            client.Disconnect(false);
            client.Close();
            client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

    }

}
