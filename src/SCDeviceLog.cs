/*
 * Handles the receive side of the link: driver callbacks queue raw frames, one background loop per
 * link drains the queue, sorts frames by protocol through ParseCanMsgID and passes each group to
 * its parser, and the parsers update the per-node state that WaitActionDone and WaitACK poll. Also
 * holds the RS485 send path, which frames a command with the node number, writes it to the serial
 * port and logs it as hex.
 */
using System.Threading;
using static JALNELIO.API.CAN_Bootloader;
using JALNELIO.Utility;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System;
namespace JALNELIO.API
{
    public partial class SCDevice
    {
        #region 内部函数

        /// <summary>
        /// 等驱动应答
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="timeout"></param>
        /// <returns>正常返回0,否则返回驱动传送回去的错误号</returns>
        public int WaitACK(int nodeID, int timeout = 4000)
        {
            // Checks every 10 ms and returns the stored ACK value, which is the node ID for
            // protoTECAN ACKs, or 0 once the budget runs out; with CheckNodeSOCA's 80 ms that is
            // eight checks. This method only reads the entry and does not reset it.
            int ackID = 0;
            while (timeout > 0)
            {
                timeout -= 10;
                Thread.Sleep(10);
                if (bACKGotWithID.ContainsKey(nodeID) && bACKGotWithID[nodeID] > 0)
                {
                    ackID = bACKGotWithID[nodeID];
                    Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.DEBUG, "Got ACK");
                    break;
                }
            }
            if (ackID == 0) Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.ERROR, "ACK time out");
            return ackID;
        }

        private void ParseCanProtocalByDevice(List<CAN_msg> pCanMessages)
        {
            // Each frame is turned into bytes and parsed by ParseCanMsg on its own new background
            // thread, so frames in one batch may be handled in any order. The bytes are passed as
            // the thread's start argument, so each thread gets the array for its own frame even
            // though the captured variable is reassigned.
            byte[] array = null;
            try
            {
                pCanMessages.ForEach(msg =>
                {
                    array = Utility.StructToBytes(msg);
                    var thr = new Thread(delegate (object obj)
                    {
                        var canMsg = Utility.BytesToStruct<CAN_msg>((byte[])obj, 0);
                        this.ParseCanMsg(canMsg);
                    });
                    thr.IsBackground = true;
                    thr.Start(array);
                });
            }
            catch (Exception ex)
            {
                // Catches only errors raised while building or starting the threads; an exception
                // inside ParseCanMsg is thrown on the worker thread and never reaches this block.
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, ex.ToString());
            }
        }

        private void ParseCanProtocalBySOCA(List<CAN_msg> pCanMessages, Dictionary<int, byte[]> SOCA_RxBufferList, Dictionary<int, int> RxWriteIndexList)
        {
            pCanMessages.ForEach(msg =>
            {
                // Frames arrive here already sorted as SOCA by RecvPackageCheck, so the ID
                // normally stays the raw node ID; the other cases rebuild the ID in their own
                // layout.
                Utility.CanMessageIDInfo canMessageIDInfo = ParseCanMsgID((int)msg.id);
                switch (canMessageIDInfo.ProtocolType)
                {
                    case ProtocolTypeEnum.Device:
                        msg.id = (uint)(canMessageIDInfo.NodeID << 3 | canMessageIDInfo.FrameType);
                        break;
                    case ProtocolTypeEnum.SOCA:
                        msg.id = (uint)(canMessageIDInfo.NodeID);
                        break;
                    case ProtocolTypeEnum.TECAN:
                        msg.id = (uint)(256 | (canMessageIDInfo.NodeID << 3 & 0xFFF8) | canMessageIDInfo.FrameType);
                        break;
                }

                // Each ID gets its own 1024-byte buffer and write index the first time it is seen.
                // The dictionaries belong to the calling loop and persist across batches, so bytes
                // appended in one batch are still there for the next.
                if (!SOCA_RxBufferList.ContainsKey((int)msg.id))
                {
                    byte[] SOCA_RxBuffer = new byte[1024];
                    int RxWriteIndex = 0;
                    SOCA_RxBufferList.Add((int)msg.id, SOCA_RxBuffer);
                    RxWriteIndexList.Add((int)msg.id, RxWriteIndex);
                }
                byte[] data = Utility.StructToBytes(msg);
                foreach (byte b in data)
                {
                    // The whole frame structure is appended, not just its data bytes. This method
                    // never moves the index back; the buffers and indexes go to SOCAParser.Parse
                    // together with the frame.
                    SOCA_RxBufferList[(int)msg.id][RxWriteIndexList[(int)msg.id]++] = b;
                }
                SOCAParser.Parse(SOCA_RxBufferList, msg.id, this, msg, RxWriteIndexList);
            });
        }

        private unsafe void ParseCanProtocalByTECAN(List<CAN_msg> pCanMessages)
        {
            pCanMessages.ForEach(msg =>
            {
                // Node and frame type are read with the protoTECAN layout, and bit 10 gives the
                // direction; a node that fails the layout test comes out as 0.
                int nodeID = GetNodeID(ProtocolTypeEnum.TECAN, (int)msg.id);
                e_TECANFrameType frameType = (e_TECANFrameType)GetFrameType(ProtocolTypeEnum.TECAN, (int)msg.id);
                int dir = ((int)msg.id & 0x0400) >> 10;

                // Only frames with bit 10 set (device to host) are processed.
                if (dir != (int)e_TECANMsgDir.TECANMsgDir_Device2Host) return;
                switch (frameType)
                {
                    case e_TECANFrameType.TECANFT_Action:
                        // An empty action frame is the ACK: it records the node for WaitACK and
                        // clears the done flag, so a wait started after it sees the node as busy.
                        // A two-byte frame reports completion, with the low four bits of the first
                        // data byte as the error number (0x23 gives 3, and 0 means success).
                        if (msg.len == 0)
                        {
                            bACKGotWithID[nodeID] = nodeID;
                            lock (bActionDone)
                            {
                                bActionDone[nodeID] = false;
                            }
                            Utility.WriteLogToFile(nodeID,MessageService.LOGLEVEL.DEBUG, "Got ACK");
                        }
                        else if (msg.len == 2)
                        {
                            lock (iErrCode)
                            {
                                iErrCode[nodeID] = (msg.Data[0] & 0x0F);
                            }
                            lock (bActionDone)
                            {
                                bActionDone[nodeID] = true;
                            }
                            Utility.WriteLogToFile(nodeID, MessageService.LOGLEVEL.DEBUG, "Action done");
                        }
                        break;
                    case e_TECANFrameType.TECANFT_Common:
                        if (msg.len == 0)
                        {
                            // An empty common frame triggers PSD4_Assignment for the node.
                            PSD4_Assignment(nodeID);
                        }
                        break;
                    case e_TECANFrameType.TECANFT_Report_Answer:
                        break;
                }
            });
        }

        #endregion
        #region 接收报文解析

        /// <summary>
        /// Static, so it is shared by every instance in the process: there is one receive loop per
        /// COM number or per "address,port" key, even across instances. A key's flag is set to true
        /// when its loop starts and back to false when the loop ends after bExit.
        /// </summary>
        private static Dictionary<string, bool> ifRecvPackageCheck = new Dictionary<string, bool>();
        /// <summary>
        /// 报文接收监测线程
        /// </summary>
        /// <param name="obj"></param>
        private void RecvPackageCheck(object obj)
        {
            string name;
            if (ConnectType == e_ConnectType.CONN_USB)
            {
                name = ComPort.ToString();
            }
            else
            {
                name = string.Format("{0},{1}",IpAddress,Port);
            }
            // The check and the set are made under one lock, so two threads starting together
            // cannot both get through.
            lock (ifRecvPackageCheck)
            {
                if (ifRecvPackageCheck.ContainsKey(name) && ifRecvPackageCheck[name])
                {
                    return;
                }
                else
                {
                    ifRecvPackageCheck[name] = true;
                }
            }
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "begin RecvPackageCheck:" + name);
            Dictionary<int, byte[]> SOCA_RxBufferList = new Dictionary<int, byte[]>();
            Dictionary<int, int> RxWriteIndexList = new Dictionary<int, int>();
            // Runs until Dispose sets bExit. The SOCA reassembly buffers are local to this loop,
            // so they survive between batches but not a restart of the loop.
            while (!bExit)
            {
                List<CAN_msg> pCanMessagesDevice = new List<CAN_msg>();
                List<CAN_msg> pCanMessagesSOCA = new List<CAN_msg>();
                List<CAN_msg> pCanMessagesTECAN = new List<CAN_msg>();
                // The queue is sorted and cleared while locked, and parsing happens after the lock
                // is released. Frames classified as Other fall into the default case and are
                // dropped.
                lock (m_CanPackage)
                {
                    m_CanPackage.ForEach(msg =>
                    {
                        Utility.CanMessageIDInfo canMessageIDInfo = ParseCanMsgID((int)msg.id);
                        switch (canMessageIDInfo.ProtocolType)
                        {
                            case Utility.ProtocolTypeEnum.Device:
                                pCanMessagesDevice.Add(msg);
                                break;
                            case Utility.ProtocolTypeEnum.SOCA:
                                pCanMessagesSOCA.Add(msg);
                                break;
                            case Utility.ProtocolTypeEnum.TECAN:
                                pCanMessagesTECAN.Add(msg);
                                break;
                            default:
                                break;
                        }
                    });
                    m_CanPackage.Clear();
                }
                if (pCanMessagesDevice.Count != 0)
                    ParseCanProtocalByDevice(pCanMessagesDevice);
                if (pCanMessagesSOCA.Count != 0)
                    ParseCanProtocalBySOCA(pCanMessagesSOCA, SOCA_RxBufferList, RxWriteIndexList);
                if (pCanMessagesTECAN.Count != 0)
                    ParseCanProtocalByTECAN(pCanMessagesTECAN);
                // Sleeps 10 ms only after an empty batch, so a busy link is drained back to back.
                if (pCanMessagesDevice.Count == 0 && pCanMessagesSOCA.Count == 0 && pCanMessagesTECAN.Count == 0)
                    Thread.Sleep(10);
            }
            lock (ifRecvPackageCheck)
            {
                ifRecvPackageCheck[name] = false;
            }
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, "exit RecvPackageCheck" + name);
        }
        /// <summary>
        /// 通知严重错误
        /// </summary>
        /// <param name="errMsg"></param>
        private void NotifyCriticalError(string errMsg)
        {
            // The message is logged before onCriticalErrorHappened is raised, so it is recorded
            // even when there is no subscriber.
            MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, errMsg);

            if (onCriticalErrorHappened != null) onCriticalErrorHappened(errMsg);
        }


        /// <summary>
        /// CAN通讯接收回调函数
        /// </summary>
        private CAN_Bootloader.RxCallBackFunc RxCallback = null;
        protected unsafe void OnRecvPackage(void* pParam, IntPtr pData, uint len = 0)
        {
            // The frame is copied out of the driver's memory at once, so the queued copy does not
            // depend on the pointer after the callback returns. The event thread started below is
            // not marked background, so a running handler keeps the process alive until it
            // returns.
            CAN_msg pack = *(CAN_msg*)pData;
            lock (m_CanPackage)
            {
                m_CanPackage.Add(pack);
            }
            Thread thr = new Thread(new ParameterizedThreadStart(OnRecvPackageEvent));
            thr.Start(pack);

            var data = Utility.StructToBytes(pack);
            builder.Clear();
            foreach (var item in data)
            {
                builder.Append((item.ToString("X2") + " "));
            }
            // The hex dump is logged under the node parsed from the ID, as "R:" followed by the
            // bytes.
            CanMessageIDInfo canMessageIDInfo = ParseCanMsgID((int)pack.id);
            Utility.WriteLogToFile(canMessageIDInfo.NodeID, MessageService.LOGLEVEL.DEBUG, string.Format("R:{0}", builder.ToString()));
        }
        /// <summary>
        /// 报文收到触发RecvPackage事件
        /// </summary>
        /// <param name="msg"></param>
        private void OnRecvPackageEvent(object msg)
        {
            RecvPackage?.Invoke(this, (CAN_msg)msg);
        }

        /// <summary>
        /// RS485下发指令
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="cmd"></param>
        private void SendRS485Cmd(uint nodeID, string cmd)
        {
            try
            {
                // The frame is the byte 0x2F, then the node number as ASCII digits, then the
                // command as ASCII: node 12 with command ZR gives 2F 31 32 5A 52.
                int p = 0;
                byte checksum = 0x00;
                byte[] sendRS485Buff = new byte[4096];
                byte[] cmdIDAscii = Encoding.ASCII.GetBytes(string.Format(string.Format("{0}", nodeID)));
                byte[] cmdByte = Encoding.ASCII.GetBytes(cmd);
                sendRS485Buff[p++] = 0x2f;

                foreach (var id in cmdIDAscii)
                {
                    sendRS485Buff[p++] = id;
                }
                foreach (var b in cmdByte)
                {
                    sendRS485Buff[p++] = b;
                }
                for (int i = 0; i < p; ++i)
                {
                    checksum += sendRS485Buff[i];
                }
                serialPort.Write(sendRS485Buff, 0, p);
                //Record log.
                var data = new byte[p];
                System.Array.Copy(sendRS485Buff, data, p);
                builder.Clear();
                foreach (var item in data)
                {
                    builder.Append((item.ToString("X2") + " "));
                }
                string log = string.Format(string.Format("[{0}]T:{1}[RS485 NodID ={2}, cmd={3}]", System.DateTime.Now.ToString("hh:mm:ss.ffff"), builder.ToString(), nodeID, cmd));
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.DEBUG, log);
            }
            catch (Exception ex)
            {
                // Write failures, including a command too long for the 4096-byte buffer or a
                // closed port, are logged here and swallowed; the caller gets no signal either
                // way.
                MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, ex.ToString());
            }
        }
        #endregion
    }
}
