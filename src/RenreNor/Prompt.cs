/*
 * Shows a modal text-input dialog and returns what the user typed.
 */
using System.Windows.Forms;

namespace RenreNor
{
    public static class Prompt
    {
        public static string Show(string title, string message, string defaultValue)
        {
            using var dialog = new InputDialog(title, message, defaultValue);
            // A cancelled or closed dialog returns the default value unchanged.
            return dialog.ShowDialog() == DialogResult.OK ? dialog.Value : defaultValue;
        }
    }
}
