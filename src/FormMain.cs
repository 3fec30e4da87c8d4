/*
 * Shows a fixed-size dialog that starts a reader firmware update. Start reads the chosen baud
 * rate, and also the selected serial port when emergency mode is checked. It then opens
 * FormUpdating modally, passing flags taken from the Control and Shift keys held at click time,
 * and closes itself if that dialog returns OK. The emergency-mode checkbox shows or hides the port
 * controls and switches the form between its recorded normal height and a fixed taller one. From
 * Load onward a timer copies new log text into a hidden log box, which a Control+right
 * double-click on the picture reveals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using ReaderUpdater.Properties;

namespace ReaderUpdater
{
    public class FormMain : Form
    {
        private const string VersionDate = "2013-11-19";
        /// <summary>
        /// Form height while emergency mode is checked, so the port row and reconnect label come
        /// into view.
        /// </summary>
        private const int EmergencyModeHeight = 159;
        private Timer timerLog;
        private TextBox textBoxLog;
        private Button buttonStartUpdate;
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.buttonStartUpdate = new System.Windows.Forms.Button();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.timerLog = new System.Windows.Forms.Timer(this.components);
            this.CheckBoxUseEmergencyMode = new System.Windows.Forms.CheckBox();
            this.ComboBoxBaudRate = new System.Windows.Forms.ComboBox();
            this.labelComPort = new System.Windows.Forms.Label();
            this.pictureBoxReader = new System.Windows.Forms.PictureBox();
            this.ComboBoxPorts = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.LabelReconnectInfo = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxReader)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonStartUpdate
            // 
            this.buttonStartUpdate.Location = new System.Drawing.Point(405, 12);
            this.buttonStartUpdate.Name = "buttonStartUpdate";
            this.buttonStartUpdate.Size = new System.Drawing.Size(75, 23);
            this.buttonStartUpdate.TabIndex = 0;
            this.buttonStartUpdate.Text = "&Start";
            this.buttonStartUpdate.UseVisualStyleBackColor = true;
            this.buttonStartUpdate.Click += new System.EventHandler(this.buttonStartUpdate_Click);
            // 
            // textBoxLog
            // 
            this.textBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxLog.Location = new System.Drawing.Point(15, 122);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxLog.Size = new System.Drawing.Size(475, 0);
            this.textBoxLog.TabIndex = 5;
            this.textBoxLog.Visible = false;
            this.textBoxLog.WordWrap = false;
            // 
            // timerLog
            // 
            this.timerLog.Interval = 500;
            this.timerLog.Tick += new System.EventHandler(this.timerLog_Tick);
            // 
            // CheckBoxUseEmergencyMode
            // 
            this.CheckBoxUseEmergencyMode.AutoSize = true;
            this.CheckBoxUseEmergencyMode.Location = new System.Drawing.Point(76, 61);
            this.CheckBoxUseEmergencyMode.Name = "CheckBoxUseEmergencyMode";
            this.CheckBoxUseEmergencyMode.Size = new System.Drawing.Size(129, 17);
            this.CheckBoxUseEmergencyMode.TabIndex = 1;
            this.CheckBoxUseEmergencyMode.Text = "Use emergency mode";
            this.CheckBoxUseEmergencyMode.UseVisualStyleBackColor = true;
            this.CheckBoxUseEmergencyMode.CheckedChanged += new System.EventHandler(this.checkBoxEditPortSettings_CheckedChanged);
            // 
            // ComboBoxBaudRate
            // 
            this.ComboBoxBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ComboBoxBaudRate.FormattingEnabled = true;
            this.ComboBoxBaudRate.Items.AddRange(new object[] {
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.ComboBoxBaudRate.Location = new System.Drawing.Point(188, 84);
            this.ComboBoxBaudRate.Name = "ComboBoxBaudRate";
            this.ComboBoxBaudRate.Size = new System.Drawing.Size(80, 21);
            this.ComboBoxBaudRate.TabIndex = 4;
            // 
            // labelComPort
            // 
            this.labelComPort.AutoSize = true;
            this.labelComPort.Location = new System.Drawing.Point(72, 88);
            this.labelComPort.Name = "labelComPort";
            this.labelComPort.Size = new System.Drawing.Size(29, 13);
            this.labelComPort.TabIndex = 2;
            this.labelComPort.Text = "Port:";
            // 
            // pictureBoxReader
            // 
            this.pictureBoxReader.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxReader.Image = global::ReaderUpdater.Properties.Resources.reader;
            this.pictureBoxReader.Location = new System.Drawing.Point(12, 13);
            this.pictureBoxReader.Name = "pictureBoxReader";
            this.pictureBoxReader.Size = new System.Drawing.Size(52, 52);
            this.pictureBoxReader.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBoxReader.TabIndex = 7;
            this.pictureBoxReader.TabStop = false;
            this.pictureBoxReader.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.pictureBoxReader_MouseDoubleClick);
            // 
            // ComboBoxPorts
            // 
            this.ComboBoxPorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ComboBoxPorts.FormattingEnabled = true;
            this.ComboBoxPorts.Location = new System.Drawing.Point(104, 84);
            this.ComboBoxPorts.Name = "ComboBoxPorts";
            this.ComboBoxPorts.Size = new System.Drawing.Size(78, 21);
            this.ComboBoxPorts.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(73, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(316, 46);
            this.label1.TabIndex = 8;
            this.label1.Text = "This application will update your reader with a new firmware. This is necessary t" +
                "o read some cards. Please don\'t use the reader or computer during the update. The" +
                " update will take about 1 minute.";
            // 
            // LabelReconnectInfo
            // 
            this.LabelReconnectInfo.Location = new System.Drawing.Point(72, 108);
            this.LabelReconnectInfo.Name = "LabelReconnectInfo";
            this.LabelReconnectInfo.Size = new System.Drawing.Size(270, 21);
            this.LabelReconnectInfo.TabIndex = 9;
            this.LabelReconnectInfo.Text = "Please reconnect your reader before you press start.";
            // 
            // FormMain
            // 
            this.AcceptButton = this.buttonStartUpdate;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(498, 84);
            this.Controls.Add(this.LabelReconnectInfo);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ComboBoxPorts);
            this.Controls.Add(this.pictureBoxReader);
            this.Controls.Add(this.labelComPort);
            this.Controls.Add(this.ComboBoxBaudRate);
            this.Controls.Add(this.CheckBoxUseEmergencyMode);
            this.Controls.Add(this.textBoxLog);
            this.Controls.Add(this.buttonStartUpdate);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Reader Updater";
            this.Load += new System.EventHandler(this.FormMain_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxReader)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private CheckBox CheckBoxUseEmergencyMode;
        private ComboBox ComboBoxBaudRate;
        /// <summary>
        /// Taken at the end of the constructor, before any height switch, and restored whenever
        /// emergency mode is unchecked.
        /// </summary>
        private int NormalHeight;
        private Label labelComPort;
        private PictureBox pictureBoxReader;
        private ComboBox ComboBoxPorts;
        private Label label1;
        private Label LabelReconnectInfo;

        public FormMain()
        {
            InitializeComponent();

            string[] ports = SerialPort.GetPortNames();
            // Index 1 is "19200" in the list filled by InitializeComponent.
            this.ComboBoxBaudRate.SelectedIndex = 1;

            if (ports != null && ports.Length > 0)
            {
                foreach (string port in ports)
                {
                    this.ComboBoxPorts.Items.Add( port );
                }

                this.ComboBoxPorts.SelectedIndex = 0;
                // Leaves the last name in GetPortNames order selected.
                this.ComboBoxPorts.SelectedIndex = this.ComboBoxPorts.Items.Count - 1;
            }
            else
            {
                // With no ports the checkbox can never be checked, so the start handler never
                // reads the empty port list's SelectedItem.
                this.CheckBoxUseEmergencyMode.Checked = false;
                this.CheckBoxUseEmergencyMode.Enabled = false;
            }

            // The checkbox starts unchecked, so this hides the port controls before the height is
            // recorded.
            UpdateComboBoxes();

            this.NormalHeight = this.Height;
        }

        private void buttonStartUpdate_Click(object sender, EventArgs e)
        {
            // The list is DropDownList and given an index in the constructor, so SelectedItem is
            // always one of the numeric strings.
            int baudRate = int.Parse(this.ComboBoxBaudRate.SelectedItem.ToString());
            string port = null;

            if (this.CheckBoxUseEmergencyMode.Checked)
            {
                port = this.ComboBoxPorts.SelectedItem.ToString();
            }

            // Keys are sampled when Start fires, whether by click or by Enter through
            // AcceptButton; Control and Shift can both be held.
            bool useIr = (Control.ModifierKeys & Keys.Control) != 0;
            bool useFast = (Control.ModifierKeys & Keys.Shift) != 0;

            FormUpdating formUpdating = new FormUpdating( port, baudRate, useIr, useFast );
            if (formUpdating.ShowDialog() == DialogResult.OK)
            {
                this.Close();
            }
        }

        private void timerLog_Tick(object sender, EventArgs e)
        {
            this.textBoxLog.AppendText(Log.GetNewLogTexts());
        }

        private void checkBoxEditPortSettings_CheckedChanged(object sender, EventArgs e)
        {
            UpdateComboBoxes();

            if (this.CheckBoxUseEmergencyMode.Checked)
            {
                this.Height = EmergencyModeHeight;
            }
            else
            {
                this.Height = this.NormalHeight;
            }
        }

        private void UpdateComboBoxes()
        {
            // The chained assignment gives all four controls the checkbox's state in one step.
            this.LabelReconnectInfo.Visible = this.labelComPort.Visible = this.ComboBoxPorts.Visible = this.ComboBoxBaudRate.Visible = this.CheckBoxUseEmergencyMode.Checked;
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            this.timerLog.Start();
            // Runs once per Load, adding the version constant to the title.
            this.Text += (" " + VersionDate);
        }

        private void pictureBoxReader_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // A plain double-click, or one with another button, does nothing.
            if (e.Button == MouseButtons.Right && (Control.ModifierKeys & Keys.Control) != 0)
            {
                this.FormBorderStyle = FormBorderStyle.Sizable;
                // Shown before the window grows, so that its anchors stretch it with the window.
                this.textBoxLog.Visible = true;
                this.Height = 500;
            }
        }
    }
}
