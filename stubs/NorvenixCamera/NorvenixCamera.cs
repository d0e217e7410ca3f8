// Stand-in for the Norvenix pan/tilt IP camera (a device that cannot run here), for ZalroTor's MyTcpClient.
// UDP 127.0.0.2:10000 answers the MO_I search at the sender's port 10001 with its address and TCP port.
// TCP on 127.0.0.2: the operation connection (MO_O) answers login, verify (against the user and password
// given on the command line), video, audio and talk start, and prints every command; the stream
// connection (MO_V) takes the connection id, then sends the JPEG frames in a loop, the ADPCM of the
// --audio file in 160-byte frames while audio is on, and appends the ADPCM of each talk packet to the
// --talk file.
// Usage: mono NorvenixCamera.exe <user> <password> [--audio in.adpcm] [--talk out.adpcm] frame.jpg [frame.jpg ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NorvenixCamera
{
    class Program
    {
        #region > Attributes

        static readonly IPAddress Camera_ip = IPAddress.Parse("127.0.0.2");
        const int Search_port = 10000;
        const int Search_reply_port = 10001;

        static string User, Password, Audio_file, Talk_file;
        static List<byte[]> Frames = new List<byte[]>();
        static int Tcp_port;

        // Sesiones de la conexion de operacion, por id de conexion
        static Dictionary<uint, Session> Sessions = new Dictionary<uint, Session>();
        static Random Id_random = new Random();

        class Session
        {
            public volatile bool Video, Audio;
        }

        #endregion

        static void Main(string[] args)
        {
            User = args[0];
            Password = args[1];
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--audio")
                    Audio_file = args[++i];
                else if (args[i] == "--talk")
                    Talk_file = args[++i];
                else
                    Frames.Add(File.ReadAllBytes(args[i]));
            }

            TcpListener listener = new TcpListener(Camera_ip, 0);
            listener.Start();
            Tcp_port = ((IPEndPoint)listener.LocalEndpoint).Port;

            new Thread(Search) { IsBackground = true }.Start();
            Console.WriteLine("camera: on " + Camera_ip + ":" + Tcp_port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(Connection) { IsBackground = true }.Start(client);
            }
        }

        #region > Protocol

        // header(4) op(2) 9 ceros, longitud(4, LE) en 15, 4 reservados, datos desde 23
        static byte[] Packet(string header, int op, byte[] payload)
        {
            byte[] packet = new byte[23 + payload.Length];
            Encoding.ASCII.GetBytes(header).CopyTo(packet, 0);
            packet[4] = (byte)op;
            packet[5] = (byte)(op >> 8);
            BitConverter.GetBytes(payload.Length).CopyTo(packet, 15);
            payload.CopyTo(packet, 23);
            return packet;
        }

        static byte[] Read_exact(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int n = stream.Read(data, offset, length - offset);
                if (n <= 0)
                    return null;
                offset += n;
            }
            return data;
        }

        // Devuelve header, op y datos de un paquete, o null al cerrar la conexion
        static Tuple<string, int, byte[]> Read_packet(NetworkStream stream)
        {
            byte[] head = Read_exact(stream, 23);
            if (head == null)
                return null;
            byte[] payload = Read_exact(stream, BitConverter.ToInt32(head, 15));
            if (payload == null)
                return null;
            return Tuple.Create(Encoding.ASCII.GetString(head, 0, 4), head[4] + (head[5] << 8), payload);
        }

        #endregion

        #region > Search

        static void Search()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(Camera_ip, Search_port));
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udp.Receive(ref sender);
                if (data.Length < 6 || Encoding.ASCII.GetString(data, 0, 4) != "MO_I" || data[4] != 0)
                    continue;

                // IPv4 en los bytes 57-60, puerto TCP (big-endian) en 85-86
                byte[] reply = Packet("MO_I", 1, new byte[65]);
                Camera_ip.GetAddressBytes().CopyTo(reply, 57);
                reply[85] = (byte)(Tcp_port >> 8);
                reply[86] = (byte)Tcp_port;
                udp.Send(reply, reply.Length, new IPEndPoint(sender.Address, Search_reply_port));
                Console.WriteLine("camera: search from " + sender.Address);
            }
        }

        #endregion

        #region > Connection

        static void Connection(object obj)
        {
            TcpClient client = (TcpClient)obj;
            try
            {
                NetworkStream stream = client.GetStream();
                Tuple<string, int, byte[]> first = Read_packet(stream);
                if (first == null)
                    return;
                if (first.Item1 == "MO_O")
                    Operation(stream, first);
                else if (first.Item1 == "MO_V" && first.Item2 == 0)
                    Streaming(stream, BitConverter.ToUInt32(first.Item3, 0));
            }
            catch (Exception)
            {
            }
            finally
            {
                client.Close();
            }
        }

        static string Decoder_control(byte command)
        {
            switch (command)
            {
                case 0: return "up";
                case 2: return "down";
                case 4: return "right";
                case 6: return "left";
                case 1: return "stop";
                case 25: return "centre";
                case 30: return "set preset 1";
                case 31: return "go to preset 1";
                case 95: return "IR on";
                case 94: return "IR off";
                case 90: return "up-right";
                case 91: return "up-left";
                case 92: return "down-right";
                case 93: return "down-left";
                default: return "decoder control " + command;
            }
        }

        static void Operation(NetworkStream stream, Tuple<string, int, byte[]> packet)
        {
            bool verified = false;
            uint id = 0;
            Session session = new Session();

            try
            {
                for (; packet != null; packet = Read_packet(stream))
                {
                    byte[] data = packet.Item3;
                    byte[] reply = null;

                    switch (packet.Item2)
                    {
                        case 0:
                            Console.WriteLine("camera: login");
                            reply = Packet("MO_O", 1, new byte[2]);
                            break;
                        case 2:
                            verified = data.Length >= 26
                                && Encoding.ASCII.GetString(data, 0, 13).TrimEnd('\0') == User
                                && Encoding.ASCII.GetString(data, 13, 13).TrimEnd('\0') == Password;
                            Console.WriteLine("camera: verify " + (verified ? "accepted" : "refused"));
                            reply = Packet("MO_O", 3, new byte[] { (byte)(verified ? 0 : 1), 0 });
                            break;
                        case 4:
                        case 8:
                        case 11:
                            string name = packet.Item2 == 4 ? "video start" : packet.Item2 == 8 ? "audio start" : "talk start";
                            if (!verified)
                            {
                                Console.WriteLine("camera: " + name + " refused");
                                reply = Packet("MO_O", packet.Item2 + 1, new byte[] { 1, 0 });
                                break;
                            }
                            if (id == 0)
                            {
                                lock (Sessions)
                                {
                                    id = (uint)Id_random.Next(1, int.MaxValue);
                                    Sessions[id] = session;
                                }
                            }
                            if (packet.Item2 == 4)
                                session.Video = true;
                            if (packet.Item2 == 8)
                                session.Audio = true;
                            Console.WriteLine("camera: " + name);

                            byte[] answer = new byte[6];
                            BitConverter.GetBytes(id).CopyTo(answer, 2);
                            reply = Packet("MO_O", packet.Item2 + 1, answer);
                            break;
                        case 6:
                            session.Video = false;
                            Console.WriteLine("camera: video end");
                            break;
                        case 10:
                            session.Audio = false;
                            Console.WriteLine("camera: audio end");
                            break;
                        case 13:
                            Console.WriteLine("camera: talk end");
                            break;
                        case 14:
                            Console.WriteLine("camera: " + (data.Length > 0 ? Decoder_control(data[0]) : "decoder control"));
                            break;
                        case 19:
                            Console.WriteLine("camera: resolution " + (data.Length > 1 && data[1] == 32 ? "640" : "320"));
                            break;
                        case 255:
                            Console.WriteLine("camera: keep-alive");
                            break;
                        default:
                            Console.WriteLine("camera: op " + packet.Item2);
                            break;
                    }

                    if (reply != null)
                        stream.Write(reply, 0, reply.Length);
                }
            }
            finally
            {
                session.Video = false;
                session.Audio = false;
                Console.WriteLine("camera: operation connection closed");
            }
        }

        #endregion

        #region > Streaming

        static void Streaming(NetworkStream stream, uint id)
        {
            Session session;
            lock (Sessions)
                Sessions.TryGetValue(id, out session);
            if (session == null)
            {
                // id desconocido: la conexion queda abierta, sin video ni audio
                Console.WriteLine("camera: stream with unknown id");
                while (Read_packet(stream) != null) { }
                return;
            }
            Console.WriteLine("camera: stream");

            Thread talk = new Thread(Talk_receive) { IsBackground = true };
            talk.Start(stream);

            byte[] audio = Audio_file != null ? File.ReadAllBytes(Audio_file) : new byte[0];
            int audio_offset = 0;
            int frame = 0;

            // 40 ms por trama de audio (320 muestras a 8 kHz), 5 imagenes por segundo, hasta que el programa cierre
            for (int tick = 0; talk.IsAlive; tick++)
            {
                if (session.Audio && audio.Length >= 160)
                {
                    if (audio_offset + 160 > audio.Length)
                        audio_offset = 0;
                    byte[] payload = new byte[17 + 160];
                    BitConverter.GetBytes(160).CopyTo(payload, 13);
                    Array.Copy(audio, audio_offset, payload, 17, 160);
                    audio_offset += 160;
                    Send(stream, Packet("MO_V", 2, payload));
                }
                if (session.Video && Frames.Count > 0 && tick % 5 == 0)
                {
                    byte[] jpeg = Frames[frame++ % Frames.Count];
                    byte[] payload = new byte[13 + jpeg.Length];
                    BitConverter.GetBytes(jpeg.Length).CopyTo(payload, 9);
                    jpeg.CopyTo(payload, 13);
                    Send(stream, Packet("MO_V", 1, payload));
                }
                Thread.Sleep(40);
            }
        }

        static void Send(NetworkStream stream, byte[] packet)
        {
            lock (stream)
                stream.Write(packet, 0, packet.Length);
        }

        static void Talk_receive(object obj)
        {
            NetworkStream stream = (NetworkStream)obj;
            try
            {
                Tuple<string, int, byte[]> packet;
                while ((packet = Read_packet(stream)) != null)
                {
                    byte[] data = packet.Item3;
                    if (packet.Item2 != 3 || data.Length < 17 || Talk_file == null)
                        continue;
                    int length = Math.Min(BitConverter.ToInt32(data, 13), data.Length - 17);
                    using (FileStream file = new FileStream(Talk_file, FileMode.Append))
                        file.Write(data, 17, length);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
