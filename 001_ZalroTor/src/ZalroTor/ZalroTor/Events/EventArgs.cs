/*
 * Plain event-argument classes, each holding one public field filled by its constructor: a Bitmap
 * for a new video frame, a byte array for a new audio frame, or a bool flag.
 */
using System;
using System.Drawing;
namespace ZalroTor.Events
{
    /// <summary>
    /// 当完成一个视频帧数据时触发该事件
    /// </summary>
    public class NewVideoFrameEventArgs : EventArgs
    {
        public Bitmap frame;


        public NewVideoFrameEventArgs(Bitmap _frame)
        {
            frame = _frame;
        }
    }

    /// <summary>
    /// 当完成一个音频帧数据时触发该事件
    /// </summary>
    public class NewAudioFrameEventArgs : EventArgs
    {
        /// <summary>
        /// The constructor stores the array reference as given, without making a copy.
        /// </summary>
        public byte[] frame;


        public NewAudioFrameEventArgs(byte[] _frame)
        {
            frame = _frame;
        }
    }

    /// <summary>
    /// 声明一个bool类型的事件
    /// </summary>
    public class BoolEventArgs : EventArgs
    {
        public bool Bool;


        public BoolEventArgs(bool _bool)
        {
            Bool = _bool;
        }
    }
}
