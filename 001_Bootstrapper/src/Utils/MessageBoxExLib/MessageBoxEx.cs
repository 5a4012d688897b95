/*
 * Builds and shows a modal Windows Forms dialog. Callers set Caption, Text and Icon, add a preset
 * button set through AddButtons, may mark one word as a link, and then call Show. Show puts the
 * icon and a LinkLabel in one row and the buttons in the next. It wires each button to store its
 * Value and close the form, and returns that value once the dialog closes. The button list and
 * link fields persist between calls, so a second AddButtons call adds to the earlier buttons
 * rather than replacing them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Utils.MessageBoxExLib
{
    /// <summary>
    /// A message box whose text can hold a link. Show returns the Value of the clicked button:
    /// "Ok", "Cancel", "Yes", "No", "Abort", "Retry" or "Ignore".
    /// </summary>
    public class MessageBoxEx
    {
        /// <summary>
        /// Buttons in display order. AddButton appends and nothing clears the list.
        /// </summary>
        private List<MessageBoxExButton> _buttons = new List<MessageBoxExButton>();
        private string _linkText;
        private string _linkUrl;

        public string Caption { get; set; }
        public string Text { get; set; }
        public MessageBoxExIcon Icon { get; set; }

        public void AddButtons(MessageBoxButtons buttons)
        {
            // A value that no case matches adds no buttons; a box with no buttons can only be
            // closed from the title bar, and Show then returns null.
            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    AddButton("OK", "Ok", true);
                    break;
                case MessageBoxButtons.OKCancel:
                    AddButton("OK", "Ok", false);
                    AddButton("Cancel", "Cancel", true);
                    break;
                // Neither Yes nor No is the cancel button, so Escape does nothing and closing the
                // window returns null; AbortRetryIgnore behaves the same way.
                case MessageBoxButtons.YesNo:
                    AddButton("Yes", "Yes", false);
                    AddButton("No", "No", false);
                    break;
                case MessageBoxButtons.YesNoCancel:
                    AddButton("Yes", "Yes", false);
                    AddButton("No", "No", false);
                    AddButton("Cancel", "Cancel", true);
                    break;
                case MessageBoxButtons.RetryCancel:
                    AddButton("Retry", "Retry", false);
                    AddButton("Cancel", "Cancel", true);
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    AddButton("Abort", "Abort", false);
                    AddButton("Retry", "Retry", false);
                    AddButton("Ignore", "Ignore", false);
                    break;
            }
        }

        /// <summary>
        /// The first occurrence of linkText in Text becomes a link that opens linkUrl; text that
        /// does not hold it shows no link.
        /// </summary>
        public void SetWordLink(string linkText, string linkUrl)
        {
            _linkText = linkText;
            _linkUrl = linkUrl;
        }

        /// <summary>
        /// Shows the box modally. Closing it without a button gives the cancel button's value, or
        /// null when it has none.
        /// </summary>
        public string Show()
        {
            string result = null;
            // The using disposes the form and its controls after ShowDialog returns. The answer
            // survives because the click handlers write to the captured local result.
            using (Form form = new Form())
            {
                form.Text = Caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                PictureBox picture = new PictureBox();
                picture.Image = GetSystemIcon().ToBitmap();
                picture.SizeMode = PictureBoxSizeMode.AutoSize;

                LinkLabel label = new LinkLabel();
                label.Text = Text;
                label.AutoSize = true;
                // A height of 0 in MaximumSize means no height limit, so text wider than 420
                // pixels wraps onto more lines instead of widening the dialog.
                label.MaximumSize = new Size(420, 0);
                // LinkLabel treats its whole text as a link by default; this empty area turns that
                // off unless a match is found below.
                label.LinkArea = new LinkArea(0, 0);
                // The result is -1 when no link is set or Text is null, and only the first match
                // counts. Example: Text "See the guide" with link "guide" gives start 8 and length
                // 5.
                int linkStart = string.IsNullOrEmpty(_linkText) || Text == null ? -1 : Text.IndexOf(_linkText);
                if (linkStart >= 0)
                {
                    label.LinkArea = new LinkArea(linkStart, _linkText.Length);
                    // The lambda reads the _linkUrl field when the link is clicked, not when the
                    // box is built.
                    label.LinkClicked += (sender, e) => Process.Start(_linkUrl);
                }

                FlowLayoutPanel messagePanel = new FlowLayoutPanel();
                messagePanel.AutoSize = true;
                messagePanel.WrapContents = false;
                messagePanel.Controls.Add(picture);
                messagePanel.Controls.Add(label);

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
                buttonPanel.AutoSize = true;
                buttonPanel.WrapContents = false;
                // Anchoring to the right of its table cell pushes the button row to the right
                // edge.
                buttonPanel.Anchor = AnchorStyles.Right;
                foreach (MessageBoxExButton button in _buttons)
                {
                    Button control = new Button();
                    control.Text = button.Text;
                    string value = button.Value;
                    // value is a local copy made on each pass, so each handler returns its own
                    // button's value.
                    control.Click += (sender, e) => { result = value; form.Close(); };
                    buttonPanel.Controls.Add(control);
                    if (button.IsCancelButton)
                    {
                        form.CancelButton = control;
                        // This presets the answer to the cancel value, so closing with Escape or
                        // the title bar returns it; a button click overwrites it.
                        result = value;
                    }
                    // The first button added becomes the accept button for Enter: OK for OKCancel,
                    // Yes for YesNo, Retry for RetryCancel.
                    if (form.AcceptButton == null)
                    {
                        form.AcceptButton = control;
                    }
                }

                TableLayoutPanel layout = new TableLayoutPanel();
                layout.AutoSize = true;
                layout.Padding = new Padding(8);
                layout.Controls.Add(messagePanel, 0, 0);
                layout.Controls.Add(buttonPanel, 0, 1);
                form.Controls.Add(layout);

                // This blocks until a button handler or the user closes the form.
                form.ShowDialog();
            }
            return result;
        }

        private void AddButton(string text, string value, bool isCancelButton)
        {
            MessageBoxExButton button = new MessageBoxExButton();
            button.Text = text;
            button.Value = value;
            button.IsCancelButton = isCancelButton;
            _buttons.Add(button);
        }

        /// <summary>
        /// Information, and any value other than Warning or Error, shows the information icon.
        /// </summary>
        private Icon GetSystemIcon()
        {
            switch (Icon)
            {
                case MessageBoxExIcon.Warning:
                    return SystemIcons.Warning;
                case MessageBoxExIcon.Error:
                    return SystemIcons.Error;
                default:
                    return SystemIcons.Information;
            }
        }
    }
}
