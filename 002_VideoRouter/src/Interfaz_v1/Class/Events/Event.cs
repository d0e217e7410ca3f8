/*
 * Argument classes for the program's events; each stores its single constructor argument in a
 * public field: a video bitmap, raw audio bytes, a result flag or a battery reply string.
 */
using System;

namespace Interfaz_v1.Class.Events
{
    public class NewVideoFrameEventArgs : EventArgs
    {
        public System.Drawing.Bitmap frame;

        public NewVideoFrameEventArgs(System.Drawing.Bitmap _frame)
        {
            this.frame = _frame;
        }
    }

    public class NewAudioFrameEventArgs : EventArgs
    {
        public byte[] frame;

        public NewAudioFrameEventArgs(byte[] _frame)
        {
            this.frame = _frame;
        }

    }

    public class BoolEventArgs : EventArgs
    {
        public bool Bool;

        public BoolEventArgs(bool _bool)
        {
            Bool = _bool;
        }
    }

    public class BatteryEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the reply text exactly as Wifly.ReceiveCallback decoded it, not parsed.
        /// </summary>
        public string val;

        public BatteryEventArgs(string s)
        {
            val = s;
        }
    }
}
