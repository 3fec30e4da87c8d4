namespace ReaderUpdater
{
    partial class FormUpdating
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelUpdatingInformation = new System.Windows.Forms.Label();
            this.progressBarUpdating = new System.Windows.Forms.ProgressBar();
            this.ButtonOk = new System.Windows.Forms.Button();
            this.UpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.PanelSirUpdateInfo = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.LinkLabelLanririxSupport = new System.Windows.Forms.LinkLabel();
            this.PanelSirUpdateInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelUpdatingInformation
            // 
            this.labelUpdatingInformation.AutoSize = true;
            this.labelUpdatingInformation.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUpdatingInformation.Location = new System.Drawing.Point(12, 9);
            this.labelUpdatingInformation.Name = "labelUpdatingInformation";
            this.labelUpdatingInformation.Size = new System.Drawing.Size(86, 16);
            this.labelUpdatingInformation.TabIndex = 0;
            this.labelUpdatingInformation.Text = "Please wait...";
            // 
            // progressBarUpdating
            // 
            this.progressBarUpdating.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarUpdating.Location = new System.Drawing.Point(14, 35);
            this.progressBarUpdating.Maximum = 45;
            this.progressBarUpdating.Name = "progressBarUpdating";
            this.progressBarUpdating.Size = new System.Drawing.Size(419, 23);
            this.progressBarUpdating.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBarUpdating.TabIndex = 1;
            // 
            // ButtonOk
            // 
            this.ButtonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonOk.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonOk.Location = new System.Drawing.Point(359, 6);
            this.ButtonOk.Name = "ButtonOk";
            this.ButtonOk.Size = new System.Drawing.Size(75, 23);
            this.ButtonOk.TabIndex = 2;
            this.ButtonOk.Text = "OK";
            this.ButtonOk.UseVisualStyleBackColor = true;
            // 
            // UpdateTimer
            // 
            this.UpdateTimer.Interval = 1000;
            this.UpdateTimer.Tick += new System.EventHandler(this.UpdateTimer_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 16);
            this.label1.TabIndex = 3;
            this.label1.Text = "Warning!";
            // 
            // PanelSirUpdateInfo
            // 
            this.PanelSirUpdateInfo.Controls.Add(this.LinkLabelLanririxSupport);
            this.PanelSirUpdateInfo.Controls.Add(this.label2);
            this.PanelSirUpdateInfo.Controls.Add(this.label1);
            this.PanelSirUpdateInfo.Location = new System.Drawing.Point(15, 64);
            this.PanelSirUpdateInfo.Name = "PanelSirUpdateInfo";
            this.PanelSirUpdateInfo.Size = new System.Drawing.Size(419, 118);
            this.PanelSirUpdateInfo.TabIndex = 4;
            this.PanelSirUpdateInfo.Visible = false;
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(12, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(386, 51);
            this.label2.TabIndex = 5;
            this.label2.Text = "You are using an old version of Simple Lanririx Reader. Please visit Lanririx supp" +
                "ort page and install the latest version to be able to read all cards (you don\'t " +
                "need to install any drivers).";
            // 
            // LinkLabelLanririxSupport
            // 
            this.LinkLabelLanririxSupport.AutoSize = true;
            this.LinkLabelLanririxSupport.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.LinkLabelLanririxSupport.Location = new System.Drawing.Point(13, 92);
            this.LinkLabelLanririxSupport.Name = "LinkLabelLanririxSupport";
            this.LinkLabelLanririxSupport.Size = new System.Drawing.Size(134, 16);
            this.LinkLabelLanririxSupport.TabIndex = 6;
            this.LinkLabelLanririxSupport.TabStop = true;
            this.LinkLabelLanririxSupport.Text = "Lanririx support page";
            this.LinkLabelLanririxSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelLanririxSupport_LinkClicked);
            // 
            // FormUpdating
            // 
            this.AcceptButton = this.ButtonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonOk;
            this.ClientSize = new System.Drawing.Size(446, 67);
            this.ControlBox = false;
            this.Controls.Add(this.PanelSirUpdateInfo);
            this.Controls.Add(this.ButtonOk);
            this.Controls.Add(this.progressBarUpdating);
            this.Controls.Add(this.labelUpdatingInformation);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormUpdating";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Updating...";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormUpdating_FormClosing);
            this.PanelSirUpdateInfo.ResumeLayout(false);
            this.PanelSirUpdateInfo.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelUpdatingInformation;
        private System.Windows.Forms.ProgressBar progressBarUpdating;
        private System.Windows.Forms.Button ButtonOk;
        private System.Windows.Forms.Timer UpdateTimer;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel PanelSirUpdateInfo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.LinkLabel LinkLabelLanririxSupport;
    }
}
