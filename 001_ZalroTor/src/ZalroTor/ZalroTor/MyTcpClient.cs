/*
 * Talks to a network camera over a small binary protocol. A UDP broadcast finds the device's
 * address and port. One TCP connection (OprtClient) carries login, verification and control
 * commands, and a second (StrClient) carries video, incoming audio and outgoing talk data. Every
 * outgoing packet is built by Write_protocol as a 23-byte header plus a payload, and both readers
 * parse that same layout. Operation commands set index so WriteCallback knows which reply to wait
 * for, while the stream channel runs a self-re-arming read loop that decodes frames on thread-pool
 * tasks. Usual order: Search, Oprt_Init, then a video, audio or talk start to fill Id, then
 * Str_Init(Id).
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;
using ZalroTor.Events;
using System.Threading.Tasks;

namespace ZalroTor
{
    public class MyTcpClient
    {
        /// <summary>
        /// Only stores the credentials and resets state; nothing touches the network until Search
        /// and Oprt_Init are called.
        /// </summary>
        public MyTcpClient(string user, string password)
        {
            IsFounded = false;
            MyUser = user;
            MyPassword = password;

            // Each row pairs a request op code with the reply code that ends the wait for it;
            // index selects the row, so row order must match the index values the Op_* builders
            // assign (0 to 5).
            Op_code_list = new int[,] { 
                { 0, 1 },   //Login
                { 2, 3 },   //Verify
                { 4, 5 },   //VideoStart
                { 8, 9 },   //AudioStart
                { 11, 12 }, //TalkStart
                { 16, 17 }  //unkown  
            };

            IsFounded = false;
            IsOperating = false;
            IsStreaming = false;

            IsVideoIn = false;
            IsAudioIn = false;
            IsAudioOut = false;
            IsMove = false;

            // Receive buffer sizes: 8192 bytes for single operation replies, 65536 for the stream
            // channel where several packets and partial packets accumulate.
            buffer_oprt_length = 8192;
            bufferr_str_length = 65536;

            packet_number = 0;
            total = 0;
        }

        #region "Callback Event 定義"
        public event NewVideoFrameEventHandler NewVideoFrame;
        public event NewAudioFrameEventHandler NewAudioInFrame;
        public event BoolEventHandler ConnectEvent;
        public event BoolEventHandler FoundEvent;

        /// <summary>
        /// Each raiser checks for subscribers and invokes them on the calling thread, which for
        /// frames is a thread-pool task started by Read_str_protocol.
        /// </summary>
        private void OnNewVideoFrame(NewVideoFrameEventArgs e)
        {
            if (NewVideoFrame != null)
            {
                NewVideoFrame(e);
            }
        }

        private void OnNewAudioInFrame(NewAudioFrameEventArgs e)
        {
            if (NewAudioInFrame != null)
            {
                NewAudioInFrame(e);
            }
        }

        private void OnFoundEvent(BoolEventArgs e)
        {
            if (FoundEvent != null)
            {
                FoundEvent(e);
            }
        }

        private void OnConnectEvent(BoolEventArgs e)
        {
            if (ConnectEvent != null)
            {
                ConnectEvent(e);
            }
        }
        #endregion

        #region "user data"
        private const int Broadcast_send_port = 10000;
        private const int Broadcast_receive_port = 10001;

        private UdpClient udp_broadcast;

        private IPEndPoint Ip_Broadcast_Send = new IPEndPoint(IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["Ip_Broadcast_Send"] ?? IPAddress.Broadcast.ToString()), Broadcast_send_port);
        /// <summary>
        /// Replies are received on port 10001 on every local interface.
        /// </summary>
        private IPEndPoint Ip_Broadcast_Receive = new IPEndPoint(IPAddress.Any, Broadcast_receive_port);

        /// <summary>
        /// Ip and Port stay unset until data_save parses a discovery reply; both TCP connections
        /// use them.
        /// </summary>
        private IPAddress Ip;

        private int Port;

        private string MyUser;

        private string MyPassword;

        /// <summary>
        /// Four-byte session id copied from the first start reply (code 5, 9 or 12) and later
        /// passed to Str_Init for the stream login.
        /// </summary>
        public Byte[] Id = new Byte[4];
        #endregion

        private TcpClient OprtClient;
        private TcpClient StrClient;

        /// <summary>
        /// Row of Op_code_list whose reply the operation reader waits for; 99 marks commands whose
        /// reply is not awaited, and WriteCallback then skips reading.
        /// </summary>
        private int index;

        private int[,] Op_code_list;

        /// <summary>
        /// Guards Id so only the first start reply after Str_Close overwrites it.
        /// </summary>
        private bool isId;

        private byte[] buffer_oprt;
        private byte[] buffer_str;
        private int buffer_oprt_length;
        private int bufferr_str_length;

        public bool IsFounded;

        public bool IsOperating;

        public bool IsStreaming;

        public bool IsVideoIn;

        public bool IsAudioIn;

        public bool IsAudioOut;

        public bool IsMove;

        #region "Write Protocol"
        /// <summary>
        /// Layout: 4 ASCII header bytes, 2 op bytes, 9 zeros, a 4-byte little-endian length at
        /// offsets 15–18, 4 zeros, then the payload at offset 23. Example: an empty login request
        /// is 23 bytes, and a 26-byte verify payload gives 49 bytes.
        /// </summary>
        private byte[] Write_protocol(string header, byte[] op, byte[] text)
        {
            Byte[] Packet;

            Packet = Encoding.ASCII.GetBytes(header);

            Packet = Packet.Concat(op).ToArray<byte>();

            // Only the low length byte is filled; Convert.ToByte throws OverflowException for
            // payloads longer than 255 bytes.
            Byte[] aux2 = { Convert.ToByte(text.Length), 0, 0, 0 };
            Byte[] aux3 = new Byte[4];

            Packet = Packet.Concat(new Byte[9]).ToArray<byte>();
            Packet = Packet.Concat(aux2).ToArray<byte>();
            Packet = Packet.Concat(aux3).ToArray<byte>();

            Packet = Packet.Concat(text).ToArray<byte>();

            return Packet;
        }

        private byte[] Op_Login_Req()
        {
            index = 0;

            string header = "MO_O";
            byte[] op = new byte[2] { 00, 00 };
            byte[] text = new byte[0];

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// User and password are each zero-padded or cut to exactly 13 bytes, giving a 26-byte
        /// payload; e.g. "admin" becomes 5 letters plus 8 zero bytes.
        /// </summary>
        private byte[] Op_Verify_Req(string user, string pass)
        {
            byte[] temp;

            temp = Encoding.ASCII.GetBytes(user);
            temp = temp.Concat(new Byte[13]).Take(13).ToArray<byte>();

            Byte[] aux = Encoding.ASCII.GetBytes(pass);
            aux = aux.Concat(new Byte[13]).Take(13).ToArray<byte>();

            temp = temp.Concat(aux).ToArray<byte>();

            // Row 1 makes the reader wait for reply code 3.
            index = 1;

            string header = "MO_O";
            byte[] op = new byte[2] { 02, 00 };

            return Write_protocol(header, op, temp);
        }

        private byte[] Op_Video_Start_Req()
        {
            index = 2;

            string header = "MO_O";
            byte[] op = new byte[2] { 04, 00 };
            byte[] text = new byte[1] { 01 };

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// Stop commands use index 99, so Write(…, true) returns once the bytes are sent, without
        /// waiting for a reply.
        /// </summary>
        private byte[] Op_Video_End()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 06, 00 };
            byte[] text = new byte[0];

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Audio_Start_Req()
        {
            index = 3;

            string header = "MO_O";
            byte[] op = new byte[2] { 08, 00 };
            byte[] text = new byte[1] { 01 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Audio_End()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 10, 00 };
            byte[] text = new byte[0];

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// The caller's byte is sent as the one-byte payload; AudioOut_Init passes 0x01.
        /// </summary>
        private byte[] Op_Talk_Start_Req(byte buffer_time)
        {
            index = 4;

            string header = "MO_O";
            byte[] op = new byte[2] { 11, 00 };
            byte[] text = new byte[1] { buffer_time };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Talk_End()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 13, 00 };
            byte[] text = new byte[0];

            return Write_protocol(header, op, text);
        }

        private byte[] Op_something()
        {
            index = 5;

            string header = "MO_O";
            byte[] op = new byte[2] { 16, 00 };
            byte[] text = new byte[0];

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// Leaves index unchanged and is sent without waiting, so it does not disturb a pending
        /// command's expected reply.
        /// </summary>
        public byte[] Op_Keep_Alive()
        {
            string header = "MO_O";
            byte[] op = new byte[2] { 255, 00 };
            byte[] text = new byte[0];

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// Every movement, preset and IR command shares op 14 and differs only in the one-byte
        /// payload; all use index 99.
        /// </summary>
        private byte[] Op_Move_Up()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 00 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Down()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 02 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Right()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 04 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Left()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 06 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Stop()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 01 };

            return Write_protocol(header, op, text);
        }


        private byte[] Op_Move_Up_Right()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 90 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Down_Right()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 92 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Down_Left()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 93 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Up_Left()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 91 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Move_Center()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 25 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Presset_Set_1()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 30 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Presset_Go_1()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 31 };

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// Both resolution requests use op 19 with a two-byte payload, differing only in the second
        /// byte.
        /// </summary>
        private byte[] Op_Resolution_320_Req()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 19, 00 };
            byte[] text = new byte[2] { 00, 08 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_Resolution_640_Req()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 19, 00 };
            byte[] text = new byte[2] { 00, 32 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_IR_On()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 95 };

            return Write_protocol(header, op, text);
        }

        private byte[] Op_IR_Off()
        {
            index = 99;

            string header = "MO_O";
            byte[] op = new byte[2] { 14, 00 };
            byte[] text = new byte[1] { 94 };

            return Write_protocol(header, op, text);
        }

        /// <summary>
        /// Stream-channel login: header "MO_V", op 0, with the 4-byte Id as payload.
        /// </summary>
        private byte[] Vi_Login_Req(byte[] id_number)
        {
            index = 99;

            string header = "MO_V";
            byte[] op = new byte[2] { 00, 00 };

            return Write_protocol(header, op, id_number);
        }

        /// <summary>
        /// Leaves index alone; talk packets go out on the stream channel with op 3 and the payload
        /// assembled by Talk_Process.
        /// </summary>
        private byte[] Vi_Talk_data(byte[] text)
        {
            string header = "MO_V";
            byte[] op = new byte[2] { 03, 00 };

            return Write_protocol(header, op, text);
        }
        #endregion

        #region "Search"

        /// <summary>
        /// Takes the first reply to arrive, from any sender, and treats it as the camera; a
        /// timeout, a bind failure on port 10001 or a reply too short for data_save all end with
        /// IsFounded false.
        /// </summary>
        public void Search()
        {
            try
            {
                udp_broadcast = new UdpClient(Ip_Broadcast_Receive);
                // Receive throws a SocketException after 5 seconds without a reply, which the
                // catch turns into "not found".
                udp_broadcast.Client.ReceiveTimeout = 5000;

                string header;
                Byte[] op;
                Byte[] text;
                Byte[] packet;
                Byte[] buf;

                header = "MO_I";
                op = new Byte[2] { 0x00, 0x00 };
                text = new Byte[4] { 0x00, 0x00, 0x00, 0x01 };
                packet = Write_protocol(header, op, text);

                udp_broadcast.Send(packet, packet.Length, Ip_Broadcast_Send);

                // Receive overwrites this with the sender's endpoint, but the address actually
                // used comes from inside the reply payload.
                IPEndPoint Remote_ip = new IPEndPoint(IPAddress.Any, 0);
                buf = udp_broadcast.Receive(ref Remote_ip);

                data_save(buf);

                IsFounded = true;
            }
            catch (Exception)
            {
                IsFounded = false;
            }
            finally
            {
                if (udp_broadcast != null)
                    udp_broadcast.Close();
                // FoundEvent is raised after success and after failure alike, so subscribers
                // always learn the outcome.
                OnFoundEvent(new BoolEventArgs(IsFounded));
            }
        }

        /// <summary>
        /// Copies 65 bytes starting at reply offset 23 (the payload start). The IP is read from
        /// payload bytes 34–37 and the port from bytes 62–63 in big-endian order, so bytes 0x1F,
        /// 0x90 give 8080.
        /// </summary>
        private void data_save(byte[] data)
        {
            Byte[] Rev_data = new Byte[66];
            Buffer.BlockCopy(data, 23, Rev_data, 0, Rev_data.Length - 1);

            Byte[] Rev_IP_Address = new Byte[4];
            Buffer.BlockCopy(Rev_data, 34, Rev_IP_Address, 0, 4);

            Ip = new IPAddress(Rev_IP_Address);

            Port = (Rev_data[62] << 8) + Rev_data[63];
        }


        public void data_save(string aux_ip, string aux_port)
        {

        }

        #endregion

        #region "Tcp"

        /// <summary>
        /// Any connection exception is swallowed; the outcome is reported only through isConnect,
        /// read from Client.Connected.
        /// </summary>
        private void Connect(TcpClient Client, ref bool isConnect)
        {
            try
            {
                Client.Connect(Ip, Port);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (Client.Connected)
                {
                    isConnect = true;
                }
                else
                {
                    isConnect = false;
                }
            }
        }

        private static AutoResetEvent connectDone = new AutoResetEvent(false);

        /// <summary>
        /// Starts an asynchronous write. With waitWrite true the caller blocks until WriteCallback
        /// signals, which for index other than 99 happens only after the matching reply has been
        /// read. Exceptions, including a null client, are swallowed.
        /// </summary>
        public void Write(TcpClient Client, byte[] bytes, bool waitWrite)
        {
            try
            {
                NetworkStream stream = Client.GetStream();

                var state = new NetworkState(waitWrite, Client);
                stream.BeginWrite(bytes, 0, bytes.Length, WriteCallback, state);
                // writeDone is static, so waiting writers in every instance share one signal.
                if (waitWrite)
                    writeDone.WaitOne();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passed as AsyncState so the callback knows which connection finished and whether a
        /// caller is blocked on writeDone.
        /// </summary>
        private struct NetworkState
        {
            public readonly bool Wait;
            public readonly TcpClient Client;

            public NetworkState(bool w, TcpClient c)
            {
                this.Wait = w;
                this.Client = c;
            }
        }

        private static AutoResetEvent writeDone = new AutoResetEvent(false);

        /// <summary>
        /// Completes the write, then, if a caller waits and a reply is expected, reads on this same
        /// callback thread until the reply arrives before releasing the caller.
        /// </summary>
        private void WriteCallback(IAsyncResult result)
        {
            try
            {
                NetworkState state = (NetworkState)result.AsyncState;
                NetworkStream stream = state.Client.GetStream();
                stream.EndWrite(result);
                //Login&Verify 資料讀取後，開啟等待接收數據通道，接收數據
                if (state.Wait && index != 99)
                {
                    // BeginRead with waitRead true blocks here until ReadOprtCallback sets
                    // readDone, so writeDone is set only after the reply.
                    BeginRead(state.Client, true);
                    writeDone.Set();
                }
                else if (state.Wait)
                    writeDone.Set();
            }
            catch (Exception)
            {
                // Releases a blocked caller even when the write fails, so Write does not hang.
                if (((NetworkState)result.AsyncState).Wait)
                    writeDone.Set();
            }
        }

        private static AutoResetEvent readDone = new AutoResetEvent(false);

        /// <summary>
        /// Operation mode allocates an 8192-byte buffer and blocks until a matching reply or an
        /// error. Stream mode allocates a 65536-byte buffer and returns at once, leaving
        /// ReadStrCallback to keep reading.
        /// </summary>
        private void BeginRead(TcpClient Client, bool waitRead)
        {
            NetworkStream stream = Client.GetStream();

            if (waitRead)
            {
                buffer_oprt = new byte[buffer_oprt_length];
                stream.BeginRead(buffer_oprt, 0, buffer_oprt_length, ReadOprtCallback, Client);
                readDone.WaitOne();
            }
            else
            {
                buffer_str = new byte[bufferr_str_length];
                stream.BeginRead(buffer_str, 0, bufferr_str_length, ReadStrCallback, Client);
            }
        }

        /// <summary>
        /// Keeps reading until Read_oprt_protocol accepts a reply or the peer closes. Each retry
        /// reads into the same buffer from offset 0, replacing the previous reply.
        /// </summary>
        private void ReadOprtCallback(IAsyncResult result)
        {
            try
            {
                bool read_bool;

                TcpClient Client = (TcpClient)result.AsyncState;
                NetworkStream stream = Client.GetStream();

                //0 bytes: the camera closed the connection
                read_bool = stream.EndRead(result) == 0 || Read_oprt_protocol(buffer_oprt);
                if (read_bool)
                {
                    readDone.Set();
                }
                else
                {
                    stream.BeginRead(buffer_oprt, 0, buffer_oprt_length, ReadOprtCallback, Client);
                }
            }
            catch (Exception)
            {
                // Any failure also releases the blocked writer, so a broken connection ends the
                // wait instead of hanging it.
                readDone.Set();
            }
        }

        /// <summary>
        /// Parses one reply at the start of the buffer. It returns true only for an "MO_O" packet
        /// whose code is 255 or matches the expected reply in Op_code_list for the current index.
        /// </summary>
        private bool Read_oprt_protocol(byte[] data)
        {
            bool read_bool = false;
            string header = Encoding.ASCII.GetString(data, 0, 4);
            // Reply code is the little-endian op field at bytes 4–5.
            int returncode = data[4] + (data[5] << 8);

            if (header == "MO_O")
            {
                //取得封包要的資料長度//取得回報或命令的實際數據
                int len = 0;
                for (int i = 0; i < 4; i++)
                {
                    len += (data[15 + i] << (8 * i));
                }
                // The length bound is checked against the buffer size, not the bytes received, so
                // the copy never runs past the array.
                if (len < 0 || len > data.Length - 23)
                {
                    return false;
                }
                byte[] aux = new byte[len];

                Array.Copy(data, 23, aux, 0, len);

                //確認封包功能
                //登入=0(登入要求) 登入=1(登入回報)
                //驗證=2(驗證要求) 驗證=3(驗證回報)
                //視頻=4(視頻要求) 視頻=5(視頻回報)
                //存取=8(存取要求) 存取=9(存取回報)
                //對講=11(對講要求) 對講=12(對講回報)
                //不知=16(不知要求) 不知=17(不知回報)
                //不知=255(不知要求) 不知=255(不知回報)
                switch (returncode)
                {
                    case 5:
                    case 9:
                    case 12:
                        if (!isId)
                        {
                            isId = true;
                            // Id comes from payload bytes 2–5 (packet offset 25); e.g. a video
                            // start reply (code 5) sets it once.
                            Array.Copy(data, 25, Id, 0, 4);
                        }
                        break;
                }

                //對照表確認是否登入或驗證完成
                if (returncode == 255)
                {
                    // Code 255 ends the wait whatever index is. Otherwise the reply must match,
                    // e.g. after Op_Verify_Req sets index 1, only code 3 ends it.
                    read_bool = true;
                }
                else if (Op_code_list[index, 1] == returncode)
                {
                    read_bool = true;
                }
            }

            return read_bool;
        }

        /// <summary>
        /// Count of valid bytes at the start of buffer_str, including a leftover partial packet
        /// from the previous read.
        /// </summary>
        private int total;

        private int packet_number;

        /// <summary>
        /// Parser result: whether a whole packet was available, its kind, and how many bytes it
        /// used (payload length + 23).
        /// </summary>
        private struct BufferState
        {
            public readonly bool IsComplete;
            public readonly string Type;
            public readonly int Extract;

            public BufferState(bool r, string t, int e)
            {
                this.IsComplete = r;
                this.Type = t;
                this.Extract = e;
            }
        }

        /// <summary>
        /// Adds the new bytes to total and peels off complete packets from offset. It then either
        /// starts a fresh buffer or moves the unfinished tail to the front and reads after it. A
        /// zero-byte read stops the loop, leaving it unarmed.
        /// </summary>
        private void ReadStrCallback(IAsyncResult result)
        {
            try
            {
                int size;

                TcpClient Client = (TcpClient)result.AsyncState;
                NetworkStream stream = Client.GetStream();

                size = stream.EndRead(result);
                if (size == 0)
                    return;

                int offset = 0;

                total += size;
                while (true)
                {
                    // Example: total 1000 with one packet of 23+600 bytes; the first pass extracts
                    // 623, and the second pass finds 377 bytes of an incomplete packet and stops.
                    BufferState aux = Read_str_protocol(buffer_str, offset, total, packet_number);
                    if (!aux.IsComplete)
                    {
                        break;
                    }
                    else
                    {
                        offset += aux.Extract;
                    }

                    if (total == offset)
                    {
                        break;
                    }
                }

                // Everything consumed: start an empty buffer and count one more fully drained read
                // in packet_number.
                if (total == offset)
                {
                    total = 0;
                    packet_number++;

                    buffer_str = new byte[bufferr_str_length];
                    stream.BeginRead(buffer_str, 0, bufferr_str_length, ReadStrCallback, Client);
                }
                else
                {
                    total = total - offset;

                    byte[] aux = buffer_str;
                    buffer_str = new byte[bufferr_str_length];
                    // Continuing the example, the 377 tail bytes move to index 0 and the next read
                    // appends from 377 with 65536−377 bytes of room.
                    Array.Copy(aux, offset, buffer_str, 0, total);

                    stream.BeginRead(buffer_str, total, bufferr_str_length - total, ReadStrCallback, Client);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reads one packet at offset. It reports incomplete when fewer than 19 bytes are buffered,
        /// or when the declared payload runs past data_length. A complete packet is always
        /// consumed, even when its type is not handled.
        /// </summary>
        private BufferState Read_str_protocol(byte[] data, int offset, int data_length, int packet_number)
        {
            int size = 0;

            String header = "Unkown";

            Boolean next = true;

            int extract = 0;

            if (data_length < 19)
            {
                next = false;
            }
            else
            {

                header = Encoding.ASCII.GetString(data, offset, 4);

                int returncode = data[offset + 4] + (data[offset + 5] << 8);

                for (int i = 0; i < 4; i++)
                {
                    size += (data[offset + 15 + i] << (8 * i));
                }

                // Needs all size payload bytes after the 23-byte header inside the buffered
                // region; e.g. offset 0, data_length 500 and size 600 means wait for more data.
                if (size < 0 || data_length - offset - 23 < size)
                {
                    next = false;
                }
                else
                {
                    extract = size + 23;

                    byte[] aux = new byte[size];

                    Array.Copy(data, offset + 23, aux, 0, size);

                    if (header == "MO_V" && returncode == 1)
                    {
                        header = "Video";

                        // Decoding runs on a thread-pool task, so frames may reach NewVideoFrame
                        // handlers out of arrival order and on different threads.
                        Task.Factory.StartNew(Image_Process, aux);
                    }
                    else if (header == "MO_V" && returncode == 2)
                    {
                        header = "Audio In";

                        // Same for incoming audio; each payload copy is independent of buffer_str,
                        // so reuse of that buffer does not affect the task.
                        Task.Factory.StartNew(Sound_Process, aux);
                    }
                    else
                    {
                        // Other packet kinds are skipped but their bytes still count in extract so
                        // parsing moves on.
                        header = "Unkown";
                    }
                }
            }

            var state = new BufferState(next, header, extract);
            return state;
        }

        /// <summary>
        /// The video payload carries a little-endian image length at bytes 9–12 and the image bytes
        /// from byte 13. Short or inconsistent payloads are dropped silently.
        /// </summary>
        private void Image_Process(object obj)
        {
            byte[] data = (byte[])(obj);

            if (data.Length < 13)
                return;

            int length = 0;
            for (int i = 0; i < 4; i++)
            {
                length += data[9 + i] << (8 * i);
            }
            if (length < 0 || length > data.Length - 13)
                return;
            byte[] picture = new byte[length];

            Array.Copy(data, 13, picture, 0, length);

            var frame = new MemoryStream(picture);
            // Bitmap decodes the bytes through GDI+; a decode error throws inside the task and no
            // event is raised for that frame.
            OnNewVideoFrame(new NewVideoFrameEventArgs(new Bitmap(frame)));
        }

        /// <summary>
        /// Audio payload: little-endian sample length at bytes 13–16 and samples from byte 17. This
        /// is the same 17-byte prefix Talk_Process builds for outgoing audio.
        /// </summary>
        private void Sound_Process(object obj)
        {
            byte[] data = (byte[])(obj);

            if (data.Length < 17)
                return;

            //長度
            int length = 0;
            for (int i = 0; i < 4; i++)
            {
                length += data[13 + i] << (8 * i);
            }
            if (length < 0 || length > data.Length - 17)
                return;
            byte[] audio = new byte[length];

            Array.Copy(data, 17, audio, 0, length);

            OnNewAudioInFrame(new NewAudioFrameEventArgs(audio));
        }

        #endregion

        #region "Audio Out Event"
        /// <summary>
        /// Subscribed to the Sound object's outgoing frames by AudioOut_Init. It prefixes each
        /// frame with a 17-byte block (timestamp, packet counter, gather time, one format byte,
        /// fixed length) and sends it on the stream channel without waiting.
        /// </summary>
        private void Talk_Process(NewAudioFrameEventArgs e)
        {
            Byte[] tempData;
            tempData = Talk_info.Get_TimeStamp();
            tempData = tempData.Concat(Talk_info.Get_Packet()).ToArray<byte>();
            tempData = tempData.Concat(Talk_info.Get_GatherTime()).ToArray<byte>();
            tempData = tempData.Concat(Talk_info.Get_format()).ToArray<byte>();
            tempData = tempData.Concat(Talk_info.Get_Length()).ToArray<byte>();

            // Combined payload must stay within 255 bytes, since Write_protocol stores the length
            // through Convert.ToByte.
            tempData = tempData.Concat(e.frame).ToArray<byte>();

            Write(StrClient, Vi_Talk_data(tempData), false);
        }

        /// <summary>
        /// Supplies the counters for talk packets: two timers advance timestamp by 10 every 10 ms
        /// and gather_time by 1 every second, while each Get_Packet call advances the packet
        /// number.
        /// </summary>
        private class Talk_struct
        {
            public Talk_struct()
            {
                timestamp = 0x01D12EE5;
                // Starting at −1 makes the first Get_Packet return 0.
                n_packet = -1;
                gather_time = 0x5429CF39;

                if (timer_mili == null)
                {
                    timer_mili = new System.Timers.Timer();
                    timer_mili.Stop();
                    timer_mili.Interval = 10;
                    timer_mili.Elapsed += new System.Timers.ElapsedEventHandler(add_mili);
                    timer_mili.Start();
                }
                if (timer_sec == null)
                {
                    timer_sec = new System.Timers.Timer();
                    timer_sec.Stop();
                    timer_sec.Interval = 1000;
                    timer_sec.Elapsed += new System.Timers.ElapsedEventHandler(add_sec);
                    timer_sec.Start();
                }
            }

            /// <summary>
            /// Stops both timers and detaches their handlers; removing a newly built delegate works
            /// because delegates with the same target and method compare equal.
            /// </summary>
            public void close()
            {
                if (timer_mili != null)
                {
                    timer_mili.Stop();
                    timer_mili.Elapsed -= new System.Timers.ElapsedEventHandler(add_mili);
                    timer_mili = null;
                }
                if (timer_sec != null)
                {
                    timer_sec.Stop();
                    timer_sec.Elapsed -= new System.Timers.ElapsedEventHandler(add_sec);
                    timer_sec = null;
                }
            }

            public byte[] Get_TimeStamp()
            {
                return convert(timestamp);
            }

            public byte[] Get_Packet()
            {
                n_packet++;
                return convert(n_packet);
            }

            public byte[] Get_GatherTime()
            {
                return convert(gather_time);
            }

            public byte[] Get_format()
            {
                return this.audio_format;
            }

            public byte[] Get_Length()
            {
                return this.length;
            }

            private void add_mili(object sender, System.EventArgs e)
            {
                timestamp += 10;
            }

            private void add_sec(object sender, System.EventArgs e)
            {
                gather_time++;
            }

            /// <summary>
            /// BitConverter uses the machine's byte order, which is little-endian on the usual .NET
            /// platforms.
            /// </summary>
            private byte[] convert(int i)
            {
                return BitConverter.GetBytes(i);
            }

            private int timestamp;
            private int n_packet;
            private int gather_time;
            private System.Timers.Timer timer_mili;
            private System.Timers.Timer timer_sec;

            private readonly byte[] audio_format = new byte[1];

            /// <summary>
            /// Fixed length field: 160 as a 4-byte little-endian value.
            /// </summary>
            private readonly byte[] length = new byte[] { 160, 0, 0, 0 };
        }

        private Talk_struct Talk_info;

        #endregion 

        #region "Recv_alive"

        /// <summary>
        /// Created by Oprt_Init after a successful connection and torn down by Oprt_Close.
        /// </summary>
        private System.Timers.Timer Alive;

        /// <summary>
        /// Runs on a timer thread every 60 s and sends keep-alive only while the operation channel
        /// is up; it does not wait for a reply.
        /// </summary>
        public void Send_alive(object sender, System.EventArgs e)
        {
            if (IsOperating)
                Write(OprtClient, Op_Keep_Alive(), false);
        }

        #endregion

        #region "operate"

        /// <summary>
        /// Connects the operation channel and, on success, sends login then verify in that order.
        /// Each call blocks until its reply (codes 1 and 3) arrives. Ip and Port must come from a
        /// successful Search first, otherwise Connect fails and IsOperating stays false.
        /// </summary>
        public void Oprt_Init()
        {
            if (!IsOperating)
            {
                if (OprtClient == null)
                    OprtClient = new TcpClient();
                Connect(OprtClient, ref IsOperating);

                if (IsOperating)
                {
                    Write(OprtClient, Op_Login_Req(), true);
                    Write(OprtClient, Op_Verify_Req(MyUser, MyPassword), true);

                    // The null check keeps repeated Oprt_Init calls from stacking several
                    // keep-alive timers.
                    if (Alive == null)
                    {
                        Alive = new System.Timers.Timer();
                        Alive.Stop();
                        Alive.Interval = 60000;
                        Alive.Elapsed += new System.Timers.ElapsedEventHandler(Send_alive);
                        Alive.Start();
                    }
                }

                // ConnectEvent reports the outcome after both success and failure.
                OnConnectEvent(new BoolEventArgs(IsOperating));
            }
        }

        /// <summary>
        /// Nulls OprtClient so the next Oprt_Init builds a fresh TcpClient instead of reusing the
        /// closed one.
        /// </summary>
        public void Oprt_Close()
        {
            if (IsOperating)
            {
                OprtClient.Close();
                IsOperating = false;

                if (Alive != null)
                {
                    Alive.Stop();
                    Alive.Elapsed -= new System.Timers.ElapsedEventHandler(Send_alive);
                    Alive = null;
                }

                if (OprtClient != null)
                    OprtClient = null;
            }
        }

        /// <summary>
        /// Opens the second TCP connection to the same Ip and Port. It arms the non-blocking stream
        /// read loop, then sends the stream login carrying the given id, normally the Id captured
        /// from a start reply.
        /// </summary>
        public void Str_Init(Byte[] id)
        {
            if (!IsStreaming)
            {
                if (StrClient == null)
                    StrClient = new TcpClient();
                Connect(StrClient, ref IsStreaming);

                if (IsStreaming)
                {
                    BeginRead(StrClient, false);
                    Write(StrClient, Vi_Login_Req(id), false);
                }
            }
        }

        /// <summary>
        /// Resets isId so the next start reply captures a new Id, and total so the stream parser
        /// does not start from leftover partial data.
        /// </summary>
        public void Str_Close()
        {
            if (IsStreaming)
            {
                StrClient.Close();
                IsStreaming = false;
                isId = false;
                total = 0;
                if (StrClient != null)
                    StrClient = null;
            }
        }


        /// <summary>
        /// The flag is set before the request, and the call blocks until reply code 5 arrives (or
        /// the write fails). It needs an open operation connection from Oprt_Init.
        /// </summary>
        public void Video_Init()
        {
            if (!IsVideoIn)
            {
                IsVideoIn = true;
                Write(OprtClient, Op_Video_Start_Req(), true);
            }
        }

        /// <summary>
        /// Sends the stop and waits only for the write to finish, since Op_Video_End uses index 99.
        /// </summary>
        public void Video_Stop()
        {
            if (IsVideoIn)
            {
                IsVideoIn = false;
                Write(OprtClient, Op_Video_End(), true);
            }
        }


        /// <summary>
        /// Blocks until reply code 9; like the video start, the reply can also fill Id.
        /// </summary>
        public void AudioIn_Init()
        {
            if (!IsAudioIn)
            {
                IsAudioIn = true;
                Write(OprtClient, Op_Audio_Start_Req(), true);
            }
        }

        public void AudioIn_Stop()
        {
            if (IsAudioIn)
            {
                IsAudioIn = false;
                Write(OprtClient, Op_Audio_End(), true);
            }
        }

        /// <summary>
        /// Creates the talk counters, waits for reply code 12 to the talk start, and only then
        /// subscribes Talk_Process, so outgoing frames begin flowing after the camera has answered.
        /// </summary>
        public void AudioOut_Init(Sound audio)
        {
            if (!IsAudioOut)
            {
                IsAudioOut = true;
                if (Talk_info == null)
                    Talk_info = new Talk_struct();
                Write(OprtClient, Op_Talk_Start_Req(0x01), true);
                audio.NewAudioOutFrame += new NewAudioFrameEventHandler(Talk_Process);
            }
        }

        /// <summary>
        /// Unsubscribes before sending the stop so no more talk packets are written after it, then
        /// stops the counters' timers.
        /// </summary>
        public void AudioOut_Stop(Sound audio)
        {
            if (IsAudioOut)
            {
                IsAudioOut = false;
                audio.NewAudioOutFrame -= new NewAudioFrameEventHandler(Talk_Process);
                Write(OprtClient, Op_Talk_End(), true);

                if (Talk_info != null)
                {
                    Talk_info.close();
                    Talk_info = null;
                }
            }
        }


        /// <summary>
        /// Movement commands require the operation channel and wait only for the write to finish.
        /// IsMove is set true here and cleared only by Move_Stop.
        /// </summary>
        public void Move_Up()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Up(), true);
            }
        }

        public void Move_Down()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Down(), true);
            }
        }

        public void Move_Right()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Right(), true);
            }
        }

        public void Move_Left()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Left(), true);
            }
        }

        public void Move_Stop()
        {
            if (IsOperating)
            {
                IsMove = false;
                Write(OprtClient, Op_Move_Stop(), true);
            }
        }

        public void Move_Up_Right()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Up_Right(), true);
            }
        }

        public void Move_Up_Left()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Up_Left(), true);
            }
        }

        public void Move_Down_Right()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Down_Right(), true);
            }
        }

        public void Move_Down_Left()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Down_Left(), true);
            }
        }

        public void Move_Center()
        {
            if (IsOperating)
            {
                IsMove = true;
                Write(OprtClient, Op_Move_Center(), true);
            }
        }

        /// <summary>
        /// Preset and resolution commands do not change IsMove and, like the moves, are not checked
        /// against a reply.
        /// </summary>
        public void Presset_Set_1()
        {
            if (IsOperating)
            {
                Write(OprtClient, Op_Presset_Set_1(), true);
            }
        }

        public void Presset_Go_1()
        {
            if (IsOperating)
            {
                Write(OprtClient, Op_Presset_Go_1(), true);
            }
        }

        public void Resolution_640()
        {
            if (IsOperating)
            {
                Write(OprtClient, Op_Resolution_640_Req(), true);
            }
        }

        public void Resolution_320()
        {
            if (IsOperating)
            {
                Write(OprtClient, Op_Resolution_320_Req(), true);
            }
        }

        /// <summary>
        /// IR on and off share op 14 with the moves but leave IsMove untouched.
        /// </summary>
        public void IR_On()
        {
            if (IsOperating)
            {
                Write(OprtClient, Op_IR_On(), true);
            }
        }

        public void IR_Off()
        {
            if (IsOperating)
            {
                Write(OprtClient, Op_IR_Off(), true);
            }
        }
        #endregion
    }
}
