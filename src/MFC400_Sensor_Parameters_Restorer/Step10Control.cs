/*
 * Shows the wizard's final success screen and offers Finish, which exits the application, or
 * Restart. Restart asks the shared Coms instance to close the driver, locks the buttons and then
 * waits. When Coms reports the Unstarted status, the handler unsubscribes itself and raises the
 * step-completed event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Summary description for Step10.
    /// </summary>
    public class Step10Control : StepXControl
    {
        Coms coms;

        /// <summary>
        /// Created once in the constructor so that the same delegate added in buttonRestart_Click
        /// can be removed again in OnConnectionStatusChanged.
        /// </summary>
        EventHandler onConnectionStatusChanged;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox pictureBox1;

        public Step10Control()
        {
            coms = Coms.Instance();

            this.onConnectionStatusChanged = new EventHandler(OnConnectionStatusChanged);

            InitializeComponent();
        }

        public override void LoadStep()
        {
            buttonNext.Enabled = true;
            buttonRestart.Enabled = true;
            this.Cursor = Cursors.Arrow;
            buttonRestart.Focus();
        }

        /// <summary>
        /// Only Unstarted ends the step. GdcDrvClosing and every other status are ignored, so the
        /// step keeps waiting while the driver shuts down.
        /// </summary>
        void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            switch (coms.ConnectionStatus)
            {
                case ConnectionStatus.Unstarted:
                    // Unsubscribing before raising completion stops later status changes from
                    // raising the completed event a second time.
                    coms.ConnectionStatusChanged -= onConnectionStatusChanged;

                    RaiseStepCompletedEvent(this, null);
                    break;

                case ConnectionStatus.GdcDrvClosing:
                    break;
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            onConnectionStatusChanged += onConnectionStatusChanged;

            Application.Exit();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Finish and Restart stay disabled, with the busy cursor, until the status handler ends
        /// the step; nothing in this control turns them back on. The subscription made here is what
        /// lets that later status change reach the handler.
        /// </summary>
        private void buttonRestart_Click(object sender, EventArgs e)
        {
            coms.CloseGdcDrv ();

            buttonNext.Enabled = false;
            buttonRestart.Enabled = false;
            this.Cursor = Cursors.AppStarting;

            coms.ConnectionStatusChanged += onConnectionStatusChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.BottomPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonNext
            // 
            this.buttonNext.Text = "&Finish";
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Enabled = false;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonRestart
            // 
            this.buttonRestart.Enabled = true;
            this.buttonRestart.Visible = true;
            this.buttonRestart.Click += new System.EventHandler(this.buttonRestart_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 104);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(153, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "The download was successful.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.INFO;
            this.pictureBox1.Location = new System.Drawing.Point(32, 104);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // Step10Control
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label1);
            this.Name = "Step10Control";
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.pictureBox1, 0);
            this.Controls.SetChildIndex(this.BottomPanel, 0);
            this.BottomPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
  }
}
