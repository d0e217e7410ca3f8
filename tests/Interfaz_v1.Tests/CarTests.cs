/*
 * Runs the Wifly car client against a car program started by StandIn and checks its found,
 * connection and battery events along with the commands the car prints. A second test searches
 * with no car and then checks that UDP port 10000 was freed.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Interfaz_v1.Class.Comunication;
using Xunit;

namespace Interfaz_v1.Tests
{
    public class CarTests
    {
        [Fact]
        public void Car_is_found_connected_set_up_moved_asked_for_its_battery_and_closed()
        {
            // The argument is the battery reading the car program answers with, and the test
            // checks it at the end.
            using (StandIn car = new StandIn("WiflyCar.exe", "900"))
            {
                Wifly wifly = new Wifly();
                List<bool> events = new List<bool>();
                TaskCompletionSource<string> battery = new TaskCompletionSource<string>();
                wifly.FoundEvent += e => events.Add(e.Bool);
                wifly.ConnectionEvent += e => events.Add(e.Bool);
                wifly.BatteryResponseEvent += e => battery.TrySetResult(e.val);

                wifly.Search();
                wifly.Connect();
                Assert.Equal(new[] { true, true }, events);

                wifly.Setup();
                foreach (string move in new[] { "Up", "Down", "Right", "Left" })
                    wifly.Move(move);
                // The test expects setup to send h and then s, and each move to send one letter,
                // in this order.
                car.Printed("car: h (setup)", "car: s (setup)", "car: W up", "car: S down", "car: D right", "car: A left");

                wifly.BatteryRequest();
                Assert.True(battery.Task.Wait(5000));
                Assert.Equal("900", battery.Task.Result);

                wifly.closing();
                // The battery request shows as m, and closing is expected to send G to stop and
                // then o.
                car.Printed("car: m battery", "car: G stop", "car: o off");
            }
        }

        [Fact]
        public void No_car_is_not_found_and_the_search_lets_go_of_its_port()
        {
            Wifly wifly = new Wifly();
            List<bool> found = new List<bool>();
            wifly.FoundEvent += e => found.Add(e.Bool);

            wifly.Search();

            Assert.Equal(new[] { false }, found);
            // IsFounded must stay false, and the exclusive bind below throws if the search still
            // holds port 10000.
            Assert.False(wifly.IsFounded);
            using (Socket port = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                port.Bind(new IPEndPoint(IPAddress.Any, 10000));
        }
    }
}
