/*
 * Wraps a ZalroTor.MyTcpClient camera connection for the rest of the program. The constructor
 * reads admin credentials from Setup\Setup_information.txt and builds the client. Callers then run
 * Search, Connect and Setup in that order, and each stage is guarded by the client's IsFounded or
 * IsOperating flag. The client's found, connect and video-frame callbacks are raised again as
 * Interfaz_v1 events, so subscribers see only Interfaz_v1 argument types. IsReady turns true only
 * when Setup finishes, and Move ignores commands until then.
 */
using System;
using System.Text;
using System.IO;
using System.Linq.Expressions;
using Interfaz_v1.Class.Events;

namespace Interfaz_v1.Class.Camera
{
    public class Camera
    {
        #region > Attributes

        /// <summary>
        /// True only once Setup has run every step; Move ignores commands until then.
        /// </summary>
        public bool IsReady;
        string admin_user;
        string oper_user;
        string pass_user;

        ZalroTor.MyTcpClient Camara_Ip;
        ZalroTor.Sound Audio;

        #region > Events
        public event Interfaz_v1.Class.Events.NewVideoFrameEventHandler VideoFrame;
        public event Interfaz_v1.Class.Events.BoolEventHandler ConnectEvent;
        public event Interfaz_v1.Class.Events.BoolEventHandler FoundEvent;

        #endregion

        #endregion


        #region > Constructors

        public Camera()
        {
            IsReady = false;

            // Must run before the client is built, because the credentials read here are passed to
            // its constructor; if the file read failed they are still null at that point.
            extract_file_info();

            Camara_Ip = new ZalroTor.MyTcpClient(admin_user, pass_user);
            // Handlers are attached before any Search call, so the first found or connect result
            // is forwarded.
            Camara_Ip.FoundEvent += Camara_Ip_FoundEvent;
            Camara_Ip.ConnectEvent += Camara_Ip_ConnectEvent;
        }

        #endregion

        #region > Search

        public void Search()
        {
            Camara_Ip.Search();
        }

        #endregion

        #region > Connect
        /// <summary>
        /// Does nothing unless an earlier Search marked the client as found.
        /// </summary>
        public void Connect()
        {
            if (Camara_Ip.IsFounded == true)
                Camara_Ip.Oprt_Init();
        }

        #region > Setup

        /// <summary>
        /// Blocks the calling thread for about 13 seconds because of the two sleeps. IsReady is set
        /// only after the last step, so Move stays disabled during the whole sequence.
        /// </summary>
        public void Setup()
        {
            if (Camara_Ip.IsOperating == true)
            {
                // Subscribed before Video_Init, so frames produced once video starts are forwarded
                // through Update_Image.
                Camara_Ip.NewVideoFrame += Update_Image;


                Camara_Ip.Video_Init();
                Camara_Ip.Str_Init(Camara_Ip.Id);
                Camara_Ip.Move_Center();
                System.Threading.Thread.Sleep(10000);
                Camara_Ip.Move_Down();
                System.Threading.Thread.Sleep(3000);
                Camara_Ip.Move_Stop();
                Camara_Ip.IR_On();
                Camara_Ip.Presset_Set_1();


                IsReady = true;
            }
        }

        #endregion

        #endregion
        #region > Update_Image

        /// <summary>
        /// Wraps the same Bitmap reference in an Interfaz_v1 argument object; the constructor
        /// stores the reference as it is, without copying.
        /// </summary>
        private void Update_Image(ZalroTor.Events.NewVideoFrameEventArgs e)
        {
            if (VideoFrame != null)
                VideoFrame(new Interfaz_v1.Class.Events.NewVideoFrameEventArgs(e.frame));

        }

        #endregion

        private void Camara_Ip_FoundEvent(ZalroTor.Events.BoolEventArgs e)
        {
            if (FoundEvent != null)
                FoundEvent(new Interfaz_v1.Class.Events.BoolEventArgs(e.Bool));
        }

        private void Camara_Ip_ConnectEvent(ZalroTor.Events.BoolEventArgs e)
        {
            if (ConnectEvent != null)
                ConnectEvent(new Interfaz_v1.Class.Events.BoolEventArgs(e.Bool));
        }
       
        #region > Closing

        /// <summary>
        /// Acts only when the client was found. Each step runs only if the client's matching flag
        /// is set, and the steps go in order: video, audio, streaming, motion, then the operating
        /// session.
        /// </summary>
        public void Closing()
        {
            if (Camara_Ip.IsFounded)
            {
                if (Camara_Ip.IsVideoIn == true)
                {
                    // Detached before Video_Stop, so Update_Image receives no more frames while
                    // the stream stops.
                    Camara_Ip.NewVideoFrame -= Update_Image;
                    Camara_Ip.Video_Stop();
                }

                if (Camara_Ip.IsAudioIn == true)
                {
                    Camara_Ip.AudioIn_Stop();
                    Audio.Play_Stop(Camara_Ip);
                }

                if (Camara_Ip.IsAudioOut == true)
                {
                    Audio.Talk_Stop();
                    Camara_Ip.AudioOut_Stop(Audio);
                }

                if (Audio != null)
                {
                    Audio.Close();
                    Audio = null;
                }              

                if (Camara_Ip.IsStreaming == true)
                    Camara_Ip.Str_Close();

                if (Camara_Ip.IsMove == true)
                    Camara_Ip.Move_Stop();


                if (Camara_Ip.IsOperating == true)
                    Camara_Ip.Oprt_Close();

                if (Camara_Ip != null)
                {
                    // Search, Connect, Setup and Move all dereference this field, so none of them
                    // may be called after Closing on a found camera.
                    Camara_Ip = null;
                }
            }
        }

        #endregion

        #region > Move

        /// <summary>
        /// Accepts exactly "Up", "Down", "Right", "Left", "Stop" and "Preset_1", case-sensitive.
        /// Any other string, or any call made before Setup completes, is ignored.
        /// </summary>
        public void Move(string msj)
        {
            if(IsReady==true)
            {
                if (Camara_Ip.IsOperating == true)
                {
                    switch (msj)
                    {
                        case "Up":
                            Camara_Ip.Move_Up();
                            break;
                        case "Down":
                            Camara_Ip.Move_Down();
                            break;
                        case "Right":
                            Camara_Ip.Move_Right();
                            break;
                        case "Left":
                            Camara_Ip.Move_Left();
                            break;
                        case "Stop":
                            Camara_Ip.Move_Stop();
                            break;
                        case "Preset_1":
                            Camara_Ip.Presset_Go_1();
                            break;

                    }
                }
            }
            
        }

        #endregion

        #region > Extract_Info

        /// <summary>
        /// Finds each key with IndexOf; its value starts after the first space following the key
        /// and runs to the next newline. For "Admin_User: abc\n" at offset 0, index2 is 11 and end
        /// is 15, so Substring(12, 3) yields "abc". A missing key makes the next IndexOf throw; the
        /// exception is only printed, and every field not yet read stays null.
        /// </summary>
        private void extract_file_info()
        {
            string content;

            try
            {
                // Line endings are normalised to "\n", and one "\n" is appended so the last value
                // also has a terminator. The path is relative to the working directory.
                content = File.ReadAllText("Setup\\Setup_information.txt", Encoding.ASCII).Replace("\r\n", "\n") + "\n";

                int index = content.IndexOf("Admin_User: ");
                int index2 = content.IndexOf(" ", index);
                int end = content.IndexOf("\n", index2);
                admin_user = content.Substring(index2 + 1, end - 1 - index2);

                index = content.IndexOf("Operator_User: ");
                index2 = content.IndexOf(" ", index);
                end = content.IndexOf("\n", index2);
                oper_user = content.Substring(index2 + 1, end - 1 - index2);

                index = content.IndexOf("Password: ");
                index2 = content.IndexOf(" ", index);
                end = content.IndexOf("\n", index2);
                pass_user = content.Substring(index2 + 1, end - 1 - index2);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        #endregion
    }
}
