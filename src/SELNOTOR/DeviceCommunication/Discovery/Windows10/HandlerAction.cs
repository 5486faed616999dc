namespace SELNOTOR.DeviceCommunication.Discovery.Windows10
{
    /// <summary>
    /// Kind of a queued device watcher event.
    /// </summary>
    public enum HandlerAction
    {
        Added,
        Updated,
        Removed
    }
}
