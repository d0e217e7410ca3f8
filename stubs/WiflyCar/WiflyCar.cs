// Stand-in for the car and its Wifly module (a device that cannot run here), for Interfaz_v1's Wifly class.
// It announces itself with a datagram to 127.0.0.1:10000 every second until the first command comes,
// prints each command it receives with its meaning, and answers 'm' with the battery reading given on
// its command line (ASCII, 0..1023) to the sender's address at port 4000.
// Usage: mono WiflyCar.exe <battery reading>
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WiflyCar
{
    class Program
    {
        #region > Attributes

        const int Program_port = 10000;
        const int Host_port = 4000;

        static UdpClient Car_client;
        static volatile bool IsCommanded;

        #endregion

        static void Main(string[] args)
        {
            string battery = args.Length > 0 ? args[0] : "1023";

            Car_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            new Thread(Announce) { IsBackground = true }.Start();

            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string command = Encoding.ASCII.GetString(Car_client.Receive(ref sender));
                IsCommanded = true;

                Console.WriteLine("car: " + command + " " + Meaning(command));

                if (command == "m")
                {
                    byte[] reply = Encoding.ASCII.GetBytes(battery);
                    Car_client.Send(reply, reply.Length, new IPEndPoint(sender.Address, Host_port));
                }
            }
        }

        #region > Announce

        static void Announce()
        {
            byte[] hello = Encoding.ASCII.GetBytes("Wifly");
            while (!IsCommanded)
            {
                Car_client.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, Program_port));
                Thread.Sleep(1000);
            }
        }

        #endregion

        #region > Meaning

        static string Meaning(string command)
        {
            switch (command)
            {
                case "h": return "(setup)";
                case "s": return "(setup)";
                case "W": return "up";
                case "S": return "down";
                case "D": return "right";
                case "A": return "left";
                case "G": return "stop";
                case "m": return "battery";
                case "o": return "off";
                default: return "(unknown)";
            }
        }

        #endregion
    }
}
