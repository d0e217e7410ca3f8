#region using list

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using EyeXFramework;
using EyeXFramework.Forms;

#endregion

namespace Interfaz_v1
{
    partial class Principal
    {
        private bool Cam_Mode = true;

        private System.ComponentModel.IContainer components = null;
        private Interfaz_v1.Init LoadForm = null;
        private Button Start_button;
        private BehaviorMap MybehaviorMap;
        private PictureBox Video_box;
        private PictureBox figAuto_box;
        private PictureBox figCam_box;
        private PictureBox figBat_box;

        private Class.Panel.MyPanel Up_panel;
        private Class.Panel.MyPanel Down_panel;
        private Class.Panel.MyPanel Right_panel;
        private Class.Panel.MyPanel Left_panel;

        Color green, red;

        Image auto_no_vanish, auto_vanish;
        Image cam_no_vanish, cam_vanish;
        Image battery_complete, battery_low, battery_critical;

        Rectangle ScreenBounds;

        int x_up, y_up;
        int x_down, y_down;
        int w_vert, h_vert;
        int x_right, y_right;
        int x_left, y_left;
        int w_hor, h_hor;

        Double auto_scale, cam_scale, bat_scale;

        int x_auto;
        int y_auto;
        int w_auto;
        int h_auto;

        int x_cam;
        int y_cam;
        int w_cam;
        int h_cam;

        int x_bat;
        int y_bat;
        int w_bat;
        int h_bat;

        int w_button, h_button, x_button, y_button;

        Size Size_Load_Form;

        double bat_good, bat_medium;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // Colores por defecto de paneles 
            green = Color.FromArgb(96, 92, 245, 61);
            red = Color.FromArgb(96, 250, 45, 98);


            // Dimensiones de la pantalla
            ScreenBounds = Screen.FromControl(this).Bounds;

            // Tamaño de LoadForm
            Size_Load_Form = new Size((int)(0.25 * ScreenBounds.Width), (int)(0.2 * ScreenBounds.Height));

            // Posicion y escala del panel superior
            x_up = (int)(0.30 * ScreenBounds.Width);
            y_up = (int)(0.05 * ScreenBounds.Height);

            // Posicion y escala del panel inferior
            x_down = (int)(0.30 * ScreenBounds.Width);
            y_down = (int)(0.80 * ScreenBounds.Height);

            w_vert = (int)(0.40 * ScreenBounds.Width);
            h_vert = (int)(0.15 * ScreenBounds.Height);

            // Posicion y escala del panel derecho
            x_right = (int)(0.85 * ScreenBounds.Width);
            y_right = (int)(0.30 * ScreenBounds.Height);

            // Posicion y escala del panel izquierdo
            x_left = (int)(0.05 * ScreenBounds.Width);
            y_left = (int)(0.30 * ScreenBounds.Height);

            w_hor = (int)(0.10 * ScreenBounds.Width);
            h_hor = (int)(0.40 * ScreenBounds.Height);

            // Imagenes de los modos
            auto_no_vanish = Image.FromFile("Images/car.png");
            auto_vanish = Image.FromFile("Images/car2.png");

            cam_no_vanish = Image.FromFile("Images/cam.png");
            cam_vanish = Image.FromFile("Images/cam3.png");

            battery_complete = Image.FromFile("Images/battery_complete3.png");
            battery_low = Image.FromFile("Images/battery_low3.png");
            battery_critical = Image.FromFile("Images/battery_critical3.png");


            auto_scale = (double)auto_vanish.Height / (double)auto_vanish.Width;
            cam_scale = (double)cam_no_vanish.Height / (double)cam_no_vanish.Width;
            bat_scale = (double)battery_complete.Height / (double)battery_complete.Width;

            // Posición y dimensión del panel del modo automático
            x_auto = (int)(0.015 * ScreenBounds.Width);
            y_auto = (int)(0.73 * ScreenBounds.Height);
            w_auto = (int)(0.15 * ScreenBounds.Width);
            h_auto = (int)(auto_scale * 0.15 * ScreenBounds.Width);

            // Posición y dimensión del panel del modo de la camara
            x_cam = (int)(0.825 * ScreenBounds.Width);
            y_cam = (int)(0.72 * ScreenBounds.Height);
            w_cam = (int)(0.12 * ScreenBounds.Width);
            h_cam = (int)(cam_scale * 0.12 * ScreenBounds.Width);

            // Posición y dimensión del panel de la bateria
            x_bat = (int)(0.05 * ScreenBounds.Width);
            y_bat = (int)(0.05 * ScreenBounds.Height);
            w_bat = (int)(0.075 * ScreenBounds.Width);
            h_bat = (int)(bat_scale * 0.075 * ScreenBounds.Width);

            // Posición y dimensión del botón de Start
            w_button = (int)(0.2 * ScreenBounds.Width);
            h_button = (int)(0.2 * ScreenBounds.Height);
            x_button = (int)(0.5 * ScreenBounds.Width - w_button / 2);
            y_button = (int)(0.5 * ScreenBounds.Height - h_button / 2);


            this.components = new System.ComponentModel.Container();
            this.MybehaviorMap = new EyeXFramework.Forms.BehaviorMap(this.components);
            this.Request_timer = new System.Windows.Forms.Timer(this.components);

            Up_panel = new Class.Panel.MyPanel();
            Down_panel = new Class.Panel.MyPanel();
            Right_panel = new Class.Panel.MyPanel();
            Left_panel = new Class.Panel.MyPanel();

            figAuto_box = new PictureBox();
            figCam_box = new PictureBox();
            figBat_box = new PictureBox();
            Start_button = new Button();
            Video_box = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(Video_box)).BeginInit();
            this.SuspendLayout();

            //
            // Panel superior
            // 
            Up_panel.Name = "Up_panel";
            Up_panel.BackColor = this.green;
            Up_panel.Location = new System.Drawing.Point(x_up, y_up);
            Up_panel.Size = new System.Drawing.Size(w_vert, h_vert);
            //
            // Panel inferior
            // 
            Down_panel.Name = "Down_panel";
            Down_panel.BackColor = this.green;
            Down_panel.Location = new System.Drawing.Point(x_down, y_down);
            Down_panel.Size = new System.Drawing.Size(w_vert, h_vert);

            //
            // Panel derecho
            // 
            Right_panel.Name = "Right_panel";
            Right_panel.BackColor = this.green;
            Right_panel.Location = new System.Drawing.Point(x_right, y_right);
            Right_panel.Size = new System.Drawing.Size(w_hor, h_hor);

            //
            // Panel izquierdo
            // 
            Left_panel.Name = "Left_panel";
            Left_panel.BackColor = this.green;
            Left_panel.Location = new System.Drawing.Point(x_left, y_left);
            Left_panel.Size = new System.Drawing.Size(w_hor, h_hor);

            // 
            // panel_figAuto
            // 
            figAuto_box.Name = "figAuto_box";
            figAuto_box.SizeMode = PictureBoxSizeMode.StretchImage;
            figAuto_box.BackColor = Color.Transparent;
            figAuto_box.Location = new System.Drawing.Point(x_auto, y_auto);
            figAuto_box.Size = new System.Drawing.Size(w_auto, h_auto);
            figAuto_box.Image = auto_vanish;

            // 
            // panel_figCam
            // 
            figCam_box.Name = "figCam_box";
            figCam_box.SizeMode = PictureBoxSizeMode.StretchImage;
            figCam_box.BackColor = Color.Transparent;
            figCam_box.Location = new System.Drawing.Point(x_cam, y_cam);
            figCam_box.Size = new System.Drawing.Size(w_cam, h_cam);
            figCam_box.Image = cam_no_vanish;

            // 
            // panel_figBat
            // 
            figBat_box.Name = "figBat_box";
            figBat_box.SizeMode = PictureBoxSizeMode.StretchImage;
            figBat_box.BackColor = Color.Transparent;
            figBat_box.Location = new System.Drawing.Point(x_bat, y_bat);
            figBat_box.Size = new System.Drawing.Size(w_bat, h_bat);
            figBat_box.Image = battery_complete;

            //
            // Start_button
            //
            Start_button.Font = new Font("Comic Sans MS", 40, FontStyle.Bold);
            Start_button.ForeColor = Color.Black;
            Start_button.Name = "Start_button";
            Start_button.Location = new Point(x_button, y_button);
            Start_button.Size = new Size(w_button, h_button);
            Start_button.Text = "Start";
            Start_button.UseVisualStyleBackColor = true;

            //
            // Video_box
            //
            this.Video_box.Location = new Point(0, 0);

            this.Video_box.Dock = System.Windows.Forms.DockStyle.Fill;

            this.Video_box.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;

            this.Video_box.Controls.Add(Up_panel);
            this.Video_box.Controls.Add(Down_panel);
            this.Video_box.Controls.Add(Right_panel);
            this.Video_box.Controls.Add(Left_panel);

            this.Video_box.Controls.Add(figAuto_box);
            this.Video_box.Controls.Add(figCam_box);
            this.Video_box.Controls.Add(figBat_box);

            this.Video_box.Controls.Add(Start_button);

            Video_box.InitialImage = auto_no_vanish;


            //
            // Principal
            //
            this.Text = "Interfaz";
            this.Name = "Principal";
            this.Controls.Add(Video_box);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Normal;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Bounds = Screen.PrimaryScreen.Bounds;

            // Load y closing del formulario principal
            this.Load += new System.EventHandler(Principal_Load);
            this.FormClosing += new FormClosingEventHandler(Principal_FormClosing);

            ((System.ComponentModel.ISupportInitialize)(Video_box)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
