/*
 * Modal dialog with a message and a text box that holds the default value; Tamam accepts the text
 * and İptal or closing keeps the caller's default.
 */
using System.Windows.Forms;

namespace RenreNor
{
    public class InputDialog : Form
    {
        private readonly TextBox textBox;

        public InputDialog(string title, string message, string defaultValue)
        {
            Width = 390;
            Height = 165;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            var label = new Label { Left = 12, Top = 15, Width = 350, Text = message };
            textBox = new TextBox { Left = 12, Top = 42, Width = 350, Text = defaultValue };
            var ok = new Button { Text = "Tamam", Left = 205, Top = 78, Width = 75, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "İptal", Left = 287, Top = 78, Width = 75, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { label, textBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The text as typed, which may be blank.
        /// </summary>
        public string Value => textBox.Text;
    }
}
