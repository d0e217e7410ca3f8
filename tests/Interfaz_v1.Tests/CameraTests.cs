/*
 * Drives the camera wrapper and its MyTcpClient against a camera program started by StandIn, whose
 * printed lines show which commands arrived. The tests cover searching, connecting, setup, moving
 * and closing, refused logins, credentials read from a setup file with CRLF line ends, and a
 * device that disappears or stops answering mid-session. They also cover keep-alives mixed with
 * commands, a stream packet of another kind, and a search with no device at all. Private members
 * are reached through reflection, and the camera reads its setup file from the working directory
 * that StandIn sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Interfaz_v1.Tests
{
    public class CameraTests
    {
        // Las credenciales de Setup/Setup_information.txt
        private const string Setup_credentials = "admin 1234";

        [Fact]
        public void Camera_is_found_connected_set_up_brings_frames_moves_and_closes()
        {
            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", Setup_credentials + " frame1.jpg frame2.jpg"))
            {
                Class.Camera.Camera camera = new Class.Camera.Camera();
                // Found and connect results share one list, so the assertion checks their order as
                // well as their values.
                List<bool> events = new List<bool>();
                // TrySetResult keeps only the first frame's size, so later frames from the stream
                // do nothing instead of throwing.
                TaskCompletionSource<Size> frame = new TaskCompletionSource<Size>();
                camera.FoundEvent += e => events.Add(e.Bool);
                camera.ConnectEvent += e => events.Add(e.Bool);
                camera.VideoFrame += e => frame.TrySetResult(e.frame.Size);

                // A second search is expected to report found again, giving two true entries
                // before the one from connecting.
                camera.Search();
                camera.Search();
                camera.Connect();
                Assert.Equal(new[] { true, true, true }, events);

                camera.Setup();
                // Printed matches these lines in order and skips any others, so setup must log in
                // and start video before the movement, IR and preset commands.
                stand_in.Printed("camera: login", "camera: verify accepted", "camera: video start",
                    "camera: centre", "camera: down", "camera: stop", "camera: IR on", "camera: set preset 1");
                // Frames arrive on another thread, so the test waits up to five seconds for the
                // first one.
                Assert.True(frame.Task.Wait(5000));
                Assert.Equal(new Size(320, 240), frame.Task.Result);

                camera.Move("Up");
                camera.Move("Stop");
                camera.Move("Preset_1");
                stand_in.Printed("camera: up", "camera: stop", "camera: go to preset 1");

                camera.Closing();
                stand_in.Printed("camera: video end", "camera: operation connection closed");
            }
        }

        [Fact]
        public void A_wrong_password_brings_no_frame()
        {
            // The second credential word differs from the setup file's, so the camera program
            // refuses the login.
            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", "admin other frame1.jpg"))
            {
                Class.Camera.Camera camera = new Class.Camera.Camera();
                int frames = 0;
                camera.VideoFrame += e => Interlocked.Increment(ref frames);

                camera.Search();
                camera.Connect();
                camera.Setup();

                // With the login refused, the video start is refused too and the stream is opened
                // with an id the device does not know.
                stand_in.Printed("camera: verify refused", "camera: video start refused", "camera: stream with unknown id");
                Thread.Sleep(1000);
                Assert.Equal(0, frames);
                camera.Closing();

                // A user of more than 13 characters is cut to the 13 bytes of the verify packet
                ZalroTor.MyTcpClient long_user = new ZalroTor.MyTcpClient("administrator_of_the_camera", "1234");
                long_user.Search();
                long_user.Oprt_Init();
                // Printed scans everything printed since the process started, so two refusals are
                // needed: one from the camera above and one from this longer user name.
                stand_in.Printed("camera: verify refused", "camera: verify refused");
                long_user.Oprt_Close();
            }
        }

        [Fact]
        public void A_setup_file_with_windows_line_ends_and_no_last_one_logs_in()
        {
            string folder = Path.Combine(StandIn.Folder, "crlf");
            Directory.CreateDirectory(Path.Combine(folder, "Setup"));
            // The file has CRLF line ends and no newline after the last line; the test expects it
            // to parse to the credentials the device was started with.
            File.WriteAllText(Path.Combine(folder, "Setup", "Setup_information.txt"), "Admin_User: admin\r\nOperator_User: operator\r\nPassword: 1234");
            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", Setup_credentials))
            {
                // The camera reads its setup file when it is constructed, so the working directory
                // points at the CRLF folder only for the constructor and is then restored.
                Environment.CurrentDirectory = folder;
                Class.Camera.Camera camera = new Class.Camera.Camera();
                Environment.CurrentDirectory = StandIn.Folder;

                camera.Search();
                camera.Connect();
                stand_in.Printed("camera: verify accepted");
                camera.Closing();
            }
        }

        [Fact]
        public void The_camera_going_away_ends_every_wait_and_the_stream_read()
        {
            // The client is created outside the using block so that it outlives the device
            // process, which Dispose kills.
            ZalroTor.MyTcpClient camera = new ZalroTor.MyTcpClient("admin", "1234");
            using (new StandIn("NorvenixCamera.exe", Setup_credentials + " frame1.jpg"))
            {
                camera.Search();
                camera.Oprt_Init();
                camera.Video_Init();
                camera.Str_Init(camera.Id);
                Thread.Sleep(500);
            }

            // Each command returns, whether its write or its read fails
            Assert.True(Task.Run(() => { camera.AudioIn_Init(); camera.Move_Up(); camera.AudioIn_Stop(); camera.Video_Stop(); }).Wait(5000));
            // Measures this process's CPU time over one idle second; a reader spinning on the dead
            // connection would use far more than the 500 ms allowed.
            Process test = Process.GetCurrentProcess();
            TimeSpan cpu = test.TotalProcessorTime;
            Thread.Sleep(1000);
            test.Refresh();
            Assert.True(test.TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500), "CPU " + (test.TotalProcessorTime - cpu));
            camera.Str_Close();
            camera.Oprt_Close();
        }

        [Fact]
        public void Closing_a_camera_that_stopped_answering_ends_the_login_wait()
        {
            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", Setup_credentials))
            {
                ZalroTor.MyTcpClient camera = new ZalroTor.MyTcpClient("admin", "1234");
                camera.Search();
                // The process is suspended, so its sockets stay open but the login reply never
                // comes.
                stand_in.Freeze();

                // Oprt_Init blocks while it waits for that reply, so it runs on a task, and
                // Oprt_Close on this thread must release it within five seconds.
                Task login = Task.Run(() => camera.Oprt_Init());
                Thread.Sleep(1000);
                camera.Oprt_Close();
                Assert.True(login.Wait(5000));
            }
        }

        [Fact]
        public void Keep_alives_sent_while_commands_wait_leave_them_their_replies()
        {
            using (new StandIn("NorvenixCamera.exe", Setup_credentials))
            {
                ZalroTor.MyTcpClient camera = new ZalroTor.MyTcpClient("admin", "1234");
                camera.Search();
                camera.Oprt_Init();

                // The keep-alive timer's thread, many times faster
                bool done = false;
                // Calls the keep-alive handler every 2 ms with a null sender and null arguments,
                // as a timer tick would, while commands run on another task.
                Task.Run(() => { while (!Volatile.Read(ref done)) { camera.Send_alive(null, null); Thread.Sleep(2); } });
                // The 200 commands wait for their replies in turn, so if keep-alive traffic left
                // any of them without a reply, the loop would not finish within 20 seconds.
                Task commands = Task.Run(() => { for (int i = 0; i < 100; i++) { camera.AudioIn_Init(); camera.AudioIn_Stop(); } });
                bool returned = commands.Wait(20000);
                Volatile.Write(ref done, true);
                Assert.True(returned);
                camera.Oprt_Close();
            }
        }

        [Fact]
        public void A_stream_packet_of_another_kind_is_passed_over_whole()
        {
            // The packet is 27 bytes: a tag, bytes 4 and 15 set, and zeros elsewhere; the reader
            // is expected to report it complete and consume all 27 bytes.
            byte[] packet = new byte[23 + 4];
            Encoding.ASCII.GetBytes("MO_V").CopyTo(packet, 0);
            packet[4] = 7;
            packet[15] = 4;

            // Read_str_protocol is private, so it is called through reflection with the buffer,
            // offset 0, the full length and a last argument of 0, and its result is read by field
            // name.
            object state = typeof(ZalroTor.MyTcpClient).GetMethod("Read_str_protocol", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new ZalroTor.MyTcpClient("admin", "1234"), new object[] { packet, 0, packet.Length, 0 });
            Assert.True((bool)state.GetType().GetField("IsComplete").GetValue(state));
            Assert.Equal(packet.Length, state.GetType().GetField("Extract").GetValue(state));
        }

        [Fact]
        public void No_camera_is_not_found_and_the_search_lets_go_of_its_port()
        {
            Class.Camera.Camera camera = new Class.Camera.Camera();
            List<bool> found = new List<bool>();
            camera.FoundEvent += e => found.Add(e.Bool);

            camera.Search();

            Assert.Equal(new[] { false }, found);
            // Binding UDP 10001 with exclusive use throws if the search left its socket bound, and
            // that fails the test.
            using (Socket port = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                port.Bind(new IPEndPoint(IPAddress.Any, 10001));
        }
    }
}
