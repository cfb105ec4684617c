/*
 * Progress window centred on its owner form, showing a file name, a status line and a percentage
 * bar. Cancel does nothing itself; it only raises CancelClicked for the owner to act on.
 */
using System;
using System.Windows.Forms;

namespace RVFileHandling.Dialogs
{
  internal partial class LoadProgress : Form
  {
    public delegate void CancelClickedEvent(object sender, EventArgs args);

    public event CancelClickedEvent CancelClicked;

    internal LoadProgress(Form parent)
    {
      InitializeComponent();
      Owner = parent;
      CenterToParent();
    }

    internal void SetFileName(string fn)
    {
      label1.Text = fn;
    }

    internal void SetStatus(string text)
    {
      // Null or unchanged text is ignored; Refresh repaints at once instead of waiting for the
      // message loop.
      if (text != null && label2.Text.Equals(text) == false)
      {
        label2.Text = text;
        label2.Refresh();
      }
    }

    internal void SetProgress(int percent)
    {
      // Only update whenever the percentage changes
      if (progressBar1.Value != percent)
      {
        // The bar keeps its default 0 to 100 range, so any other value makes ProgressBar throw
        // ArgumentOutOfRangeException.
        progressBar1.Value = percent;
        LabelPercentage.Text = $"{percent}%";
        LabelPercentage.Refresh();
        progressBar1.Refresh();
      }
    }

    private void OnButtonCancelClicked(object sender, EventArgs e)
    {
      CancelClicked?.Invoke(sender, e);
    }
  }
}
