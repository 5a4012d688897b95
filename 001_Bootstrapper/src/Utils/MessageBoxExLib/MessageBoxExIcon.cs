namespace Utils.MessageBoxExLib
{
    /// <summary>
    /// The system icon shown beside the message.
    /// </summary>
    public enum MessageBoxExIcon
    {
        Information,
        Warning,
        Error
    }
}
