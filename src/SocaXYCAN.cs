/*
 * Handles SocaXY's CAN traffic. Senders reset the node's done flag and pass frames to CanSend.
 * SOCA text uses the node ID itself as the CAN ID, while device-protocol text and sub-commands for
 * the X and Y axes use GetCanSTDID. On receipt, one SOCARecvPackageCheck thread per SOCA node
 * takes that node's frames out of m_CanPackage and assembles framed answers, and ParseCanProtocal
 * decodes device-protocol frames. Both end in SetAnswer, which records an ACK, or stores the value
 * and error name first and then sets the done flag that WaitActionDone waits on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using JALNELIO.Utility;

namespace JALNELIO.API
{
    public partial class SocaXY
    {
        #region ==========CAN API==========
        /// <summary>
        /// SOCA协议下发：0x02 指令 0x03。只复位完成标志，不清已存的ACK
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="cmd"></param>
        /// <param name="ifWaitAck"></param>
        /// <returns>已发送（等待时且已应答）返回true</returns>
        bool SendCommandStringsBySOCA(int nodeID, string cmd, bool ifWaitAck = true)
        {
            lock (bActionDone)
            {
                bActionDone[nodeID] = false;
            }
            byte[] data = new byte[cmd.Length + 2];
            data[0] = SOCA_FRAME_HEADER;
            Encoding.ASCII.GetBytes(cmd, 0, cmd.Length, data, 1);
            data[data.Length - 1] = SOCA_FRAME_TAIL;
            // The CAN ID is the node ID itself, with no frame type bits.
            foreach (var msg in SCDevice.ToCanFrames((uint)nodeID, data))
            {
                CanSend(msg);
            }
            // A positive WaitACK result counts as acknowledged.
            return !ifWaitAck || WaitACK(nodeID) > 0;
        }

        /// <summary>
        /// 设备协议下发指令字串（X、Y轴）
        /// </summary>
        bool SendCommandStrings(int nodeID, string cmd)
        {
            lock (bActionDone)
            {
                bActionDone[nodeID] = false;
            }
            foreach (var msg in SCDevice.ToCanFrames((uint)GetCanSTDID(nodeID, eFRAMETYPE.FRAMETYPE_EXE_S), Encoding.ASCII.GetBytes(cmd)))
            {
                CanSend(msg);
            }
            // No ACK is waited for, so the result is true once the frames are handed to CanSend.
            return true;
        }

        /// <summary>
        /// 设备协议下发单个子命令
        /// </summary>
        void SendCommand(uint nodeID, eCANSUBCMD subCmd)
        {
            lock (bActionDone)
            {
                bActionDone[(int)nodeID] = false;
            }
            CanSend(SCDevice.ToCanFrames((uint)GetCanSTDID((int)nodeID, eFRAMETYPE.FRAMETYPE_EXE), new byte[] { (byte)subCmd })[0]);
        }

        /// <summary>
        /// 查询Y轴的值，无应答返回""
        /// </summary>
        object QueryValueY(int nodeID, int qnum)
        {
            lock (ResponseQueryValue)
            {
                // The stored value is cleared first, so a query that gets no answer within 2000 ms
                // returns "" and not an older value.
                ResponseQueryValue[nodeID] = "";
            }
            SendCommandStrings(nodeID, string.Format("Q{0}E", qnum));
            WaitActionDone(nodeID, 2000);
            return ResponseQueryValue[nodeID];
        }

        /// <summary>
        /// SOCA节点的接收线程：拼出 0x02 源 状态 数据 0x03 后更新本节点状态
        /// </summary>
        /// <param name="nodeID"></param>
        private void SOCARecvPackageCheck(object nodeID)
        {
            int id = (int)nodeID;
            lock (ifRecvPackageChecks)
            {
                // A second start for a node that already has a running thread returns at once, so
                // each node has at most one reader.
                if (ifRecvPackageChecks.ContainsKey(id) && ifRecvPackageChecks[id]) return;
                ifRecvPackageChecks[id] = true;
            }
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "begin SOCARecvPackageCheck:" + id);
            List<byte> answer = new List<byte>();
            while (!bExit)
            {
                List<CAN_Bootloader.CAN_msg> msgs;
                lock (m_CanPackage)
                {
                    // All queued frames with this ID are taken and removed under one lock. When
                    // there are none, the thread sleeps 10 ms.
                    msgs = m_CanPackage.FindAll(p => p.id == id);
                    m_CanPackage.RemoveAll(p => p.id == id);
                }
                if (msgs.Count == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                foreach (var msg in msgs)
                {
                    answer.AddRange(FrameData(msg, 0));
                    // Bytes that do not begin with the header are all discarded.
                    if (answer[0] != SOCA_FRAME_HEADER)
                    {
                        answer.Clear();
                    }
                    else if (answer.Count >= 4 && answer[answer.Count - 1] == SOCA_FRAME_TAIL)
                    {
                        // The high three bits of the status go to SetAnswer, and the low five bits
                        // become an error name, or "" when they are zero. For 02 31 62 35 03, the
                        // status is 0x60, the error name is that of code 2 and the value is "5".
                        SetAnswer(id, answer[2] & 0xE0, (answer[2] & 0x1F) == 0 ? "" : ((e_SOCAErrCode)(answer[2] & 0x1F)).ToString(),
                                  Encoding.ASCII.GetString(answer.ToArray(), 3, answer.Count - 4));
                        answer.Clear();
                    }
                }
            }
            // exitCnt counts readers that have ended, and the flag is cleared so the node can get
            // a new reader.
            Interlocked.Increment(ref exitCnt);
            lock (ifRecvPackageChecks)
            {
                ifRecvPackageChecks[id] = false;
            }
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "end SOCARecvPackageCheck:" + id);
        }

        /// <summary>
        /// 设备协议应答解析（X、Y轴）
        /// </summary>
        /// <param name="can"></param>
        private unsafe void ParseCanProtocal(CAN_Bootloader.CAN_msg can)
        {
            // The node ID is the ID shifted right by 3, and the low three bits are the frame type.
            int nodeID = (int)(can.id >> 3);
            if ((can.id & 0x07) == (uint)eFRAMETYPE.FRAMETYPE_ACK)
            {
                SetAnswer(nodeID, 0x40, "", "");
            }
            else if (can.len > 0 && can.Data[0] == (byte)eCANSUBCMD.CAN_SUBCMD_EOT)
            {
                int err = can.len > 1 ? can.Data[1] : 0;
                // The error code is the byte after the sub-command. A null value leaves the stored
                // query value unchanged.
                SetAnswer(nodeID, 0x60, err == 0 ? "" : ((e_MotorErrorCode)err).ToString(), null);
            }
            else if (can.len > 0 && (can.Data[0] == (byte)eCANSUBCMD.CAN_SUBCMD_QUESTION || can.Data[0] == (byte)eCANSUBCMD.CAN_SUBCMD_GETVERSION))
            {
                // The answer text is every byte after the sub-command byte.
                SetAnswer(nodeID, 0x60, "", Encoding.ASCII.GetString(FrameData(can, 1)));
            }
        }

        /// <summary>
        /// 0x40为ACK；0x60为完成：先存查询值（非null时）和错误名，再置完成标志
        /// </summary>
        void SetAnswer(int nodeID, int status, string errName, string value)
        {
            // 0x40 only records the ACK. Any status other than 0x40 or 0x60 is ignored.
            if (status == 0x40)
            {
                lock (bACKGotWithID)
                {
                    bACKGotWithID[nodeID] = nodeID;
                }
                return;
            }
            if (status != 0x60) return;
            lock (ResponseQueryValue)
            {
                // Value and error name are written under one lock before the done flag is set, so
                // a waiter that sees the flag sees both.
                if (value != null) ResponseQueryValue[nodeID] = value;
                strErrCode[nodeID] = errName;
            }
            lock (bActionDone)
            {
                bActionDone[nodeID] = true;
            }
        }

        /// <summary>
        /// 取一帧的数据字节（从start开始）
        /// </summary>
        static unsafe byte[] FrameData(CAN_Bootloader.CAN_msg msg, int start)
        {
            // A start past len gives an empty array and not a negative size.
            byte[] data = new byte[Math.Max(0, msg.len - start)];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = msg.Data[start + i];
            }
            return data;
        }

        /// <summary>
        /// CanTCP接收回调，转为CAN_msg后同USB接收处理
        /// </summary>
        unsafe void OnRecvPackageTcp(void* pParam, VCI_CAN_OBJ obj, uint len)
        {
            CAN_Bootloader.CAN_msg msg = CanTCP.ToCanMsg(obj);
            OnRecvPackage(pParam, (IntPtr)(&msg), len);
        }
        #endregion
    }
}
