/*
 * A small fixed-size dialog that asks for one line of text. The caller sets Prompt and, if it
 * likes, a starting InputText, shows the form modally and reads InputText back when the result is
 * OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DBResultsGraph
{
    /// <summary>
    /// Asks for one line of text, e.g. a graph name or title.
    /// </summary>
    public class InputDialog : Form
    {
        private readonly Label _promptLabel = new Label();
        private readonly TextBox _inputTextBox = new TextBox();

        public string Prompt
        {
            get => _promptLabel.Text;
            set => _promptLabel.Text = value;
        }

        public string InputText
        {
            get => _inputTextBox.Text;
            set => _inputTextBox.Text = value;
        }

        public InputDialog()
        {
            // Because each button has a DialogResult, clicking it closes the modal dialog with
            // that result and no click handler is needed.
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(136, 64), Size = new Size(75, 23) };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(217, 64), Size = new Size(75, 23) };
            _promptLabel.Location = new Point(12, 9);
            _promptLabel.Size = new Size(280, 20);
            _inputTextBox.Location = new Point(12, 32);
            _inputTextBox.Size = new Size(280, 20);

            ClientSize = new Size(304, 99);
            Controls.AddRange(new Control[] { _promptLabel, _inputTextBox, okButton, cancelButton });
            // These make Enter act as OK and Escape as Cancel, even while the text box has focus.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }
    }
}
