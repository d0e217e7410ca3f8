namespace ZalroTor.Events
{
    /// <summary>
    /// an event handler with a bool result.
    /// </summary>
    public delegate void BoolEventHandler(BoolEventArgs e);
}
