/*
 * Builds the main window inside the test process and drives it through the message loop. The tests
 * move the cursor over direction panels, click Start and wait on the Loading form's labels, and
 * watch the video box once the camera program answers. They also feed battery readings to the car
 * client's private event raiser. Private fields are read by name, so renaming a control or image
 * field breaks these tests, and StandIn.Folder must be the working directory for the window to
 * find its files.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Interfaz_v1.Class.Events;
using Xunit;

namespace Interfaz_v1.Tests
{
    /// <summary>
    /// The main window as Program builds it (needs a display).
    /// </summary>
    public class PrincipalTests
    {
        /// <summary>
        /// Looks the field up as an instance field, public or not; a misspelt name makes GetField
        /// return null, so the call throws NullReferenceException.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        /// <summary>
        /// A plain sleep would block the window, so DoEvents runs every 10 ms to let timers,
        /// painting and Invoke calls run on this thread until the time is up.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            DateTime limit = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Shows the main window, clicks Start and gives back Loading.
        /// </summary>
        private static Form Start(Principal principal)
        {
            principal.Show();
            // Half a second of messages lets the window finish laying out before Start is clicked.
            Pump(500);
            Field<Button>(principal, "Start_button").PerformClick();
            return Field<Form>(principal, "LoadForm");
        }

        [Fact]
        public void Gaze_on_a_direction_panel_turns_it_red_and_gaze_leaving_turns_it_green()
        {
            Environment.CurrentDirectory = StandIn.Folder;
            using (Principal principal = new Principal())
            {
                Control up = Field<Control>(principal, "Up_panel");
                principal.Show();
                Pump(500);

                // Puts the cursor at the centre of the up panel; after 800 ms of messages the
                // panel must be red.
                Cursor.Position = up.PointToScreen(new Point(up.Width / 2, up.Height / 2));
                Pump(800);
                Assert.Equal(Field<Color>(principal, "red"), up.BackColor);

                // Un punto fuera de los paneles, las figuras y el boton de Start
                Cursor.Position = principal.PointToScreen(new Point(principal.Width / 5, principal.Height / 4));
                Pump(300);
                Assert.Equal(Field<Color>(principal, "green"), up.BackColor);

                principal.Close();
            }
        }

        [Fact]
        public void Start_with_no_car_nor_camera_shows_both_failures_in_Loading()
        {
            Environment.CurrentDirectory = StandIn.Folder;
            using (Principal principal = new Principal())
            {
                Form loading = Start(principal);
                Label wifly = Field<Label>(loading, "wifly_connect_label");
                Label camera = Field<Label>(loading, "cam_connect_label");
                int searches = 0;
                // Counts found events to show that the search ran only once across the focus
                // changes below.
                principal.Car.FoundEvent += e => Interlocked.Increment(ref searches);

                // Loading loses the focus and gets it back while it searches: one search all the same
                Pump(300);
                principal.Activate();
                Pump(300);
                loading.Activate();
                // Waits up to 150 rounds of 100 ms, or 15 s, for the camera label to reach its
                // final text.
                for (int i = 0; i < 150 && camera.Text != "Camera... No Founded"; i++)
                    Pump(100);

                Assert.Equal(1, searches);
                Assert.Equal("Wifly... No Connected", wifly.Text);
                Assert.Equal("Camera... No Founded", camera.Text);
                // Shown from the UI thread, whose messages paint it
                Assert.True(camera.Visible);
                // A false InvokeRequired shows that the label belongs to this thread, the one
                // pumping messages.
                Assert.False(camera.InvokeRequired);

                principal.Close();
            }
        }

        [Fact]
        public void Start_with_the_camera_and_no_car_closes_Loading_and_brings_video()
        {
            // El host de pruebas no termina con una excepcion de un hilo, como el programa: se anota
            object unhandled = null;
            // Records any exception from another thread so that the test can fail on it after
            // cleanup.
            UnhandledExceptionEventHandler handler = (s, e) => unhandled = e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += handler;
            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", "admin 1234 frame1.jpg"))
            using (Principal principal = new Principal())
            {
                Form loading = Start(principal);
                Label wifly = Field<Label>(loading, "wifly_connect_label");
                Label camera = Field<Label>(loading, "cam_connect_label");
                PictureBox video = Field<PictureBox>(principal, "Video_box");
                Image no_video = Field<Image>(principal, "cam_no_vanish");
                // Waits up to 300 rounds of 100 ms, or 30 s, until Loading hides and the video box
                // shows something other than the no-video picture.
                for (int i = 0; i < 300 && (loading.Visible || video.Image == no_video); i++)
                    Pump(100);

                Assert.Equal("Wifly... No Connected", wifly.Text);
                Assert.Equal("Camera... Connected", camera.Text);
                Assert.False(loading.Visible);
                Assert.NotSame(no_video, video.Image);

                principal.Close();
                // Closing the window is expected to end the camera's video.
                stand_in.Printed("camera: video end");
            }
            AppDomain.CurrentDomain.UnhandledException -= handler;
            Assert.Null(unhandled);
        }

        [Fact]
        public void Battery_picture_follows_the_reading_at_its_bounds()
        {
            Environment.CurrentDirectory = StandIn.Folder;
            using (Principal principal = new Principal())
            {
                PictureBox battery = Field<PictureBox>(principal, "figBat_box");
                // The private raiser is invoked on principal.Car so that the window's own handler
                // updates the picture.
                MethodInfo response = typeof(Class.Comunication.Wifly).GetMethod("OnBatteryResponseEvent", BindingFlags.Instance | BindingFlags.NonPublic);

                // 4.5 V = 921.6, 4 V = 819.2
                string[] readings = { "922", "921", "820", "819" };
                // Each reading sits just above or just below a bound: 922 is above 921.6, so
                // complete; 921 is below it, so low; 820 is above 819.2, so still low; 819 is
                // below it, so critical.
                string[] pictures = { "battery_complete", "battery_low", "battery_low", "battery_critical" };
                for (int i = 0; i < readings.Length; i++)
                {
                    response.Invoke(principal.Car, new object[] { new BatteryEventArgs(readings[i]) });
                    Assert.Same(Field<Image>(principal, pictures[i]), battery.Image);
                }
            }
        }
    }
}
