/*
 * Holds the data for one custom message-box button: the shown text, a separate value string,
 * optional help text and a cancel flag. Each property only reads or writes its backing field.
 */
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Utils.MessageBoxExLib
{
    [ComVisible(true)]
    public class MessageBoxExButton
    {
        private string _text;
        
        private string _value;

        private string _helpText;

        private bool _isCancelButton;

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        /// <summary>
        /// Kept apart from Text, so the displayed caption can change without changing this string.
        /// </summary>
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string HelpText
        {
            get { return _helpText; }
            set { _helpText = value; }
        }

        public bool IsCancelButton
        {
            get { return _isCancelButton; }
            set { _isCancelButton = value; }
        }
    }
}
