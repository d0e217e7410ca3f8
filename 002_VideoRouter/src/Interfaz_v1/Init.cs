/*
 * Loading form that runs the startup sequence and shows its progress. On first activation it
 * starts a worker thread running first_form.Car.Search, and the public *_End methods then advance
 * the chain one stage at a time. A found Car leads to Car.Connect; the Car connection result leads
 * to Car.Setup on success and then Cam.Search in either case. A found Cam leads to Cam.Connect,
 * and the Cam connection result leads to Cam.Setup and then closes the form. These methods can run
 * off the UI thread, so every control change goes through set_prop, which marshals to the UI
 * thread with Invoke.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Interfaz_v1.Class.Comunication;
using Interfaz_v1.Class.Camera;
using Interfaz_v1.Class.Events;

namespace Interfaz_v1
{
    class Init : Form
    {
        

        #region > Attributes 

        System.Drawing.Size size;

        PictureBox wifly_box;
        PictureBox cam_box;
        Label wifly_connect_label;
        Label cam_connect_label;

        System.Drawing.Image progress_gif;
        System.Drawing.Image error_icon;
        System.Drawing.Image check_icon;

        int x_wifi_label;
        int y_wifi_label;

        int x_cam_label;
        int y_cam_label;


        string wifly_text;
        string cam_text;

        System.Drawing.Font labels_font;


        
        Principal first_form;
        System.Threading.Thread Connection_Thread;

        private System.ComponentModel.IContainer components;

        #endregion

        #region > Methods

        #region > Constructors

        /// <summary>
        /// Images load from paths relative to the working directory. Image.FromFile throws if a
        /// file is missing, and that exception leaves the constructor.
        /// </summary>
        public Init(Principal p,System.Drawing.Size s)
        {
            size = s;
            progress_gif = System.Drawing.Image.FromFile("Images/circle_bar_progress.gif");
            error_icon = System.Drawing.Image.FromFile("Images/red.png");
            check_icon = System.Drawing.Image.FromFile("Images/green.png");
            first_form = p;
            InitializeComponent();
        }

        #endregion

        #region > Destructor

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region > Settings

        /// <summary>
        /// Lays out two rows, Wifly at (25, 25) and Camera at (25, 75); the camera row starts
        /// hidden until wifly_Connection_End shows it. Both picture boxes start at (0, 0) with the
        /// same progress gif, and they are moved beside their labels once the label text is known.
        /// </summary>
        private void InitializeComponent()
        {

            x_wifi_label = 25;
            y_wifi_label = 25;

            x_cam_label = 25;
            y_cam_label = 75;
            
            wifly_text = "Wifly... ";
            cam_text = "Camera... ";

            labels_font = new System.Drawing.Font("Comic Sans MS", 18, System.Drawing.FontStyle.Bold);

            components = new System.ComponentModel.Container();
            wifly_box = new PictureBox();
            cam_box = new PictureBox();

            cam_connect_label = new Label();
            wifly_connect_label = new Label();


            // 
            // Progress Picture box
            //
            this.SuspendLayout();
            // 
            // progress_box
            // 
            wifly_box.Name = "progress_box";
            wifly_box.SizeMode = PictureBoxSizeMode.StretchImage;
            wifly_box.BackColor = System.Drawing.Color.Transparent;
            wifly_box.Location = new System.Drawing.Point(0, 0);            
            wifly_box.Image = progress_gif;

            cam_box.Name = "cam_box";
            cam_box.SizeMode = PictureBoxSizeMode.StretchImage;
            cam_box.BackColor = System.Drawing.Color.Transparent;
            cam_box.Location = new System.Drawing.Point(0, 0);
            cam_box.Image = progress_gif;

            cam_box.Visible = false;           

            // 
            // Label
            //
            wifly_connect_label.Font = labels_font;
            wifly_connect_label.ForeColor = System.Drawing.Color.Black;
            wifly_connect_label.AutoSize = true;
            wifly_connect_label.Location = new System.Drawing.Point(x_wifi_label, y_wifi_label);
            wifly_connect_label.Name = "wifly_connect_label";            
            wifly_connect_label.Text = wifly_text;
                        
            // 
            // Cam_connect_label
            //
            cam_connect_label.Font = labels_font;
            cam_connect_label.ForeColor = System.Drawing.Color.Black;
            cam_connect_label.AutoSize = true;
            cam_connect_label.Location = new System.Drawing.Point(x_cam_label, y_cam_label);
            cam_connect_label.Name = "cam_connect_label";
            cam_connect_label.Text = cam_text;
                  
            cam_connect_label.Visible = false;

            
            // 
            // Init
            //  

            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Normal;
            this.BackColor = System.Drawing.SystemColors.Control;
            ClientSize = size;

            this.Controls.Add(wifly_box);
            this.Controls.Add(cam_box);
            this.Controls.Add(cam_connect_label);
            this.Controls.Add(wifly_connect_label);

            this.Name = "Init";
            this.Text = "Loading";
            this.Load += new System.EventHandler(Init_Load);
            this.Activated += new EventHandler(Init_Activated);
            this.FormClosing += new FormClosingEventHandler(Init_FormClosing);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        void Init_Load(object sender, EventArgs e)
        {

        }

        #region > Events

        #region > Init_Activated

        void Init_Activated(object sender, EventArgs e)
        {
            // La busqueda empieza una sola vez, no en cada activacion
            this.Activated -= new EventHandler(Init_Activated);

            // The icon's position depends on the AutoSize label width, so the text is set first. A
            // 200-pixel-wide label puts the icon at x = 230, and a 36-pixel-high label makes the
            // icon 36 × 36.
            wifly_connect_label.Text = wifly_text + "Connecting";
                       
            wifly_box.Location = new System.Drawing.Point(Convert.ToInt32(wifly_connect_label.Width * 1.15), y_wifi_label);
            wifly_box.Size = new System.Drawing.Size(wifly_connect_label.Height, wifly_connect_label.Height);

            
            // Search runs on its own thread so the form keeps painting while the search blocks.
            Connection_Thread = new Thread(new ThreadStart(first_form.Car.Search));
            Connection_Thread.Start();
        }

        #endregion

        #region > Init_FormClosing

        void Init_FormClosing(object sender, FormClosingEventArgs e)
        {            
        }

        #endregion

        #endregion

        #region > wifly_Founding_End

        /// <summary>
        /// Has the same signature as set_prop, so set_prop can call itself again on the UI thread.
        /// </summary>
        private delegate void SetPropCallback(object o,string property_name, object value);

        /// <summary>
        /// A failed search is reported as a failed connection, so the sequence still moves on to
        /// the camera stage.
        /// </summary>
        public void wifly_Founding_End(bool isConnect)
        {
            if (isConnect == true)
            {
                set_prop(wifly_connect_label, "Text", wifly_text + "Founded");
                set_prop(wifly_box, "Image", check_icon);           
                first_form.Car.Connect();
            }
            else
                wifly_Connection_End(false);
        }

        #endregion

        #region > Wifly_Connecting_End

        /// <summary>
        /// Car.Setup runs only on success, on the calling thread, and before the camera search
        /// starts.
        /// </summary>
        public void wifly_Connection_End(bool isConnect)
        {
            if (isConnect == true)
            {
                set_prop(wifly_connect_label, "Text", wifly_text+"Connected");
                set_prop(wifly_box, "Image", check_icon);

                first_form.Car.Setup();
            }
            else
            {
                set_prop(wifly_connect_label, "Text", wifly_text + "No Connected");
                set_prop(wifly_box, "Image", error_icon);
            }

            // Recomputed because the new text changes the label's width.
            set_prop(wifly_box, "Location", new System.Drawing.Point(Convert.ToInt32(wifly_connect_label.Width * 1.15), y_wifi_label));
            set_prop(wifly_box, "Size", new System.Drawing.Size(wifly_connect_label.Height, wifly_connect_label.Height));

            set_prop(cam_connect_label, "Visible", true);

            set_prop(cam_connect_label, "Text", cam_text + "Connecting");
            set_prop(cam_box, "Location", new System.Drawing.Point(Convert.ToInt32(cam_connect_label.Width * 1.15), y_cam_label));
            set_prop(cam_box, "Size", new System.Drawing.Size(cam_connect_label.Height, cam_connect_label.Height));

            set_prop(cam_box, "Visible", true);
            
            // Runs synchronously on whichever thread called this method.
            first_form.Cam.Search();
        }

        #endregion

        #region > Cam_Founding_End

        /// <summary>
        /// On success only the label changes, and the icon stays as the progress gif until
        /// Cam_Connecting_End. On failure Cam.Connect is not called, no later stage runs, and the
        /// form stays open.
        /// </summary>
        public void Cam_Founding_End(bool isFound)
        {
            if (isFound == true)
            {
                set_prop(cam_connect_label, "Text", cam_text + "Founded");
                first_form.Cam.Connect();
            }
            else
            {
                set_prop(cam_connect_label, "Text", cam_text + "No Founded");
                set_prop(cam_box, "Image", error_icon);
            }

            set_prop(cam_box, "Location", new System.Drawing.Point(Convert.ToInt32(cam_connect_label.Width * 1.15), y_cam_label));
            set_prop(cam_box, "Size", new System.Drawing.Size(cam_connect_label.Height, cam_connect_label.Height));       
        }

        #endregion

        #region > Cam_Connect_End

        /// <summary>
        /// Cam.Setup runs on the calling thread whatever the result, and the form is closed only
        /// after it returns.
        /// </summary>
        public void Cam_Connecting_End(bool isConnect)
        {
            if (isConnect == true)
            {
                set_prop(cam_connect_label, "Text", cam_text + "Connected");
                set_prop(cam_box, "Image", check_icon);
            }
            else
            {
                set_prop(cam_connect_label, "Text", cam_text + "No Connected");
                set_prop(cam_box, "Image", error_icon);
            }

            set_prop(cam_box, "Location", new System.Drawing.Point(Convert.ToInt32(cam_connect_label.Width * 1.15), y_cam_label));
            set_prop(cam_box, "Size", new System.Drawing.Size(cam_connect_label.Height, cam_connect_label.Height)); 

            first_form.Cam.Setup();

            // Routed through set_prop so Close runs on the UI thread.
            set_prop(this, "Close", null);
        }
        #endregion

        #region > set_prop (funcion para controlar el acceso multithread del contenido)

        /// <summary>
        /// When the caller is off the UI thread, each branch calls set_prop again synchronously
        /// through Invoke, and the named property is then set on the UI thread. Property names a
        /// branch does not list are ignored, and a value of the wrong type throws
        /// InvalidCastException.
        /// </summary>
        public void set_prop(object o, string property_name, object value)
        {
            if (o is Label)
            {
                Label l = o as Label;

                // While the form has no window handle yet, the property is set directly on the
                // calling thread.
                if (InvokeRequired == true && IsHandleCreated)
                {
                    SetPropCallback mydelegadofunction = new SetPropCallback(set_prop);
                    object[] myparameters = new object[3] { l, property_name, value };
                    Invoke(mydelegadofunction, myparameters);
                }
                else
                {
                    if (property_name == "Text")
                        l.Text = value as string;
                    else if (property_name == "Visible")
                        l.Visible = (bool)value;

                }
            }
            if (o is PictureBox)
            {
                PictureBox p = o as PictureBox;

                if (InvokeRequired == true && IsHandleCreated)
                {
                    SetPropCallback mydelegadofunction = new SetPropCallback(set_prop);
                    object[] myparameters = new object[3] { p, property_name, value };
                    Invoke(mydelegadofunction, myparameters);
                }
                else
                {
                    if (property_name == "Location")
                        p.Location = (System.Drawing.Point)value;
                    else if (property_name == "Size")
                        p.Size = (System.Drawing.Size)value;
                    else if (property_name == "Image")
                        p.Image = (System.Drawing.Image)value;
                    else if (property_name == "Visible")
                        p.Visible = (bool)value;

                }
            }
            if (o is Form)
            {
                Form p = o as Form;

                if (p.InvokeRequired == true)
                {
                    SetPropCallback mydelegadofunction = new SetPropCallback(set_prop);
                    object[] myparameters = new object[3] { p, property_name, value };
                    Invoke(mydelegadofunction, myparameters);
                }
                else
                {
                    if (property_name == "Close")
                        p.Close();

                }

            }
        }

        #endregion

        #endregion
    }
}
