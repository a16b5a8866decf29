// Stand-in for the instrument (a device, not rebuilt here): the CAN-Ethernet gateway, the modules
// on its CAN bus and an RS485 line, speaking the library's wire formats. Plain behaviour:
// every command gets its ACK and then its completion at once, and each node keeps the values its
// commands set and the position its moves reach.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Instrument
{
    /// <summary>
    /// One module's state: the values its commands set, keyed by query number, its position,
    /// outputs and the error code its next completion carries.
    /// </summary>
    public sealed class Node
    {
        /// <summary>
        /// The command that sets each query value, as the device protocol's channel settings use them.
        /// </summary>
        static readonly Dictionary<string, int> SettingQuery = new Dictionary<string, int>
        {
            ["$"] = 30, ["%"] = 31, ["!"] = 32, ["j"] = 29, ["e"] = 33, ["OD"] = 59, ["OU"] = 60,
            ["{"] = 40, ["}"] = 41, ["LV"] = 54, ["LL"] = 53, ["LS"] = 55, ["K"] = 24, ["P"] = 64,
        };
        static readonly Regex Token = new Regex(@"(OD|OU|LV|LL|LS|[^\d\-.])(-?[\d.]*)");

        public readonly Dictionary<int, string> Values = new Dictionary<int, string> { [28] = "1", [62] = "0" };
        public int Position;
        public uint Outputs;
        public int NextError;
        internal string Pending = "";

        /// <summary>
        /// Runs a command text; returns the answer text of its last query, or null.
        /// </summary>
        public string Run(string text)
        {
            string answer = null;
            foreach (Match m in Token.Matches(text))
            {
                string cmd = m.Groups[1].Value, arg = m.Groups[2].Value;
                double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value);
                switch (cmd)
                {
                    case "A": Position = (int)Math.Round(value); break;
                    case "R":
                        if (arg == "") Values[28] = "0"; else Position += (int)Math.Round(value);
                        break;
                    case "H": Position = 0; Values[62] = "1"; break;
                    case "C": Values[62] = "1"; break;
                    case "N": Outputs |= 1u << (int)value; break;
                    case "O": Outputs &= ~(1u << (int)value); break;
                    case "Q": answer = Query((int)value); break;
                    default:
                        if (arg != "" && SettingQuery.TryGetValue(cmd, out int q)) Values[q] = arg;
                        break;
                }
            }
            return answer;
        }

        public string Query(int q)
        {
            if (q == 18 || q == 27) return Position.ToString();
            return Values.TryGetValue(q, out string v) ? v : "0";
        }

        /// <summary>
        /// The error code of this completion; a failure set for a test is used once.
        /// </summary>
        public int TakeError()
        {
            int err = NextError;
            NextError = 0;
            return err;
        }
    }

    public sealed class Instrument : IDisposable
    {
        public const string Version = "1.0.0";
        /// <summary>The version bytes a SOCA module reports (0x0102, 258) and its MAC.</summary>
        public static readonly byte[] SocaVersion = { 1, 2 };
        public static readonly byte[] SocaMac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

        readonly TcpListener listener;
        readonly HashSet<int> soca, tecan;
        readonly Dictionary<int, Node> nodes = new Dictionary<int, Node>();
        /// <summary>A SOCA module's Z axis; its pipetting channel and the module are nodes[id].</summary>
        readonly Dictionary<int, Node> socaZ = new Dictionary<int, Node>();
        readonly Dictionary<int, List<byte>> gathered = new Dictionary<int, List<byte>>();
        readonly List<NetworkStream> clients = new List<NetworkStream>();
        readonly int ptyMaster = -1;
        readonly string ptyLink;
        volatile bool stopped;
        static UdpClient restartResponder;

        /// <summary>
        /// Every command text a node ran, as "node:text", in order.
        /// </summary>
        public readonly List<string> Commands = new List<string>();

        public Instrument(int port, IEnumerable<int> socaIDs = null, IEnumerable<int> tecanIDs = null, int rs485 = 0)
        {
            soca = new HashSet<int>(socaIDs ?? Enumerable.Empty<int>());
            tecan = new HashSet<int>(tecanIDs ?? Enumerable.Empty<int>());
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Start(AcceptLoop);
            StartRestartResponder();
            if (rs485 > 0)
            {
                ptyMaster = OpenPty(out string slave);
                ptyLink = Path.Combine(Directory.GetCurrentDirectory(), "COM" + rs485);
                File.Delete(ptyLink);
                File.CreateSymbolicLink(ptyLink, slave);
                Start(Rs485Loop);
            }
        }

        public Node this[int nodeID]
        {
            get
            {
                lock (nodes)
                {
                    if (!nodes.TryGetValue(nodeID, out Node node)) nodes[nodeID] = node = new Node();
                    return node;
                }
            }
        }

        void Ran(int nodeID, string text)
        {
            lock (Commands) Commands.Add(nodeID + ":" + text);
        }

        /// <summary>For tests: the node's next completion carries this error code.</summary>
        public void FailNext(int nodeID, int errCode) => this[nodeID].NextError = errCode;

        /// <summary>For tests: sets the answer to a query of the node.</summary>
        public void SetValue(int nodeID, int query, string value) => this[nodeID].Values[query] = value;

        /// <summary>For tests: a frame of a node's own (heartbeat, sensor data, a pump announcing itself).</summary>
        public void SendFrame(uint id, params byte[] data)
        {
            // A link that has just connected may not be accepted yet.
            for (int i = 0; i < 100 && clients.Count == 0; i++) Thread.Sleep(10);
            NetworkStream[] all;
            lock (clients) all = clients.ToArray();
            foreach (var client in all) Send(client, id, data);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Close());
            // The pseudo-terminal stays open: its reader is blocked in read and ends with the process.
            if (ptyLink != null) File.Delete(ptyLink);
        }

        static void Start(ThreadStart loop) => new Thread(loop) { IsBackground = true }.Start();

        void AcceptLoop()
        {
            try
            {
                while (!stopped)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    NetworkStream stream = client.GetStream();
                    lock (clients) clients.Add(stream);
                    Start(() => ClientLoop(stream));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void ClientLoop(NetworkStream stream)
        {
            byte[] frame = new byte[13];
            try
            {
                while (!stopped)
                {
                    stream.ReadExactly(frame, 0, frame.Length);
                    uint id = BitConverter.ToUInt32(frame, 1);
                    byte[] data = frame.Skip(5).Take(frame[0] & 0x0F).ToArray();
                    lock (nodes) Handle(stream, id, data);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clients) clients.Remove(stream);
            }
        }

        static void Send(NetworkStream stream, uint id, byte[] data)
        {
            byte[] frame = new byte[13];
            frame[0] = (byte)data.Length;
            BitConverter.GetBytes(id).CopyTo(frame, 1);
            data.CopyTo(frame, 5);
            try
            {
                lock (stream) stream.Write(frame, 0, frame.Length);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        void Handle(NetworkStream stream, uint id, byte[] data)
        {
            int node = (int)(id >> 3) & 0xFF;
            if (soca.Contains((int)id))
            {
                HandleSoca(stream, (int)id, data);
            }
            else if ((id & ~0x7Fu) == 0x100 && tecan.Contains((int)(id >> 3) & 0x0F))
            {
                HandleTecan(stream, (int)(id >> 3) & 0x0F, (int)(id & 7), data);
            }
            else if (!soca.Contains(node) && !tecan.Contains(node) && (id & 7) <= 1)
            {
                HandleDevice(stream, node, (id & 7) == 0, data);
            }
        }

        // ---------- device protocol: ID node << 3 | type ----------
        void HandleDevice(NetworkStream stream, int nodeID, bool exe, byte[] data)
        {
            Node node = this[nodeID];
            uint answerID = (uint)(nodeID << 3);
            if (exe && node.Pending == "" && data.Length == 1 && data[0] != 'E')
            {
                Ran(nodeID, ((char)data[0]).ToString());
                Send(stream, answerID | 2, new byte[] { 0x06 });
                if (data[0] == 'V') Send(stream, answerID, Concat((byte)'V', Encoding.ASCII.GetBytes(Version)));
                else if (data[0] == 'I') Send(stream, answerID, Concat(0x49, BitConverter.GetBytes(node.Outputs)));
                else Send(stream, answerID, new byte[] { 0x04, (byte)node.TakeError() });
                return;
            }
            node.Pending += Encoding.ASCII.GetString(data);
            if (!exe && !node.Pending.EndsWith("E")) return;
            string text = node.Pending;
            node.Pending = "";
            Ran(nodeID, text);
            Send(stream, answerID | 2, new byte[] { 0x06 });
            string answer = node.Run(text);
            int err = node.TakeError();
            if (answer != null && err == 0) Send(stream, answerID, Concat((byte)'Q', Encoding.ASCII.GetBytes(answer)));
            else Send(stream, answerID, new byte[] { 0x04, (byte)err });
        }

        // ---------- SOCA protocol: ID node, 0x02 text 0x03 ----------
        void HandleSoca(NetworkStream stream, int nodeID, byte[] data)
        {
            if (!gathered.TryGetValue(nodeID, out List<byte> text)) gathered[nodeID] = text = new List<byte>();
            text.AddRange(data);
            if (text.Count == 0 || text[0] != 0x02)
            {
                text.Clear();
                return;
            }
            if (text.Count < 2 || text[text.Count - 1] != 0x03) return;
            string cmd = Encoding.ASCII.GetString(text.ToArray(), 1, text.Count - 2);
            text.Clear();
            Ran(nodeID, cmd);
            string[] parts = cmd.Replace("(", "").Replace(")", "").Split('/');
            byte source = (byte)(cmd.Contains("(") || parts.Length < 2 ? 0x33 : 0x30 + parts[parts.Length - 1][0] - '0');
            SendSoca(stream, nodeID, source, 0x40, new byte[0]);
            if (cmd == "") return;
            Node adp = this[nodeID];
            if (!socaZ.TryGetValue(nodeID, out Node z)) socaZ[nodeID] = z = new Node();
            byte[] answer = new byte[0];
            foreach (string part in parts.Skip(1).Where(p => p.Length > 0))
            {
                string body = part.Substring(1);
                if (part[0] == '1') z.Run(body);
                else if (part[0] == '2') adp.Run(body);
                else if (body == "SCfly2V") answer = Concat((byte)'V', SocaVersion);
                else if (body == "SCfly2Q8") answer = Concat((byte)'n', SocaMac);
                else if (body.StartsWith("Qstr")) answer = Encoding.ASCII.GetBytes("f" + adp.Query(int.Parse(body.Substring(4))));
                else if (body.StartsWith("Qs")) answer = Encoding.ASCII.GetBytes(adp.Query(int.Parse(body.Substring(2))));
                else if (body.StartsWith("Qm")) answer = Encoding.ASCII.GetBytes(z.Query(int.Parse(body.Substring(2))));
            }
            SendSoca(stream, nodeID, source, (byte)(0x60 + adp.TakeError()), answer);
        }

        void SendSoca(NetworkStream stream, int nodeID, byte source, byte status, byte[] data)
        {
            byte[] all = Concat(0x02, Concat(source, Concat(status, Concat(data, 0x03))));
            for (int p = 0; p < all.Length; p += 8)
            {
                Send(stream, (uint)nodeID, all.Skip(p).Take(8).ToArray());
            }
        }

        // ---------- TECAN protocol: ID 0x100 | node << 3 | type, bit 10 set from the pump ----------
        void HandleTecan(NetworkStream stream, int nodeID, int type, byte[] data)
        {
            Node node = this[nodeID];
            if (type == 3)
            {
                node.Pending = ((char)data[0]).ToString() + Encoding.ASCII.GetString(data, 1, data.Length - 1);
            }
            else if (type == 4)
            {
                node.Pending += Encoding.ASCII.GetString(data);
            }
            else if (type == 1)
            {
                node.Pending = "\u0000" + Encoding.ASCII.GetString(data);
            }
            if (node.Pending == "" || node.Pending.Length - 1 < node.Pending[0]) return;
            string text = node.Pending.Substring(1);
            node.Pending = "";
            Ran(nodeID, text);
            uint answerID = (uint)(0x500 | nodeID << 3 | 1);
            Send(stream, answerID, new byte[0]);
            Send(stream, answerID, new byte[] { (byte)(0x40 | node.TakeError()), 0 });
        }

        static byte[] Concat(byte first, byte[] rest) => new[] { first }.Concat(rest).ToArray();

        static byte[] Concat(byte[] first, byte last) => first.Concat(new[] { last }).ToArray();

        // ---------- UDP restart of the gateway, port 8801 ----------
        static void StartRestartResponder()
        {
            lock (typeof(Instrument))
            {
                if (restartResponder != null) return;
                try
                {
                    restartResponder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8801));
                }
                catch (SocketException)
                {
                    return;
                }
            }
            Start(() =>
            {
                byte[] request = { 0x3E, 0x3E, 0x19, 0x00, 0x00, 0x0D, 0x0A };
                byte[] answer = { 0x3E, 0x3E, 0x29, 0x00, 0x00, 0x0D, 0x0A };
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    if (restartResponder.Receive(ref from).SequenceEqual(request)) restartResponder.Send(answer, answer.Length, from);
                }
            });
        }

        // ---------- RS485: a pseudo-terminal; '/' node text, answered '/' node status data 0x03 ----------
        void Rs485Loop()
        {
            byte[] buffer = new byte[4096];
            while (!stopped)
            {
                int n = (int)read(ptyMaster, buffer, buffer.Length);
                if (n <= 0)
                {
                    if (stopped) return;
                    Thread.Sleep(10);
                    continue;
                }
                foreach (string request in Encoding.ASCII.GetString(buffer, 0, n).Split('/').Where(r => r.Length > 0))
                {
                    string digits = new string(request.TakeWhile(char.IsDigit).ToArray());
                    if (digits == "") continue;
                    lock (nodes) HandleRs485(int.Parse(digits), request.Substring(digits.Length));
                }
            }
        }

        void HandleRs485(int nodeID, string text)
        {
            Node node = this[nodeID];
            Ran(nodeID, text);
            WritePty(nodeID, 0x40, "");
            string answer = text == "V" ? Version : node.Run(text);
            WritePty(nodeID, (byte)(0x60 + node.TakeError()), answer ?? "");
        }

        void WritePty(int nodeID, byte status, string data)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("/" + nodeID + (char)status + data + "\u0003");
            write(ptyMaster, bytes, bytes.Length);
        }

        static int OpenPty(out string slave)
        {
            int master = posix_openpt(2 | 0x100);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException("no pseudo-terminal");
            slave = Marshal.PtrToStringAnsi(ptsname(master));
            // The stand-in keeps the slave open in raw mode, so the line passes bytes unchanged
            // and stays up while the library closes and reopens it.
            int fd = open(slave, 2 | 0x100);
            byte[] termios = new byte[256];
            tcgetattr(fd, termios);
            cfmakeraw(termios);
            tcsetattr(fd, 0, termios);
            return master;
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    }
}
