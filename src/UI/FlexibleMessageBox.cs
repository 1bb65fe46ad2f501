using System.Windows.Forms;

namespace DallaTec.UI
{
    /// <summary>
    /// Shows a message to the user; the text may be long (a changelog link), so it is shown in a
    /// message box owned by the given window.
    /// </summary>
    public static class FlexibleMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
