namespace Utils.MessageBoxExLib
{
    /// <summary>
    /// Hands out message boxes. Callers pass no name, so every call gives a new box.
    /// </summary>
    public class MessageBoxExManager
    {
        public static MessageBoxEx CreateMessageBox(string name)
        {
            return new MessageBoxEx();
        }
    }
}
