namespace ZalroTor.Events
{
    /// <summary>
    /// an event handler for NewAudioInFrame.
    /// </summary>
    public delegate void NewAudioFrameEventHandler(NewAudioFrameEventArgs e);

}
