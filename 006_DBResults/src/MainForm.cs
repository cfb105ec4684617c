using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DBResultsBinary;
using RVFileHandling;
using UtilityClasses;

namespace DBResults
{
    /// <summary>
    /// The main window: a File menu to open results files, the open datasets with their reporting
    /// frequencies, and the parts that show them.
    /// </summary>
    public class MainForm : Form
    {
        private readonly string _startFile;
        private readonly List<DBResultsFile> _datasets = new List<DBResultsFile>();
        private readonly ListBox _datasetList = new ListBox { Dock = DockStyle.Top, Height = 90 };
        private readonly ComboBox _frequencyList = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };

        /// <summary>
        /// The DRB files that the imports wrote.
        /// </summary>
        public List<string> ImportedFiles { get; } = new List<string>();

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

            var left = new Panel { Dock = DockStyle.Left, Width = 420 };
            left.Controls.Add(_frequencyList);
            left.Controls.Add(_datasetList);
            Controls.Add(left);
            Controls.Add(menu);
            MainMenuStrip = menu;

            _datasetList.SelectedIndexChanged += (s, e) => ShowFrequencies();
            _frequencyList.SelectedIndexChanged += (s, e) => ShowFrequency();
            _frequencyList.Format += (s, e) => e.Value = Utils.FrequencyTypeAsLocalisedString((FrequencyType)e.ListItem);
        }

        private DBResultsFile CurrentDataset => _datasetList.SelectedIndex >= 0 ? _datasets[_datasetList.SelectedIndex] : null;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!string.IsNullOrEmpty(_startFile))
            {
                OpenFile(_startFile);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _datasets.ForEach(d => d.Close());
            base.OnFormClosed(e);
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

        /// <summary>
        /// Opens a DRB file, or imports an ESO, EPW, CSV or SQLite file into new DRB files in a new
        /// temporary folder and opens those.
        /// </summary>
        public void OpenFile(string path)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".drb")
            {
                OpenDrb(path);
                return;
            }
            var importer = new Importer { Owner = this };
            var destination = Path.Combine(Disc.CreateNewTempFolder(null), Disc.GetFileNameWithoutExtension(path) + ".drb");
            List<string> written;
            switch (extension)
            {
                case ".eso":
                    written = importer.ImportEso(path, destination);
                    break;
                case ".epw":
                    written = importer.ImportEpw(path, destination);
                    break;
                case ".csv":
                    written = importer.ImportCsv(path, destination);
                    break;
                case ".sql":
                    written = importer.ImportSql(path, destination);
                    break;
                default:
                    Utils.Failed("Unknown results file: " + path);
                    return;
            }
            ImportedFiles.AddRange(written);
            written.ForEach(OpenDrb);
        }

        private void OpenDrb(string path)
        {
            var dataset = new DBResultsFile();
            try
            {
                dataset.InitialiseDRB(path);
            }
            catch (Exception e)
            {
                Utils.Failed(path + ": " + e.Message);
                return;
            }
            _datasets.Add(dataset);
            _datasetList.Items.Add(Path.GetFileName(path));
            _datasetList.SelectedIndex = _datasets.Count - 1;
        }

        private void ShowFrequencies()
        {
            _frequencyList.Items.Clear();
            foreach (var frequency in CurrentDataset?.PossibleRFs ?? new FrequencyType[0])
            {
                _frequencyList.Items.Add(frequency);
            }
            if (_frequencyList.Items.Count > 0)
            {
                _frequencyList.SelectedIndex = 0;
            }
        }

        private void ShowFrequency()
        {
            if (_frequencyList.SelectedItem is FrequencyType frequency)
            {
                CurrentDataset.Frequency = frequency;
            }
        }
    }
}
