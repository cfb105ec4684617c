namespace RVFileHandling.Dialogs
{
  internal partial class LoadProgress
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ProgressBar progressBar1;
    private System.Windows.Forms.Button ButtonCancel;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label LabelPercentage;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.label1 = new System.Windows.Forms.Label();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.ButtonCancel = new System.Windows.Forms.Button();
      this.label2 = new System.Windows.Forms.Label();
      this.LabelPercentage = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 21);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(35, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "label1";
      // 
      // progressBar1
      // 
      this.progressBar1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.progressBar1.Location = new System.Drawing.Point(12, 74);
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(538, 32);
      this.progressBar1.Step = 1;
      this.progressBar1.TabIndex = 1;
      // 
      // ButtonCancel
      // 
      this.ButtonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
      this.ButtonCancel.Location = new System.Drawing.Point(229, 136);
      this.ButtonCancel.Name = "ButtonCancel";
      this.ButtonCancel.Size = new System.Drawing.Size(102, 31);
      this.ButtonCancel.TabIndex = 2;
      this.ButtonCancel.Text = "Cancel";
      this.ButtonCancel.UseVisualStyleBackColor = true;
      this.ButtonCancel.Click += new System.EventHandler(this.OnButtonCancelClicked);
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(15, 44);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(535, 19);
      this.label2.TabIndex = 3;
      this.label2.Text = "label2";
      // 
      // LabelPercentage
      // 
      this.LabelPercentage.AutoSize = true;
      this.LabelPercentage.Location = new System.Drawing.Point(515, 109);
      this.LabelPercentage.Name = "LabelPercentage";
      this.LabelPercentage.Size = new System.Drawing.Size(21, 13);
      this.LabelPercentage.TabIndex = 4;
      this.LabelPercentage.Text = "0%";
      // 
      // LoadProgress
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(563, 179);
      this.ControlBox = false;
      this.Controls.Add(this.LabelPercentage);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.ButtonCancel);
      this.Controls.Add(this.progressBar1);
      this.Controls.Add(this.label1);
      this.Name = "LoadProgress";
      this.Text = "Loading...";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
