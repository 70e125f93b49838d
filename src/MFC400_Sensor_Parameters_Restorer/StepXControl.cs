/*
 * Base of the pages MainForm shows one at a time: MainForm subscribes to StepCompleted, then calls
 * LoadStep, and a page reports its end through RaiseStepCompletedEvent.
 */
using System;
using System.Windows.Forms;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Base class of the wizard pages: the bottom panel with Restart, Next and Cancel, and the
    /// StepCompleted event a page raises when it is done.
    /// </summary>
    public class StepXControl : UserControl
    {
        public event EventHandler StepCompleted;

        protected System.Windows.Forms.Panel BottomPanel;
        /// <summary>
        /// Hidden unless a page shows it.
        /// </summary>
        protected System.Windows.Forms.Button buttonRestart;
        protected System.Windows.Forms.Button buttonNext;
        protected System.Windows.Forms.Button buttonCancel;

        public StepXControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called each time the page is shown.
        /// </summary>
        public virtual void LoadStep()
        {
        }

        /// <summary>
        /// Pages should pass themselves as sender, since MainForm.OnStepCompleted tells the
        /// download page from the others by casting sender to Step8Control.
        /// </summary>
        protected void RaiseStepCompletedEvent(object sender, EventArgs e)
        {
            // With no subscriber the call does nothing.
            if (StepCompleted != null)
                StepCompleted(sender, e);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.buttonRestart = new System.Windows.Forms.Button();
            this.buttonNext = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.buttonRestart);
            this.BottomPanel.Controls.Add(this.buttonNext);
            this.BottomPanel.Controls.Add(this.buttonCancel);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomPanel.Location = new System.Drawing.Point(0, 296);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(456, 40);
            this.BottomPanel.TabIndex = 0;
            // 
            // buttonRestart
            // 
            this.buttonRestart.Location = new System.Drawing.Point(16, 8);
            this.buttonRestart.Name = "buttonRestart";
            this.buttonRestart.Size = new System.Drawing.Size(75, 23);
            this.buttonRestart.TabIndex = 2;
            this.buttonRestart.Text = "&Restart";
            this.buttonRestart.Visible = false;
            // 
            // buttonNext
            // 
            this.buttonNext.Location = new System.Drawing.Point(280, 8);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new System.Drawing.Size(75, 23);
            this.buttonNext.TabIndex = 0;
            this.buttonNext.Text = "&Next >";
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(368, 8);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "&Cancel";
            // 
            // StepXControl
            // 
            this.Controls.Add(this.BottomPanel);
            this.Name = "StepXControl";
            this.Size = new System.Drawing.Size(456, 336);
            this.BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
