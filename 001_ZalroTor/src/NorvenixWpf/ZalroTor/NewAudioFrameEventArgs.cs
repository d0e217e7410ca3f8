/*
 * Passes one audio frame, as raw bytes, to handlers of the delegate below.
 */
using System;

namespace ZalroTor
{
    public class NewAudioFrameEventArgs : EventArgs
    {
        public byte[] frame = null;

        public NewAudioFrameEventArgs(byte[] _frame)
        {
            // Keeps the caller's array reference; null is accepted.
            frame = _frame;
        }
    }
    public delegate void NewAudioFrameEventHandler(NewAudioFrameEventArgs eventArgs);
}
