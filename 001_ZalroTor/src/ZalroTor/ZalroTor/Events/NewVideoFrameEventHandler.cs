namespace ZalroTor.Events
{
    /// <summary>
    /// an event handler for NewVideoInFrame.
    /// </summary>
    public delegate void NewVideoFrameEventHandler(NewVideoFrameEventArgs e);

}
