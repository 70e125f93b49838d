using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Jaldeto.BGdcComs;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Reads the backup file, connects to MFC400 and runs the download pages.
    /// </summary>
    public class MainForm : Form
    {
        Coms coms;
        string backupFilePath;
        List<AcyclicTelegram> acyclicRequestList;
        StepXControl currentStep;

        private System.Windows.Forms.Label labelStatus;

        public MainForm(string backupFilePath)
        {
            this.backupFilePath = backupFilePath;

            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            try
            {
                acyclicRequestList = BackupFile.Read(backupFilePath);
            }
            catch (Exception ex)
            {
                string reason = ex is FormatVersionException ? "its format version is not " + BackupFile.FormatVersion
                    : ex is CrcException ? "its CRC does not match its parameters" : ex.Message;
                MessageBox.Show(this, "The backup file cannot be restored: " + reason, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Created here, on the UI thread, so Coms and its adapter post their events to it.
            coms = Coms.Instance();
            coms.ConnectionStatusChanged += OnConnectionStatusChanged;
            coms.CloseFinalCompleted += OnCloseFinalCompleted;
            coms.OpenGdcDrv();
        }

        /// <summary>
        /// Drives the connection while no page shows; a page handles status changes itself.
        /// </summary>
        void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            if (currentStep != null)
                return;

            labelStatus.Text = "Status: " + coms.ConnectionStatus;

            switch (coms.ConnectionStatus)
            {
                case ConnectionStatus.Unstarted:
                    coms.OpenGdcDrv();
                    break;

                case ConnectionStatus.GdcDrvReady:
                    coms.SelectAdapter();
                    break;

                case ConnectionStatus.AdapterSelected:
                    coms.Connect();
                    break;

                case ConnectionStatus.Connected:
                    Step8Control step8 = new Step8Control();
                    step8.AcyclicRequestList = acyclicRequestList;
                    ShowStep(step8);
                    break;
            }
        }

        void OnStepCompleted(object sender, EventArgs e)
        {
            Step8Control step8 = sender as Step8Control;

            if (step8 != null)
            {
                DownloadResult result = step8.DownloadResult;
                bool connected = coms.ConnectionStatus == ConnectionStatus.Connected;
                // A sensor without backplane code ends the download before the backplane stage.
                bool backplaneDone = result.BackplaneDefaultsSetOK ||
                    !result.SetBackplaneDefaultsCompleted && coms.CgNumber[2] == '0' && coms.CgNumber[3] == '1';

                if (connected && result.DownloadObjectsCompleted && result.ObjectsCopiedFailed.Count == 0 &&
                    result.FactoryDefaultsSetOK && backplaneDone)
                    ShowStep(new Step10Control());
                else
                {
                    Step9Control step9 = new Step9Control();
                    step9.DownloadResult = result;
                    ShowStep(step9);
                }
                return;
            }

            ShowStep(null);

            // Connected (Next on the failure page) downloads again, Unstarted (Restart) starts
            // over; after a disconnect the driver is closed first, and Unstarted then starts over.
            if (coms.ConnectionStatus == ConnectionStatus.Connected || coms.ConnectionStatus == ConnectionStatus.Unstarted)
                OnConnectionStatusChanged(this, EventArgs.Empty);
            else
                coms.CloseGdcDrv();
        }

        void ShowStep(StepXControl step)
        {
            if (currentStep != null)
            {
                StepXControl previous = currentStep;
                Controls.Remove(previous);
                // Disposed later, as the page may still be in its own event handler.
                BeginInvoke(new MethodInvoker(previous.Dispose));
            }

            currentStep = step;

            if (step != null)
            {
                step.Dock = DockStyle.Fill;
                step.StepCompleted += OnStepCompleted;
                Controls.Add(step);
                step.BringToFront();
                step.LoadStep();
            }
        }

        /// <summary>
        /// The window closes for good only once an open driver is closed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (coms != null && coms.GdcAdapter.IsGdcDrvOpen)
            {
                e.Cancel = true;

                if (coms.ConnectionStatus != ConnectionStatus.GdcDrvClosingFinal)
                    coms.CloseFinal();
            }
            base.OnFormClosing(e);
        }

        void OnCloseFinalCompleted(object sender, EventArgs e)
        {
            coms.CloseFinalCompleted -= OnCloseFinalCompleted;
            Close();
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(24, 88);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(392, 16);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.Text = "Connecting...";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(456, 336);
            this.Controls.Add(this.labelStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "MFC400 Sensor Parameters Restorer";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
