/*
 * Talks to a module over UDP with single-letter ASCII commands. Search waits up to 5 s for any
 * datagram on port 10000 and takes its sender as the target address and port. Connect then fixes
 * that endpoint on a send socket, and Setup starts a receive loop on local port 4000 before
 * sending two initial commands. Move and BatteryRequest send further commands through Send, and
 * ReceiveCallback uses the SendBatteryRequest flag to decide whether a datagram is a battery
 * reply. Results are reported through FoundEvent, ConnectionEvent and BatteryResponseEvent.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Interfaz_v1.Class.Events;

namespace Interfaz_v1.Class.Comunication
{
    public class Wifly
    {
        #region > Attributes

          
        /// <summary>
        /// Set by Search from the sender of the discovery datagram; Connect and Begin_Receive both
        /// rely on it.
        /// </summary>
        IPAddress Wifly_ip;
        int       Wifly_port;
        int       Host_port;
        int       Broadcast_port;

        UdpClient Receive_client;
        UdpClient Send_client;

        public bool IsFounded;
        public bool IsConnected;

        bool IsLive;
        /// <summary>
        /// Set by BatteryRequest and cleared by ReceiveCallback, so only one following datagram is
        /// treated as the battery reply.
        /// </summary>
        bool SendBatteryRequest;
        bool SendLiveRequest;

        /// <summary>
        /// Carries the endpoint and the receiving client as the BeginReceive state, so
        /// ReceiveCallback can call EndReceive and start the next receive on the same client.
        /// </summary>
        struct udpstate
        {
            public readonly IPEndPoint ip;
            public readonly UdpClient udp;

            public udpstate(IPEndPoint i, UdpClient u)
            {
                ip = i;
                udp = u;
            }
        }

        #region > Events
        public event Interfaz_v1.Class.Events.BoolEventHandler FoundEvent;
        public event Interfaz_v1.Class.Events.BoolEventHandler ConnectionEvent;

        public event Interfaz_v1.Class.Events.BatteryEventHandler BatteryResponseEvent;
      
        #endregion

        #endregion

        #region > Constructors

        public Wifly()
        {
            Host_port      = 4000;
            Broadcast_port = 10000;

            IsFounded      = false;
            IsConnected    = false;
            IsLive         = false;

            SendBatteryRequest = false;
            SendLiveRequest = false;            
        }

        #endregion

        #region > Search

        /// <summary>
        /// Blocks the caller for up to 5 s. On a timeout or socket error the exception is swallowed
        /// and IsFounded keeps its prior value. The finally block always closes the socket and
        /// raises FoundEvent with that value. The datagram's payload is not inspected.
        /// </summary>
        public void Search()
        {
            UdpClient cliente_broadcast_udp = null;

            try
            {
                cliente_broadcast_udp = new UdpClient(Broadcast_port);

                cliente_broadcast_udp.Client.ReceiveTimeout = 5000;

                IPEndPoint Remote_ip = new IPEndPoint(IPAddress.Any, Broadcast_port);

                byte[] data = cliente_broadcast_udp.Receive(ref Remote_ip);

                Wifly_ip   = Remote_ip.Address;
                Wifly_port = Remote_ip.Port;

                IsFounded = true;
            }
            catch (Exception) 
            {
            }
            finally
            {
                if (cliente_broadcast_udp != null)
                    cliente_broadcast_udp.Close();
                OnFoundEvent(new BoolEventArgs(IsFounded));
            }
        }

        #endregion

        #region > Connect

        /// <summary>
        /// A UDP connect only sets the default remote endpoint, so no packets are exchanged here.
        /// The IAsyncResult goes straight to ConnectCallback, whose EndConnect waits for
        /// completion, so the whole call is effectively synchronous. An exception thrown before
        /// ConnectCallback runs is swallowed, and no ConnectionEvent is raised.
        /// </summary>
        public void Connect()
        {
            try
            {
                Send_client = new UdpClient();
                ConnectCallback(Send_client.Client.BeginConnect(Wifly_ip.ToString(), Wifly_port, null, Send_client));

            }
            catch (Exception)
            {
            }            
        }

        
        #region > Connect_Callback

        /// <summary>
        /// This is the only place IsConnected becomes true. ConnectionEvent is raised in finally
        /// with the current value, even when EndConnect threw.
        /// </summary>
        public void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient u = (UdpClient)ar.AsyncState;

                u.Client.EndConnect(ar);

                if (u.Client.Connected == true)                
                    IsConnected = true;
                                      
            }
            catch (Exception)
            {
            }
            finally
            {
                OnConnectionEvent(new BoolEventArgs(IsConnected));
            }
        }

        #endregion

        #endregion

        #region > Setup

        /// <summary>
        /// Begin_Receive comes first so replies to the two commands can be captured; the 200 ms
        /// pauses space the datagrams apart.
        /// </summary>
        public void Setup()
        {
            Begin_Receive();
            Thread.Sleep(200);
            Send("h");
            Thread.Sleep(200);
            Send("s");
        }
        

        #endregion

        #region > Send & Callback

        /// <summary>
        /// Drops the message without notice when not connected. Otherwise it sends asynchronously
        /// to the endpoint fixed by Connect, and any error is swallowed here or in SendCallback.
        /// </summary>
        public void Send(string msj)
        {
            if (IsConnected == true)
            {
                try
                {
                    byte[] send_byte_buffer = Encoding.ASCII.GetBytes(msj);
                    Send_client.BeginSend( send_byte_buffer, send_byte_buffer.Length, new AsyncCallback(SendCallback), Send_client);
                }
                catch (Exception)
                {
                }
            }
        }

        public void SendCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient u = (UdpClient)ar.AsyncState;

                u.EndSend(ar);

                
            }
            catch (Exception)
            {
            }           
        }

        #endregion

        #region > Receive & Callback

        /// <summary>
        /// Binding local port 4000 throws if the port is already in use, for example on a second
        /// call without closing. That exception is swallowed and no receive loop starts.
        /// </summary>
        public void Begin_Receive()
        {
            try
            {
                Receive_client = new UdpClient(Host_port);

                IPEndPoint End_point = new IPEndPoint(Wifly_ip, Host_port);

                // Cuando se ha completado recibir los datos llama a 'ReceiveCallback'                
                udpstate state = new udpstate(End_point, Receive_client);
                
                Receive_client.BeginReceive(new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so BatteryResponseEvent handlers are invoked off the UI
        /// thread. Any exception ends the loop silently; this includes ObjectDisposedException
        /// after closing and exceptions thrown by an event handler.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                udpstate state = (udpstate)ar.AsyncState;

                UdpClient u = state.udp;

                IPEndPoint ip = state.ip;

                byte[] data = u.EndReceive(ar, ref ip);

                string Str_Data = Encoding.ASCII.GetString(data);

                if (SendBatteryRequest == true)
                {
                    // The ASCII text is passed on as received, without parsing.
                    OnBatteryResponseEvent(new BatteryEventArgs(Str_Data));

                    SendBatteryRequest = false;
                }

                else if (SendLiveRequest == true)
                {
                    if (Str_Data.Equals("Live"))
                        IsLive = true;
                    else
                        IsLive = false;
                }

                // Starts the next receive, so the loop handles one datagram at a time until the
                // client is closed.
                u.BeginReceive(new AsyncCallback(ReceiveCallback), state);

            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region > Closing

        /// <summary>
        /// The 200 ms pauses let the asynchronous sends go out before the sockets close. Closing
        /// Receive_client also ends the receive loop.
        /// </summary>
        public void closing()
        {
            if (IsConnected == true)
            {
                Move("Stop");
                Thread.Sleep(200);

                Send("o");                                
                Thread.Sleep(200);
            }

            if(Send_client != null)
                Send_client.Close();
            
            if (Receive_client != null)
                Receive_client.Close(); 
        }

        #endregion

        #region > Move 

        /// <summary>
        /// Maps direction names to the letters W, S, D, A and G. Unknown names send nothing, and
        /// Send drops everything while not connected.
        /// </summary>
        public void Move(string msj)
        {
            switch (msj)
            {
                case "Up":
                    Send("W");
                    break;
                case "Down":
                    Send("S");
                    break;
                case "Right":
                    Send("D");
                    break;
                case "Left":
                    Send("A");
                    break;
                case "Stop":
                    Send("G");
                    break;
            }            
        }

        #endregion

        #region > Battery request

        /// <summary>
        /// The flag is set after the command is queued. The next datagram processed after that is
        /// taken as the reply, whatever its content.
        /// </summary>
        public void BatteryRequest()
        {
            Send("m");
            SendBatteryRequest = true;
        }

        #endregion

        #region > Dispatching

        private void OnConnectionEvent(BoolEventArgs e)
        {
            if (ConnectionEvent != null)
                ConnectionEvent(e);
        }

        private void OnFoundEvent(BoolEventArgs e)
        {
            if (FoundEvent != null)
                FoundEvent(e);
        }

        protected virtual void OnBatteryResponseEvent(BatteryEventArgs e)
        {
            if (BatteryResponseEvent != null)
                BatteryResponseEvent(e);
        }
        #endregion
    }
}
