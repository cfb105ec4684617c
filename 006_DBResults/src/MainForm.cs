using System;
using System.Windows.Forms;

namespace DBResults
{
    /// <summary>
    /// The main window: a File menu to open results files, and the parts that show them.
    /// </summary>
    public class MainForm : Form
    {
        private readonly string _startFile;

        public MainForm(string startFile)
        {
            _startFile = startFile;
            Text = "DBResults";
            Width = 1100;
            Height = 700;
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenFromDialog());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.Add(file);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!string.IsNullOrEmpty(_startFile))
            {
                OpenFile(_startFile);
            }
        }

        private void OpenFromDialog()
        {
            using (var dialog = new OpenFileDialog { Filter = "Results files|*.drb;*.eso;*.epw;*.csv;*.sql|All files|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenFile(dialog.FileName);
                }
            }
        }

        public void OpenFile(string path)
        {
        }
    }
}
