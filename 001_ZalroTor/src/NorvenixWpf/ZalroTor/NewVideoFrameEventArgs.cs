/*
 * Wraps one video frame as a Bitmap for event handlers.
 */
using System;
using System.Drawing;

namespace ZalroTor
{
    public class NewVideoFrameEventArgs : EventArgs
    {
        public Bitmap frame = null;

        public NewVideoFrameEventArgs(Bitmap _frame)
        {
            // Keeps the caller's Bitmap reference.
            frame = _frame;
        }
    }
}
