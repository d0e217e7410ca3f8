/*
 * Declares the handler signature that receives a video frame's event arguments.
 */
namespace ZalroTor
{
    public delegate void NewVideoFrameEventHandler(NewVideoFrameEventArgs eventArgs);
}
