/*
 * Runs the main full-screen window that lets a user steer a camera or a car by looking at
 * on-screen targets through the EyeX eye tracker. The constructor builds the Camera and Wifly
 * objects and wires their discovery, connection, frame and battery events. It also registers gaze
 * behaviors on four direction panels, two mode icons and a Start button. Gazing at Start, or
 * clicking it, shows the loading form, removes the button and starts a 30-second battery poll.
 * Looking at a direction panel sends a move command to whichever device the shared Mode flag
 * selects, and looking away sends Stop. Camera frames replace the background image, and battery
 * replies pick one of three battery icons.
 */
#region using list
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Interfaz_v1.Class.Camera;
using Interfaz_v1.Class.Comunication;
using Interfaz_v1.Class.Events;

using EyeXFramework;
using EyeXFramework.Forms;

#endregion


namespace Interfaz_v1
{
    public partial class Principal : Form
    {
        #region Atributes

        /// <summary>
        /// Lock object held while a camera frame is written to Video_box.Image, so two frame
        /// assignments never overlap.
        /// </summary>
        object MyImageLock;

        /// <summary>
        /// Mode is compared against Cam_Mode, which starts true; Car_Mode has no initializer, so it
        /// keeps the bool default false, which lets Mode tell the two targets apart.
        /// </summary>
        bool Mode, Car_Mode;

        //
        // Objetos
        //
        public Class.Camera.Camera Cam;
        /// <summary>
        /// Car link; its Move receives the same direction strings as Cam, and it answers
        /// BatteryRequest through BatteryResponseEvent.
        /// </summary>
        public Class.Comunication.Wifly Car;

        //
        // Timer
        //
        Timer Request_timer;

        #endregion

        #region Constructor
        public Principal()
        {
            // InitializeComponent must run first, because it creates the panels, icons, Start
            // button, MybehaviorMap, Request_timer and Size_Load_Form that the rest of the
            // constructor uses.
            InitializeComponent();

            // Modo del sistema
            Mode = Cam_Mode;


            //-----------------------------------------------------
            // Objetos del programa
            //-----------------------------------------------------
            Cam = new Class.Camera.Camera();
            // Camera discovery and connection results are relayed to LoadForm by the handlers
            // below, and each new frame is painted into Video_box.
            Cam.FoundEvent += new BoolEventHandler(Cam_FoundEvent);
            Cam.ConnectEvent += new BoolEventHandler(Cam_ConnectEvent);
            Cam.VideoFrame += new NewVideoFrameEventHandler(Cam_VideoFrame);

            // Must exist before the first frame is delivered, since lock on a null object throws
            // in Cam_VideoFrame.
            MyImageLock = new object();

            // The car reports discovery and connection results, which go to LoadForm, and battery
            // readings, which update figBat_box.
            Car = new Class.Comunication.Wifly();
            Car.FoundEvent += new BoolEventHandler(wifly_FoundEvent);
            Car.ConnectionEvent += new BoolEventHandler(wifly_ConnectionEvent);
            Car.BatteryResponseEvent += new BatteryEventHandler(Car_BatteryResponseEvent);


            //
            // Forma de carga
            //
            LoadForm = new Interfaz_v1.Init(this,Size_Load_Form);


            //
            // Eye X
            //
            Program.EyeXHost.Connect(MybehaviorMap);

            //
            // GazeAware
            //
            
            MybehaviorMap.Add(Up_panel,
            new GazeAwareBehavior(OnGazeMove)
            {
                DelayMilliseconds = 250
            });

            // All four direction panels share OnGazeMove, which tells them apart by control Name,
            // with a 250 ms dwell before gaze is reported.
            MybehaviorMap.Add(Down_panel,
            new GazeAwareBehavior(OnGazeMove)
            {
                DelayMilliseconds = 250
            });

            MybehaviorMap.Add(Right_panel,
            new GazeAwareBehavior(OnGazeMove)
            {
                DelayMilliseconds = 250
            });
            
            MybehaviorMap.Add(Left_panel,
            new GazeAwareBehavior(OnGazeMove)
            {
                DelayMilliseconds = 250
            });
            
            // Both mode icons share OnGazeMode; only gaining gaze changes the mode, so the choice
            // persists after the user looks away.
            MybehaviorMap.Add(figAuto_box,
            new GazeAwareBehavior(OnGazeMode)
            {
                DelayMilliseconds = 250
            });

            MybehaviorMap.Add(figCam_box,
            new GazeAwareBehavior(OnGazeMode)
            {
                DelayMilliseconds = 250
            });

            // The 2000 ms dwell on Start is much longer than the 250 ms used elsewhere, so a
            // passing glance does not start the system.
            MybehaviorMap.Add(Start_button,
            new GazeAwareBehavior(OnGazeStart)
            {
                DelayMilliseconds = 2000
            });


            //
            // Timers
            //
            Request_timer.Interval = 30000;
            // Each tick, every 30 s, asks the car for a battery reading; the timer is started in
            // Start, not here.
            Request_timer.Tick += new EventHandler(Request_timer_Tick);

            //
            // Funciones asociadas al click.
            //
            Start_button.Click += new EventHandler(Start_button_Click);


            //-----------------------------------------------------
            // Niveles de la bateria
            //-----------------------------------------------------
            bat_good = 4.5;
            // Thresholds in volts, compared with the converted reading in
            // Car_BatteryResponseEvent: at least 4.5 is full, at least 4 is low, and anything
            // below is critical.
            bat_medium = 4;

        }
        #endregion


        #region Functions

        // Function to inicialize the system
        private void Start()
        {
            // Shows the loading form, which receives the camera and car discovery and connection
            // results relayed by the handlers below.
            LoadForm.Show();
            LoadForm.Activate();

            // Removing the gaze interactor and the Click handler first keeps a second gaze or
            // click from re-entering Start while the button is torn down.
            MybehaviorMap.RemoveInteractor(Start_button);

            // A new delegate for the same method and target compares equal, so this unsubscribes
            // the handler added in the constructor.
            Start_button.Click -= new EventHandler(Start_button_Click);

            Start_button.Enabled = false;
            Start_button.Visible = false;

            Video_box.Controls.Remove(Start_button);

            // From here on Start_button is null, so any later code touching it must check for
            // null.
            Start_button.Dispose();
            Start_button = null;

            // A Windows Forms timer first ticks one full interval after Start, so the first
            // battery request goes out 30 s later.
            Request_timer.Start();
        }

        #endregion


        #region Event control functions

        private void Principal_Load(object sender, EventArgs e)
        {
            // Shows the camera icon as a placeholder background until Cam_VideoFrame replaces it
            // with the first frame.
            Video_box.Image = cam_no_vanish;

            
            // The host was connected to MybehaviorMap in the constructor; starting it here begins
            // gaze delivery to the registered behaviors.
            Program.EyeXHost.Start();
            
        }

        private void Principal_FormClosing(Object sender, FormClosingEventArgs e)
        {
            Program.EyeXHost.Dispose();

            // Each resource below is null-checked and then set to null, so a second run of this
            // handler closes nothing twice.
            if (Cam != null)
            {
                Cam.Closing();
                Cam = null;
            }

            // The timer is stopped and unhooked before Car is released, so no tick can call
            // BatteryRequest on a null Car.
            if (Request_timer != null)
            {
                Request_timer.Stop();
                Request_timer.Tick -= new System.EventHandler(Request_timer_Tick);
                Request_timer = null;
            }

            if (Car != null)
            {
                Car.closing();
                Car = null;
            }

            if (LoadForm != null)
            {
                // LoadForm exists from the constructor on, so it is closed and disposed here even
                // if Start never showed it.
                LoadForm.Close();
                LoadForm.Dispose();
                LoadForm = null;
            }
        }

        #endregion


        #region Button event control functions

        private void OnGazeStart(object sender, GazeAwareEventArgs e)
        {
            Button Sender = sender as Button;

            // Starts only when gaze arrives on a Button; the event raised when gaze leaves, with
            // HasGaze false, is ignored.
            if (Sender != null && e.HasGaze)
            {
                Start();
            }
        }

        private void Start_button_Click(object sender, EventArgs e)
        {
            Start();
        }

        # endregion


        #region Panel event control functions

        // Function used for the moving of the Cam and the Car 
        private void OnGazeMove(object sender, GazeAwareEventArgs e)
        {

            // A sender that is not a Panel is ignored; the direction is then picked by comparing
            // its Name with the four panels' names.
            Panel Sender = sender as Panel;

            if (Sender != null)
            {

                #region Up panel event control
                // Every branch follows one pattern: gaze on turns the panel red and sends the
                // direction to Cam or Car as Mode selects, and gaze off turns it green and sends
                // Stop, so the device is told to stop as soon as the panel is left.
                if (Sender.Name == Up_panel.Name)
                {
                    if (Mode == Cam_Mode)
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Cam.Move("Up");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Cam.Move("Stop");
                        }
                    }
                    else
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Car.Move("Up");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Car.Move("Stop");
                        }
                    }
                }
                #endregion

                #region Down panel event control
                else if (Sender.Name == Down_panel.Name)
                {
                    if (Mode == Cam_Mode)
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Cam.Move("Down");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Cam.Move("Stop");
                        }
                    }
                    else
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Car.Move("Down");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Car.Move("Stop");
                        }
                    }
                }
                #endregion

                #region Right panel event control
                else if (Sender.Name == Right_panel.Name)
                {
                    if (Mode == Cam_Mode)
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Cam.Move("Right");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Cam.Move("Stop");
                        }
                    }
                    else
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Car.Move("Right");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Car.Move("Stop");
                        }
                    }
                }
                #endregion

                #region Left panel event control
                else if (Sender.Name == Left_panel.Name)
                {
                    if (Mode == Cam_Mode)
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Cam.Move("Left");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Cam.Move("Stop");
                        }
                    }
                    else
                    {
                        if (e.HasGaze)
                        {
                            Sender.BackColor = this.red;
                            Car.Move("Left");
                        }
                        else
                        {
                            Sender.BackColor = this.green;
                            Car.Move("Stop");

                        }
                    }
                }
                #endregion

            }
        }
        #endregion


        #region Picture Box event control functions

        // Function to change the mode of the system
        private void OnGazeMode(object sender, GazeAwareEventArgs e)
        {

            // A sender that is not a PictureBox is ignored; the icon is identified by comparing
            // Name.
            PictureBox Sender = sender as PictureBox;

            if (Sender != null)
            {

                #region Figure Automatico event control
                if (Sender.Name == figAuto_box.Name)
                {
                    if (e.HasGaze)
                    {
                        // The chosen icon gets its no_vanish image and the other its vanish image,
                        // so the pair shows which mode is active.
                        figAuto_box.Image = auto_no_vanish;
                        figCam_box.Image = cam_vanish;

                        // The camera is sent Preset_1 each time car mode is chosen, even if car
                        // mode was already active.
                        Cam.Move("Preset_1");

                        // From here OnGazeMove sends direction commands to Car instead of Cam.
                        Mode = Car_Mode;
                    }
                }
                #endregion

                #region Figure Camara event control
                else if (Sender.Name == figCam_box.Name)
                {
                    if (e.HasGaze)
                    {
                        figAuto_box.Image = auto_vanish;
                        figCam_box.Image = cam_no_vanish;

                        // Choosing camera mode sends no camera command; it only switches
                        // OnGazeMove back to Cam.
                        Mode = Cam_Mode;
                    }
                }
                #endregion
            }
        }

        #endregion


        #region Timers functions

        void Request_timer_Tick(object sender, EventArgs e)
        {
            // The reading comes back through BatteryResponseEvent and is handled by
            // Car_BatteryResponseEvent.
            Car.BatteryRequest();
        }

        #endregion


        #region Event control functions

        void Car_BatteryResponseEvent(BatteryEventArgs e)
        {
            // Convert.ToInt32 throws here if e.val cannot be converted to an int.
            int data = Convert.ToInt32(e.val);
            // Scales the count by 5/1024, so 950 gives about 4.64, 850 about 4.15 and 800 about
            // 3.91.
            Double data_Dos = data * (5.0/1024.0);


            // Checked from the highest threshold down: 4.64 is at least 4.5 and shows
            // battery_complete, 4.15 shows battery_low, and 3.91 falls through to
            // battery_critical.
            if(data_Dos >= bat_good)
            {
                figBat_box.Image = battery_complete;
            }
            else if(data_Dos >= bat_medium)
            {
                figBat_box.Image = battery_low;
            }
            else
            {
                figBat_box.Image = battery_critical;
            }

        }

        void wifly_FoundEvent(BoolEventArgs e)
        {
            // Each of these four handlers relays the device's bool result to the matching LoadForm
            // method.
            LoadForm.wifly_Founding_End(e.Bool);
        }

        void wifly_ConnectionEvent(BoolEventArgs e)
        {
            LoadForm.wifly_Connection_End(e.Bool);
        }

        void Cam_FoundEvent(BoolEventArgs e)
        {
            LoadForm.Cam_Founding_End(e.Bool);
        }

        void Cam_ConnectEvent(BoolEventArgs e)
        {
            LoadForm.Cam_Connecting_End(e.Bool);
        }

        // new frame event handler
        void Cam_VideoFrame(NewVideoFrameEventArgs e)
        {
            lock (MyImageLock)
            {
                // Each frame replaces the previous image in Video_box, and the lock keeps two
                // frame assignments from running at the same time.
                Video_box.Image = e.frame;
            }
        }

        #endregion

    }

}
