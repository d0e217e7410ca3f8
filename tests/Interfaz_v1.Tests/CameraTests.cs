using System.Collections.Generic;
using System.Drawing;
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
                List<bool> events = new List<bool>();
                TaskCompletionSource<Size> frame = new TaskCompletionSource<Size>();
                camera.FoundEvent += e => events.Add(e.Bool);
                camera.ConnectEvent += e => events.Add(e.Bool);
                camera.VideoFrame += e => frame.TrySetResult(e.frame.Size);

                camera.Search();
                camera.Connect();
                Assert.Equal(new[] { true, true }, events);

                camera.Setup();
                stand_in.Printed("camera: login", "camera: verify accepted", "camera: video start",
                    "camera: centre", "camera: down", "camera: stop", "camera: IR on", "camera: set preset 1");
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
            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", "admin other frame1.jpg"))
            {
                Class.Camera.Camera camera = new Class.Camera.Camera();
                int frames = 0;
                camera.VideoFrame += e => Interlocked.Increment(ref frames);

                camera.Search();
                camera.Connect();
                camera.Setup();

                stand_in.Printed("camera: verify refused", "camera: video start refused", "camera: stream with unknown id");
                Thread.Sleep(1000);
                Assert.Equal(0, frames);
                camera.Closing();
            }
        }

        [Fact]
        public void No_camera_is_not_found()
        {
            Class.Camera.Camera camera = new Class.Camera.Camera();
            List<bool> found = new List<bool>();
            camera.FoundEvent += e => found.Add(e.Bool);

            camera.Search();

            Assert.Equal(new[] { false }, found);
        }
    }
}
