/*
 * Runs a file import on a BackgroundWorker while the calling thread shows a progress dialog and
 * keeps pumping messages until the work ends or is cancelled. Each Import* entry point pairs one
 * reader's Load and ConvertToDRB methods into an ImportMethods and hands it to ImportFile. On the
 * worker, DoImport calls Load, then Convert, then writes each returned DRB file and records the
 * written paths in _newFiles. The flags _cancelled and _complete are shared between the UI
 * handlers and the worker, and each stage checks them. A worker error clears the result list and
 * is shown as a localised message box.
 */
using DBUtil;
using RVFileHandling.Dialogs;
using UtilityClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RVFileHandling
{
    /// <summary>
    /// Binds one source format's two import stages so ImportFile can run any reader the same way.
    /// </summary>
    internal class ImportMethods
    {
        /// <summary>
        /// Receives the worker for progress and cancellation plus the source path, and fills the
        /// reader's own state for Convert to use.
        /// </summary>
        internal Action<BackgroundWorker, string> Load { get; set; }
        /// <summary>
        /// Builds DRB files from the state Load left behind, so it must run after Load on the same
        /// reader instance.
        /// </summary>
        internal Func<BackgroundWorker, List<DRB.DRBFile>> Convert { get; set; }
    }

    internal class Importer
    {
        /// <summary>
        /// These three values split the 0–100 progress bar. Load reports 0 to 40, conversion
        /// reports 40 to 80, and the last 20 is left for the DRB write stage.
        /// </summary>
        internal const int ProgressLoadPercentage = 40;
        internal const int ProgressConvertPercentage = 40;
        internal const int ProgressDrbWritePercentage = 20;

        /// <summary>
        /// Created anew by each ImportFile call and shared with the progress and cancel handlers.
        /// </summary>
        private LoadProgress _progressDlg;
        private BackgroundWorker _importWorker;

        private string _sourceFile;
        private string _destFile;
        /// <summary>
        /// Paths actually written. It is rebuilt on the worker, and the caller reads it only after
        /// the wait loop ends.
        /// </summary>
        private List<string> _newFiles;

        /// <summary>
        /// Set on the UI thread by the cancel button and polled by DoImport between stages, so a
        /// cancel takes effect at the next check.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Set by DoImport after all writes succeed and again by OnWorkerCompleted. Either one ends
        /// the wait loop.
        /// </summary>
        private bool _complete;

        /// <summary>
        /// Static start time of the current import, set when DoImport begins. The reader classes
        /// subtract it in their log lines to show elapsed time.
        /// </summary>
        internal static DateTime TimeStampStart;

        public Form Owner { get; set; }

        /// <summary>
        /// Blocks the caller until the import finishes while keeping the UI responsive. It returns
        /// the written file paths, or an empty list when the user cancelled.
        /// </summary>
        List<string> ImportFile(string sourceFile, string destFile, ImportMethods methods)
        {
            try
            {
                // Application.OpenForms[0] requires at least one open form. Otherwise the
                // exception lands in the catch below and is only logged.
                _progressDlg = new LoadProgress(Application.OpenForms[0]);
                _progressDlg.SetFileName(sourceFile);
                _progressDlg.Show();

                _sourceFile = sourceFile;
                _destFile = destFile;
                _cancelled = false;
                _complete = false;
                _newFiles = new List<string>();

                _progressDlg.CancelClicked += OnCancelClicked;

                _importWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

                _importWorker.DoWork += DoImport;
                _importWorker.ProgressChanged += OnImportProgressChanged;
                _importWorker.RunWorkerCompleted += OnWorkerCompleted;
                // The ImportMethods instance travels to DoImport as DoWorkEventArgs.Argument.
                _importWorker.RunWorkerAsync(methods);

                // Polls every 100 ms. Application.DoEvents lets the dialog repaint, handle the
                // cancel click and run the worker's progress and completion callbacks. The loop
                // leaves as soon as cancel is clicked, without waiting for the worker to stop.
                while (!_complete && !_cancelled && _importWorker.IsBusy)
                {
                    System.Threading.Thread.Sleep(100);
                    Application.DoEvents();
                }

                // Forces the bar to full just before the dialog closes, whatever the last reported
                // value was.
                _progressDlg.SetProgress(100);
                _progressDlg.Close();
            }
            catch (Exception e)
            {
                // Only failures on this thread reach here. Exceptions thrown inside DoImport
                // arrive instead as e.Error in OnWorkerCompleted.
                Log.Add($"Import failed: {e}");
            }
            // A cancelled import always yields an empty list, even if some files were already
            // written.
            return _cancelled ? new List<string>() : _newFiles;
        }

        /// <summary>
        /// Runs once the worker ends, whether it finished, returned early on cancel, or threw. It
        /// marks the import complete and, on error, clears the results and explains the failure.
        /// </summary>
        private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.Add($"File import: Total time {DateTime.Now - TimeStampStart}");
            _complete = true;

            if (e.Error == null)
            {
                return;
            }
            // After a worker error, no path is reported back as produced.
            _newFiles.Clear();

            // The message box is shown inside a CenterWinDialog scope tied to Owner, which is
            // disposed once the box closes.
            using (new CenterWinDialog(Owner))
            {
                string msg;

                // Matches the exception message text exactly. Any other wording falls through to
                // the generic branches.
                if (e.Error.Message.Equals("Load incomplete"))
                {
                    msg = LocalisedText.Current["14000", "RV"] + "\r\n\r\n" +
                          LocalisedText.Current["14001", "RV"] + " 'End of Data' " + LocalisedText.Current["14002", "RV"];
                }
                else if (e.Error is IOException)
                {
                    // The list starts empty, so if the lock lookup throws, the message is still
                    // built, just without process names.
                    var processes = new List<System.Diagnostics.Process>();
                    try
                    {
                        // An IOException may mean another program holds the source file, so the
                        // processes locking it are listed in the message.
                        processes = RestartManager.GetProcessesLockingFile(_sourceFile);
                    }
                    catch (Exception _e)
                    {
                        Log.Add($"Cannot GetProcessesLockingFile {_sourceFile} : {_e}");
                    }

                    msg = LocalisedText.Current["14004", "RV"] + "\r\n\r\n" + e.Error.Message + "\r\n";
                    if (processes.Count > 0)
                    {
                        // Adds a blank separator only when at least one process name follows.
                        msg += "\r\n";
                    }
                    foreach (var process in processes)
                    {
                        // MainModule can throw for protected or already exited processes; such a
                        // process is left out of the message.
                        try
                        {
                            msg += process?.MainModule?.ModuleName + "\r\n";
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The same closing text ends both the IOException message and the generic
                    // message.
                    msg += "\r\n" + LocalisedText.Current["14005", "RV"];
                }
                else
                {
                    msg = LocalisedText.Current["14004", "RV"] + "\r\n\r\n" + e.Error.Message + "\r\n";
                    msg += "\r\n" + LocalisedText.Current["14005", "RV"];
                }

                // Shown modally over Owner, so this handler does not return until the user
                // dismisses the box.
                MessageBox.Show(Owner, msg, LocalisedText.Current["14003", "RV"], MessageBoxButtons.OK, MessageBoxIcon.Error);

                Log.Add($"Import error: {e.Error}");
            }

        }

        private void OnImportProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is null when a report carries no string, and that null is passed on to
            // SetStatus.
            _progressDlg.SetStatus(e.UserState as string);
            _progressDlg.SetProgress(e.ProgressPercentage);
        }

        /// <summary>
        /// Raises the worker's CancellationPending, which the readers poll, and sets _cancelled,
        /// which DoImport and the wait loop poll.
        /// </summary>
        private void OnCancelClicked(object sender, EventArgs args)
        {
            _importWorker.CancelAsync();
            _cancelled = true;
        }

        /// <summary>
        /// Worker-thread body. It takes the import through load, convert and write, checking
        /// _cancelled after each stage. If the argument is not an ImportMethods, nothing runs, and
        /// the wait loop ends when the worker stops being busy.
        /// </summary>
        private void DoImport(object sender, DoWorkEventArgs e)
        {
            TimeStampStart = DateTime.Now;
            // Replaces the list ImportFile created, so only paths from this run are collected.
            _newFiles = new List<string>();
            if (e.Argument is ImportMethods methods)
            {
                methods.Load(_importWorker, _sourceFile);

                if (_cancelled)
                {
                    _newFiles.Clear();
                    return;
                }

                var drbFiles = methods.Convert(_importWorker);

                if (_cancelled)
                {
                    _newFiles.Clear();
                    return;
                }

                // A single DRB file is written under the destination name unchanged.
                if (drbFiles.Count == 1)
                {
                    Log.Add($"Before DRB Write ({_destFile}) - {DateTime.Now - TimeStampStart}");
                    drbFiles[0].Write(_importWorker, _destFile);
                    Log.Add($"After DRB Write - {DateTime.Now - TimeStampStart}");

                    if (!_cancelled)
                    {
                        _newFiles.Add(_destFile);
                    }
                }

                else
                {
                    // With zero files this loop does nothing and the import completes with an
                    // empty list. With two or more, each file name gets its environment appended.
                    foreach (var drbFile in drbFiles)
                    {
                        var pathPart = Path.GetDirectoryName(_destFile);
                        // For example, destination "C:\out\run.drb" with environment "A:B" becomes
                        // "C:\out\run (A to B).drb". Replacing ":" and "=>" keeps the environment
                        // text usable inside a Windows file name.
                        var filePart = Path.GetFileNameWithoutExtension(_destFile) +
                                       " (" + drbFile.Environment.Replace("=>", " to ").Replace(":", " to ") +
                                       ")" + Path.GetExtension(_destFile);
                        // GetDirectoryName returns null for a root or empty path. In that case the
                        // bare file name is used.
                        var newFilePath = pathPart != null ? Path.Combine(pathPart, filePart) : filePart;

                        Log.Add($"Before DRB Write ({newFilePath}) - {DateTime.Now - TimeStampStart}");
                        drbFile.Write(_importWorker, newFilePath);
                        Log.Add($"After DRB Write - {DateTime.Now - TimeStampStart}");

                        // A cancel during any write discards every path gathered so far, including
                        // files written before it.
                        if(_cancelled)
                        {
                            _newFiles.Clear();
                            break;
                        }

                        _newFiles.Add(newFilePath);
                    }
                }
                if(!_cancelled)
                {
                    // Marks success only when no cancel was seen, which lets the wait loop end
                    // before the completion event arrives.
                    _complete = true;
                }
            }
        }

        /// <summary>
        /// Each Import* method builds a fresh reader, so no per-file state carries over between
        /// imports. It binds that reader's Load and ConvertToDRB as delegates and blocks in
        /// ImportFile until done.
        /// </summary>
        internal List<string> ImportEso(string sourceFile, string destFile)
        {
            var esoFile = new ESO.ESOFile();

            var methods = new ImportMethods
            {
                Load = esoFile.Load, Convert = esoFile.ConvertToDRB
            };

            return ImportFile(sourceFile, destFile, methods);
        }

        internal List<string> ImportEpw(string sourceFile, string destFile)
        {
            var epwFile = new EPW.EPWFile();

            var methods = new ImportMethods
            {
                Load = epwFile.Load,
                Convert = epwFile.ConvertToDRB
            };

            return ImportFile(sourceFile, destFile, methods);
        }

        internal List<string> ImportCsv(string sourceFile, string destFile)
        {
            var csvFile = new CSV.CSVFile();

            var methods = new ImportMethods
            {
                Load = csvFile.Load,
                Convert = csvFile.ConvertToDRB
            };

            return ImportFile(sourceFile, destFile, methods);
        }

        /// <summary>
        /// SQLFile.Load opens the database file itself and fills an in-memory model. ConvertToDRB
        /// then turns that model into one DRB file per environment period.
        /// </summary>
        internal List<string> ImportSql(string sourceFile, string destFile)
        {
            var sqlFile = new SQL.SQLFile();

            var methods = new ImportMethods
            {
                Load = sqlFile.Load,
                Convert = sqlFile.ConvertToDRB
            };

            return ImportFile(sourceFile, destFile, methods);
        }
    }
}
