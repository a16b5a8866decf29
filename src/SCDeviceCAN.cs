/*
 * Sends and receives for SCDevice over a USB CAN adapter, the TCP gateway or an RS485 line. Each
 * sender first resets the node's done flag and error code, then builds protocol text or a
 * sub-command byte, cuts it into CAN frames under a generated ID and hands every frame to CanSend,
 * which logs it and routes it by ConnectType. A sender may then wait for an ACK. On the receive
 * side, the RS485 reader thread, ParseCanMsg for the device protocol and SOCAParser for the SOCA
 * protocol record ACKs in bACKGotWithID and store answers in ResponseQueryValue. They then set the
 * error code and, after it, the done flag; WaitActionDone waits on that flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using JALNELIO.Utility;
using static JALNELIO.API.CAN_Bootloader;

namespace JALNELIO.API
{
    public partial class SCDevice
    {
        #region 报文发送

        /// <summary>
        /// 设备协议下发指令字串，成功返回""。不等待动作完成，完成由WaitActionDone等待。
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="cmd"></param>
        /// <param name="ifWaitAck"></param>
        /// <param name="frameType"></param>
        /// <returns></returns>
        protected string SendCommandStrings(int nodeID, string cmd, bool ifWaitAck = true, eFRAMETYPE frameType = eFRAMETYPE.FRAMETYPE_EXE_S)
        {
            // Resetting happens before anything is sent, so a fast completion of this command
            // cannot be cleared by a reset that comes after it.
            ResetActionDone(nodeID);
            // RS485 sends the text unchanged. The CAN links cut the ASCII bytes into frames of 8,
            // so a 10-character command goes out as two frames of 8 and 2 bytes.
            if (ConnectType == e_ConnectType.CONN_RS485)
            {
                SendRS485Cmd((uint)nodeID, cmd);
            }
            else
            {
                int id = GenerateCanMsgID(new CanMessageIDInfo() { ProtocolType = ProtocolTypeEnum.Device, NodeID = nodeID, FrameType = (int)frameType });
                foreach (var msg in ToCanFrames((uint)id, Encoding.ASCII.GetBytes(cmd)))
                {
                    CanSend(msg);
                }
            }
            // A zero from WaitACK is treated as no ACK and reported by the timeout's name. Without
            // waiting, "" is returned once the frames are sent.
            if (ifWaitAck && WaitACK(nodeID) == 0) return e_MotorErrorCode.ERRCODE_TIMEOUT.ToString();
            return "";
        }

        /// <summary>
        /// 下发单个子命令，成功返回应答的节点ID（不等待时为下发的节点ID）。
        /// A stop ends the action that is running, so it keeps that action's done flag and error
        /// code (WaitActionDoneByMult reports the error after stopping the group).
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="subCmd"></param>
        /// <param name="ifWaitAck"></param>
        /// <returns></returns>
        private unsafe string SendCommand(uint nodeID, eCANSUBCMD subCmd, bool ifWaitAck)
        {
            if (subCmd != eCANSUBCMD.CAN_SUBCMD_STOP) ResetActionDone((int)nodeID);
            CAN_msg msg = new CAN_msg();
            msg.id = (uint)GenerateCanMsgID(new CanMessageIDInfo() { ProtocolType = ProtocolTypeEnum.Device, NodeID = (int)nodeID, FrameType = (int)eFRAMETYPE.FRAMETYPE_EXE });
            // The frame carries only the sub-command code, one byte long.
            msg.Data[0] = (byte)subCmd;
            msg.len = 1;
            CanSend(msg);
            // WaitACK's number is returned as text, so a timeout comes back as "0" and not as an
            // error name.
            if (ifWaitAck) return WaitACK((int)nodeID).ToString();
            return nodeID.ToString();
        }

        /// <summary>
        /// 查询值，返回应答字串，无应答返回null
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="qnum"></param>
        /// <returns></returns>
        private object QueryValue(int nodeID, int qnum)
        {
            // The query text is "Q", the number, then "E"; query 18 sends "Q18E". The ACK is not
            // awaited, because the wait for completion follows.
            if (SendCommandStrings(nodeID, string.Format("Q{0}E", qnum), false) != "") return null;
            // The parsers store the answer before they set the done flag, so once this wait
            // succeeds the answer for the node is already stored.
            if (WaitActionDone(nodeID, 2000) != "") return null;
            lock (ResponseQueryValue)
            {
                // The answer is read under the lock the parsers write under. A node with no entry
                // gives null.
                return ResponseQueryValue.ContainsKey(nodeID) ? ResponseQueryValue[nodeID] : null;
            }
        }

        /// <summary>
        /// SOCA协议下发指令字串：0x02 指令 0x03，成功返回""
        /// </summary>
        private string SendCommandStringsBySOCA(int nodeID, string cmd, bool ifWaitAck, bool ifBroadcast)
        {
            ResetActionDone(nodeID);
            // The command is framed by the header and tail bytes, so a 10-character command
            // becomes 12 bytes, sent as frames of 8 and 4.
            byte[] data = new byte[cmd.Length + 2];
            data[0] = SOCA_FRAME_HEADER;
            Encoding.ASCII.GetBytes(cmd, 0, cmd.Length, data, 1);
            data[data.Length - 1] = SOCA_FRAME_TAIL;
            int id = GenerateCanMsgID(new CanMessageIDInfo() { ProtocolType = ProtocolTypeEnum.SOCA, NodeID = nodeID }, ifBroadcast);
            foreach (var msg in ToCanFrames((uint)id, data))
            {
                CanSend(msg);
            }
            if (ifWaitAck && WaitACK(nodeID) == 0) return e_SOCAErrCode.SOCA_Timeout.ToString();
            return "";
        }

        /// <summary>
        /// TECAN协议(注射泵)下发指令字串，超过8字节时分多帧发送，成功返回""
        /// </summary>
        private string SendCommandStringsByTECAN(int nodeID, string cmd)
        {
            ResetActionDone(nodeID);
            byte[] data = Encoding.ASCII.GetBytes(cmd);
            CanMessageIDInfo info = new CanMessageIDInfo() { ProtocolType = ProtocolTypeEnum.TECAN, NodeID = nodeID, FrameType = (int)e_TECANFrameType.TECANFT_Action };
            // A command of up to 8 bytes goes as a single action frame.
            if (data.Length <= 8)
            {
                CanSend(ToCanFrames((uint)GenerateCanMsgID(info), data)[0]);
            }
            else
            {
                // The first frame carries the total length and the first 7 bytes.
                byte[] start = new byte[8];
                // The length field is one byte. A 20-byte command sends a start frame holding 20
                // and bytes 0 to 6, then the remaining 13 bytes as data frames of 8 and 5.
                start[0] = (byte)data.Length;
                Array.Copy(data, 0, start, 1, 7);
                info.FrameType = (int)e_TECANFrameType.TECANFT_Multi_Frame_ST;
                CanSend(ToCanFrames((uint)GenerateCanMsgID(info), start)[0]);
                byte[] rest = new byte[data.Length - 7];
                Array.Copy(data, 7, rest, 0, rest.Length);
                info.FrameType = (int)e_TECANFrameType.TECANFT_Multi_Frame_Data;
                foreach (var msg in ToCanFrames((uint)GenerateCanMsgID(info), rest))
                {
                    CanSend(msg);
                }
            }
            // Unlike the other senders, this one always waits for the ACK.
            if (WaitACK(nodeID) == 0) return e_SyringePumpErrorCode.ERRCODE_TIMEOUT.ToString();
            return "";
        }

        /// <summary>
        /// Cuts data into frames of up to 8 bytes, all with the same ID.
        /// </summary>
        internal static unsafe List<CAN_msg> ToCanFrames(uint id, byte[] data)
        {
            List<CAN_msg> frames = new List<CAN_msg>();
            // The p == 0 condition makes empty data still give one frame of length 0. Data of 17
            // bytes gives frames of 8, 8 and 1 bytes.
            for (int p = 0; p < data.Length || p == 0; p += 8)
            {
                CAN_msg msg = new CAN_msg();
                msg.id = id;
                msg.len = (byte)Math.Min(8, data.Length - p);
                for (int i = 0; i < msg.len; i++)
                {
                    // Bytes past len stay zero, because each CAN_msg starts out zeroed.
                    msg.Data[i] = data[p + i];
                }
                frames.Add(msg);
            }
            return frames;
        }

        /// <summary>
        /// 发送前复位节点的完成标志和错误码
        /// </summary>
        private void ResetActionDone(int nodeID)
        {
            // These are the same two locks SetActionDone takes, each taken on its own.
            lock (bActionDone)
            {
                bActionDone[nodeID] = false;
            }
            lock (iErrCode)
            {
                iErrCode[nodeID] = 0;
            }
        }

        /// <summary>
        /// The error code is stored before the done flag, so WaitActionDone never pairs a done flag
        /// with an old code.
        /// </summary>
        private void SetActionDone(int nodeID, int errCode)
        {
            lock (iErrCode)
            {
                iErrCode[nodeID] = errCode;
            }
            lock (bActionDone)
            {
                bActionDone[nodeID] = true;
            }
        }

        /// <summary>
        /// 统一发送接口：按连接方式发送一帧，并记录"T:"流水
        /// </summary>
        /// <param name="msg"></param>
        private unsafe void CanSend(CAN_msg msg)
        {
            // Every outgoing frame is logged as the hex bytes of the whole CAN_msg struct, in the
            // log of the node decoded from its ID.
            StringBuilder sb = new StringBuilder();
            foreach (var item in Utility.StructToBytes(msg))
            {
                sb.Append(item.ToString("X2") + " ");
            }
            Utility.WriteLogToFile(ParseCanMsgID((int)msg.id).NodeID, MessageService.LOGLEVEL.DEBUG, string.Format("T:{0}", sb.ToString()));
            switch (ConnectType)
            {
                case e_ConnectType.CONN_USB:
                    // The mutex lets only one thread at a time inside SendCANMessage.
                    muxSendCan.WaitOne();
                    CAN_Bootloader.SendCANMessage(&msg, 1000);
                    muxSendCan.ReleaseMutex();
                    break;
                case e_ConnectType.CONN_TCP:
                    tcpCan.SendMsg(0, CanTCP.ToCanObj(msg));
                    break;
                case e_ConnectType.CONN_RS485:
                    // The node ID is taken as the ID shifted right by 3, which is the device
                    // protocol's node << 3 | type layout, and the frame's len bytes are sent as
                    // text.
                    SendRS485Cmd(msg.id >> 3, Encoding.ASCII.GetString(msg.Data, msg.len));
                    break;
            }
        }
        #endregion

        #region 报文接收

        /// <summary>
        /// CanTCP接收回调，转为CAN_msg后同USB接收处理
        /// </summary>
        private unsafe void OnRecvPackageTcp(void* pParam, VCI_CAN_OBJ obj, uint len)
        {
            CAN_msg msg = CanTCP.ToCanMsg(obj);
            // The pointer passed on addresses this method's local copy, so it is valid only until
            // this call returns.
            OnRecvPackage(pParam, (IntPtr)(&msg), len);
        }

        /// <summary>
        /// RS485接收线程：应答为 '/' 节点ID 状态字节 数据 0x03
        /// </summary>
        private void SerialPort_DataReceived()
        {
            while (!bExit)
            {
                try
                {
                    // The port is polled every 5 ms, and the loop ends when bExit is set.
                    if (!serialPort.IsOpen || serialPort.BytesToRead == 0)
                    {
                        Thread.Sleep(5);
                        continue;
                    }
                    // New bytes are appended after the RS485Cnt bytes already buffered.
                    RS485Cnt += serialPort.Read(RS485Buf, RS485Cnt, RS485Buf.Length - RS485Cnt);
                }
                catch (Exception ex)
                {
                    // Any read error is logged, and reading resumes after 5 ms.
                    MessageService.WriteLogToFile(MessageService.LOGLEVEL.ERROR, ex.ToString());
                    Thread.Sleep(5);
                    continue;
                }
                int tail;
                // Each tail byte ends one answer, whose start is the last '/' before it. "/12",
                // then status 0x60, then "350", then the tail gives node 12, status 0x60 and data
                // "350", three bytes at offset 4.
                while ((tail = Array.IndexOf(RS485Buf, SOCA_FRAME_TAIL, 0, RS485Cnt)) >= 0)
                {
                    int start = Array.LastIndexOf(RS485Buf, (byte)'/', tail);
                    int p = start + 1;
                    int nodeID = 0;
                    while (start >= 0 && p < tail && RS485Buf[p] >= '0' && RS485Buf[p] <= '9')
                    {
                        nodeID = nodeID * 10 + RS485Buf[p++] - '0';
                    }
                    // An answer with no '/' or no status byte before its tail is dropped but still
                    // consumed. If no digits follow the '/', the node ID is 0.
                    if (start >= 0 && p < tail)
                    {
                        ParseAnswer(nodeID, RS485Buf[p], RS485Buf, p + 1, tail - p - 1);
                    }
                    // The bytes through the tail are removed, and the rest moves to the front of
                    // the buffer.
                    RS485Cnt -= tail + 1;
                    Array.Copy(RS485Buf, tail + 1, RS485Buf, 0, RS485Cnt);
                }
                // When the buffer fills with no tail in it, all of it is discarded so reading can
                // go on.
                if (RS485Cnt == RS485Buf.Length) RS485Cnt = 0;
            }
        }

        /// <summary>
        /// 状态字节0x40+错误码为接受(ACK)，0x60+错误码为完成，完成时数据为查询值（RS485与SOCA共用）
        /// </summary>
        private void ParseAnswer(int nodeID, byte status, byte[] buffer, int offset, int length)
        {
            // The top three bits of the status pick the kind of answer and the low five bits hold
            // the error code: 0x41 is an ACK, and 0x63 is a completion with error 3. Any other
            // status is ignored.
            if ((status & 0xE0) == 0x40)
            {
                lock (bACKGotWithID)
                {
                    bACKGotWithID[nodeID] = nodeID;
                }
            }
            else if ((status & 0xE0) == 0x60)
            {
                byte[] data = new byte[length];
                Array.Copy(buffer, offset, data, 0, length);
                lock (ResponseQueryValue)
                {
                    // The raw-data dictionaries are created on the first completion, under the
                    // same lock as the text.
                    if (sResponseQueryData.uData == null)
                    {
                        sResponseQueryData.uData = new Dictionary<int, byte[]>();
                        sResponseQueryData.dataLen = new Dictionary<int, int>();
                    }
                    sResponseQueryData.uData[nodeID] = data;
                    sResponseQueryData.dataLen[nodeID] = length;
                    // Every completion replaces the node's stored text, and one with no data
                    // stores "".
                    ResponseQueryValue[nodeID] = Encoding.ASCII.GetString(data);
                }
                // The flag is set only after the data is stored, so a waiter that sees it also
                // sees the answer.
                SetActionDone(nodeID, status & 0x1F);
            }
        }

        /// <summary>
        /// 设备协议报文解析：ACK、完成、查询应答、IO状态、心跳与传感器数据
        /// </summary>
        /// <param name="msg"></param>
        private unsafe void ParseCanMsg(CAN_msg msg)
        {
            int nodeID = GetNodeID(ProtocolTypeEnum.Device, (int)msg.id);
            // An ACK frame only records the ACK and touches no other state.
            if (GetFrameType(ProtocolTypeEnum.Device, (int)msg.id) == (int)eFRAMETYPE.FRAMETYPE_ACK)
            {
                lock (bACKGotWithID)
                {
                    bACKGotWithID[nodeID] = nodeID;
                }
                return;
            }
            // Frames of length 0 are ignored. Otherwise the first byte is the sub-command and data
            // holds the bytes after it.
            if (msg.len == 0) return;
            byte[] data = new byte[msg.len - 1];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = msg.Data[i + 1];
            }
            switch ((eCANSUBCMD)msg.Data[0])
            {
                case eCANSUBCMD.CAN_SUBCMD_EOT:
                    // The error code is the first data byte, or 0 when there is none. A lost-steps
                    // error is also reported as "node:ERRCODE_LOSESTEPS" before the done flag is
                    // set.
                    int errCode = data.Length > 0 ? data[0] : 0;
                    if (errCode == (int)e_MotorErrorCode.ERRCODE_LOSESTEPS)
                    {
                        NotifyCriticalError(string.Format("{0}:{1}", nodeID, e_MotorErrorCode.ERRCODE_LOSESTEPS));
                    }
                    SetActionDone(nodeID, errCode);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_QUESTION:
                case eCANSUBCMD.CAN_SUBCMD_GETVERSION:
                    lock (ResponseQueryValue)
                    {
                        ResponseQueryValue[nodeID] = Encoding.ASCII.GetString(data);
                    }
                    // The answer is stored before the done flag is set, which is the order
                    // QueryValue relies on.
                    SetActionDone(nodeID, 0);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_SLOPE:
                    Dictionary<int, bool> state = new Dictionary<int, bool>();
                    // Bit i of the 32-bit word, read in BitConverter's byte order, is input i, so
                    // 0x05 means inputs 0 and 2 are on. With fewer than 4 data bytes, every input
                    // reads as off.
                    uint bits = data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0;
                    for (int i = 0; i < ioNum; i++)
                    {
                        state[i] = ((bits >> i) & 1) == 1;
                    }
                    Dictionary<int, bool> old = null;
                    lock (IoState)
                    {
                        IoState.TryGetValue(nodeID, out old);
                        IoState[nodeID] = state;
                    }
                    // Change events fire only against a state stored earlier, so a node's first
                    // report raises none. Handlers run on the receiving thread, outside the lock,
                    // and get 0 or 1.
                    for (int i = 0; old != null && i < ioNum; i++)
                    {
                        if (old[i] != state[i]) IOStateChanged?.Invoke(nodeID, i, old[i] ? 1 : 0, state[i] ? 1 : 0);
                    }
                    SetActionDone(nodeID, 0);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_HEARTBEAT:
                    // The heartbeat event runs on its own background thread, so its handler does
                    // not hold up parsing.
                    new Thread(RaiseHeartbeatEvent) { IsBackground = true }.Start(nodeID);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_PHOTON:
                case eCANSUBCMD.CAN_SUBCMD_BARCODE:
                case eCANSUBCMD.CAN_SUBCMD_RFIDTAG:
                case eCANSUBCMD.CAN_SUBCMD_RFIDBLOCK:
                case eCANSUBCMD.CAN_SUBCMD_PHOTON_COMPLETE:
                case eCANSUBCMD.CAN_SUBCMD_BARCODE_COMPLETE:
                case eCANSUBCMD.CAN_SUBCMD_RFIDTAG_COMPLETE:
                case eCANSUBCMD.CAN_SUBCMD_RFIDBLOCK_COMPLETE:
                    // 0xB1..0xB8: each kind is followed by its *_COMPLETE code, which ends the transfer.
                    int kind = (msg.Data[0] - (int)eCANSUBCMD.CAN_SUBCMD_PHOTON) / 2;
                    RaiseSData(nodeID, data, msg.Data[0] % 2 == 0, SDataType.Photon + kind);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_THRESHHOLD_TEMP:
                    // These readings come in one frame, so each is passed on as the last frame.
                    RaiseSData(nodeID, data, true, SDataType.Temperature);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_AMBIENT_TEMP:
                    RaiseSData(nodeID, data, true, SDataType.AmbientTemp);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_AMBIENT_HUMIDITY:
                    RaiseSData(nodeID, data, true, SDataType.AmbientHumidity);
                    break;
                case eCANSUBCMD.CAN_SUBCMD_CHECK_INDEX:
                    RaiseSData(nodeID, data, true, SDataType.CheckIndex);
                    break;
            }
        }

        /// <summary>
        /// 在新线程上引发SDataRecived事件
        /// </summary>
        private void RaiseSData(int nodeID, byte[] data, bool isLastFrame, SDataType sDataType)
        {
            // Each frame gets its own thread, so handlers for successive frames may run at the
            // same time and in any order.
            new Thread(RaiseSDataRecivedEvent) { IsBackground = true }.Start(new object[] { nodeID, data, isLastFrame, sDataType });
        }

        /// <summary>
        /// TECAN注射泵上线（空的Common帧）：登记为注射泵，错误码按注射泵解释
        /// </summary>
        /// <param name="nodeID"></param>
        private void PSD4_Assignment(int nodeID)
        {
            RegisteDeviceType(nodeID, DeviceTypeEnum.SyringePump);
        }

        /// <summary>
        /// SOCA应答解析：节点缓存中为CAN_msg结构，拼出 0x02 源 状态 数据 0x03 后处理
        /// </summary>
        private static class SOCAParser
        {
            public static unsafe void Parse(Dictionary<int, byte[]> buffers, uint id, SCDevice device, CAN_msg msg, Dictionary<int, int> writeIndex)
            {
                // The node's buffer holds whole CAN_msg structs back to back, writeIndex bytes
                // long, and the data bytes of all of them are joined into one answer.
                int size = Marshal.SizeOf(typeof(CAN_msg));
                List<byte> answer = new List<byte>();
                for (int offset = 0; offset + size <= writeIndex[(int)id]; offset += size)
                {
                    CAN_msg frame = Utility.BytesToStruct<CAN_msg>(buffers[(int)id], offset);
                    for (int i = 0; i < frame.len; i++)
                    {
                        answer.Add(frame.Data[i]);
                    }
                }
                if (answer.Count == 0) return;
                // An answer that does not begin with the header byte is thrown away by resetting
                // the write position.
                if (answer[0] != SOCA_FRAME_HEADER)
                {
                    writeIndex[(int)id] = 0;
                    return;
                }
                // An answer shorter than 4 bytes, or one without its tail yet, stays buffered
                // until more frames arrive.
                if (answer.Count < 4 || answer[answer.Count - 1] != SOCA_FRAME_TAIL) return;
                device.subDeviceType[(int)id] = (eSubDeviceType)answer[1];
                // Byte 1 is the source and byte 2 the status, and the data lies between them and
                // the tail. For 02 33 60 41 03, the source is 0x33, the status 0x60 and the data
                // one byte at offset 3.
                device.ParseAnswer((int)id, answer[2], answer.ToArray(), 3, answer.Count - 4);
                writeIndex[(int)id] = 0;
            }
        }
        #endregion
    }
}
