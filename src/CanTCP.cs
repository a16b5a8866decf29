/*
 * Runs the two threads of a gateway link and converts frames between the device's CAN_msg and the
 * gateway's VCI_CAN_OBJ. ReceiveTcpMessage reads fixed 13-byte frames, decodes them into
 * VCI_CAN_OBJ, stores each in RevFrames and passes it to the receive callback. SendMsgs takes
 * objects from the TxMessages queue and encodes them into the same 13-byte layout. Both threads
 * stop when ifExits is set, when the peer closes, or on a socket error. ToCanObj and ToCanMsg copy
 * the same fields in opposite directions.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using static JALNELIO.API.CAN_Bootloader;

namespace JALNELIO.API
{
    /// <summary>
    /// The gateway's frames are 13 bytes: byte 0 holds the extended flag (bit 7), the remote flag
    /// (bit 6) and the data length (bits 0-3), bytes 1-4 the ID little-endian, bytes 5-12 the data.
    /// </summary>
    partial class CanTCP
    {
        /// <summary>
        /// 接收线程：读网关帧放入RevFrames并回调，断开或Disconnect后结束
        /// </summary>
        private unsafe void ReceiveTcpMessage()
        {
            // The link's own socket: Disconnect puts a new one in the field for the next link.
            Socket socket = client;
            byte[] frame = new byte[13];
            // Socket errors, and a socket closed under the thread, end the thread quietly without
            // raising anything.
            try
            {
                while (!ifExits)
                {
                    // A single Receive may return only part of a frame, so reading repeats until
                    // all 13 bytes are in; a return of 0 means the peer closed the link, and the
                    // thread ends.
                    for (int got = 0; got < frame.Length;)
                    {
                        int n = socket.Receive(frame, got, frame.Length - got, SocketFlags.None);
                        if (n == 0) return;
                        got += n;
                    }
                    VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
                    obj.ExternFlag = (byte)((frame[0] >> 7) & 1);
                    obj.RemoteFlag = (byte)((frame[0] >> 6) & 1);
                    obj.DataLen = (byte)(frame[0] & 0x0F);
                    // Bytes 1 to 4 are assembled low byte first, so the bytes 01 02 00 00 give ID
                    // 0x201.
                    obj.ID = (uint)(frame[1] | frame[2] << 8 | frame[3] << 16 | frame[4] << 24);
                    for (int i = 0; i < 8; i++)
                    {
                        // All 8 data bytes are copied whatever DataLen says.
                        obj.Data[i] = frame[5 + i];
                    }
                    // The frame is stored under the RevFrames lock before the callback runs, so it
                    // is already in the list when the callback sees it.
                    lock (RevFrames)
                    {
                        RevFrames.Add(obj);
                    }
                    m_RxPackageCallBack?.Invoke(m_pRxPackageCallBackParam, obj, 1);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// 发送线程：把SendMsg排队的帧写到网关，断开或Disconnect后结束
        /// </summary>
        private unsafe void SendMsgs()
        {
            Socket socket = client;
            try
            {
                // The loop also ends once the socket reports it is no longer connected.
                while (!ifExits && socket.Connected)
                {
                    VCI_CAN_OBJ obj;
                    if (!TxMessages.TryDequeue(out obj))
                    {
                        // With an empty queue the thread sleeps 1 ms between polls.
                        Thread.Sleep(1);
                        continue;
                    }
                    byte[] frame = new byte[13];
                    // For example, an extended data frame of 8 bytes gets 0x80 | 0x08 = 0x88 here.
                    frame[0] = (byte)((obj.ExternFlag != 0 ? 0x80 : 0) | (obj.RemoteFlag != 0 ? 0x40 : 0) | (obj.DataLen & 0x0F));
                    Array.Copy(IntToBytes(obj.ID, 4), 0, frame, 1, 4);
                    for (int i = 0; i < 8; i++)
                    {
                        frame[5 + i] = obj.Data[i];
                    }
                    socket.Send(frame);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// CAN_msg转为网关帧
        /// </summary>
        internal static unsafe VCI_CAN_OBJ ToCanObj(CAN_msg msg)
        {
            VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
            obj.ID = msg.id;
            obj.DataLen = msg.len;
            // format maps to ExternFlag and type maps to RemoteFlag, and ToCanMsg maps them back
            // the same way.
            obj.ExternFlag = msg.format;
            obj.RemoteFlag = msg.type;
            for (int i = 0; i < 8; i++)
            {
                obj.Data[i] = msg.Data[i];
            }
            return obj;
        }

        /// <summary>
        /// 网关帧转为CAN_msg
        /// </summary>
        internal static unsafe CAN_msg ToCanMsg(VCI_CAN_OBJ obj)
        {
            CAN_msg msg = new CAN_msg();
            msg.id = obj.ID;
            msg.len = obj.DataLen;
            msg.format = obj.ExternFlag;
            msg.type = obj.RemoteFlag;
            for (int i = 0; i < 8; i++)
            {
                msg.Data[i] = obj.Data[i];
            }
            return msg;
        }
    }
}
