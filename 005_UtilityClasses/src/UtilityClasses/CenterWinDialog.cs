using System;
using System.Drawing;
using System.Windows.Forms;

namespace UtilityClasses
{
    /// <summary>
    /// Centres the dialogs opened inside its using block on the owner. The owner's message queue
    /// does the work once the dialog's loop runs, so it needs no system hooks; a null owner leaves
    /// the dialogs where they open.
    /// </summary>
    public class CenterWinDialog : IDisposable
    {
        private Form _owner;

        public CenterWinDialog(Form owner)
        {
            _owner = owner;
            if (owner != null && owner.IsHandleCreated)
            {
                owner.BeginInvoke(new MethodInvoker(Center));
            }
        }

        private void Center()
        {
            if (_owner == null)
            {
                return;
            }
            foreach (Form dialog in Application.OpenForms)
            {
                if (dialog != _owner && dialog.Modal)
                {
                    dialog.Location = new Point(_owner.Left + (_owner.Width - dialog.Width) / 2, _owner.Top + (_owner.Height - dialog.Height) / 2);
                }
            }
        }

        public void Dispose()
        {
            _owner = null;
        }
    }
}
