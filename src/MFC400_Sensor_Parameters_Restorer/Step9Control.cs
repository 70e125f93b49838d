/*
 * Shows the outcome of a failed or partial download as three status lines, each marked with the OK
 * or Critical image according to the DownloadResult handed in through the property. It offers Next
 * to try the download again, or Restart to close the driver. Once loaded, it listens to the shared
 * Coms connection status and ends the step when the connection drops or returns to Unstarted.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace MFC400_Sensor_Parameters_Restorer
{
	/// <summary>
	/// Summary description for Step9.
	/// </summary>
	public class Step9Control : StepXControl
	{
        Coms coms;

        /// <summary>
        /// Must be set through DownloadResult before LoadStep, which reads it without a null check.
        /// </summary>
        DownloadResult downloadResult;

        EventHandler onConnectionStatusChanged;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Label label_StoreAsDefault;
        private System.Windows.Forms.Label label_DownloadBinFile;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label_StoreAsBackplaneDefault;

        public DownloadResult DownloadResult
        {
            get
            {
                return downloadResult;
            }
            set
            {
                downloadResult = value;
            }
        }

		public Step9Control()
		{
            InitializeComponent();          

            coms = Coms.Instance();

            onConnectionStatusChanged = new EventHandler(OnConnectionStatusChanged);
		}

        /// <summary>
        /// Image index 1 is the image keyed OK.bmp and index 0 is Critical.bmp, as set up in the
        /// image list built in InitializeComponent. The download line counts as OK only when the
        /// transfer finished and no telegram failed; for example, 40 sent with 1 failure shows
        /// Critical.
        /// </summary>
        public override void LoadStep()
        {
            if (downloadResult.DownloadObjectsCompleted && downloadResult.ObjectsCopiedFailed.Count == 0)
                this.label_DownloadBinFile.ImageIndex = 1;
            else
                this.label_DownloadBinFile.ImageIndex = 0;

            if (downloadResult.FactoryDefaultsSetOK)
                this.label_StoreAsDefault.ImageIndex = 1;
            else
                this.label_StoreAsDefault.ImageIndex = 0;

            if (downloadResult.BackplaneDefaultsSetOK)
                this.label_StoreAsBackplaneDefault.ImageIndex = 1;
            else
                this.label_StoreAsBackplaneDefault.ImageIndex = 0;

            // Subscribed here and removed by whichever ends the step first, Next or the status
            // handler.
            coms.ConnectionStatusChanged += onConnectionStatusChanged;

            buttonNext.Enabled = true;
            buttonRestart.Enabled = true;
            this.Cursor = Cursors.Arrow;
            buttonRestart.Focus();
        }

        /// <summary>
        /// Unstarted, GdcDisconnected and UsbDisconnected end the step. WarmStarting, GdcDrvClosing
        /// and any other status leave it waiting.
        /// </summary>
        void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            switch (coms.ConnectionStatus)
            {
                case ConnectionStatus.Unstarted:
                case ConnectionStatus.GdcDisconnected:
                case ConnectionStatus.UsbDisconnected:
                    coms.ConnectionStatusChanged -= onConnectionStatusChanged;

                    RaiseStepCompletedEvent(this, null);
                    break;

                case ConnectionStatus.WarmStarting:
                    break;

                case ConnectionStatus.GdcDrvClosing:
                    break;
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            coms.ConnectionStatusChanged -= onConnectionStatusChanged;
            RaiseStepCompletedEvent(this, null);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Application.Exit ();
        }

        /// <summary>
        /// Does not end the step itself. That is left to OnConnectionStatusChanged, still
        /// subscribed from LoadStep, once Coms reports one of the ending statuses.
        /// </summary>
        private void buttonRestart_Click(object sender, EventArgs e)
        {
            buttonNext.Enabled = false;
            buttonRestart.Enabled = false;

            this.Cursor = Cursors.AppStarting;
            coms.CloseGdcDrv();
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
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Step9Control));
      this.imageList1 = new System.Windows.Forms.ImageList(this.components);
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.label_StoreAsDefault = new System.Windows.Forms.Label();
      this.label_DownloadBinFile = new System.Windows.Forms.Label();
      this.label_StoreAsBackplaneDefault = new System.Windows.Forms.Label();
      this.BottomPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // buttonNext
      // 
      this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
      // 
      // buttonCancel
      // 
      this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
      // 
      // buttonRestart
      // 
      this.buttonRestart.Enabled = true;
      this.buttonRestart.Visible = true;
      this.buttonRestart.Click += new System.EventHandler(this.buttonRestart_Click);
      // 
      // imageList1
      // 
      this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
      this.imageList1.TransparentColor = System.Drawing.Color.Fuchsia;
      this.imageList1.Images.SetKeyName(0, "Critical.bmp");
      this.imageList1.Images.SetKeyName(1, "OK.bmp");
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(24, 40);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(193, 13);
      this.label1.TabIndex = 1;
      this.label1.Text = "The download procedure failed, details:";
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(24, 256);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(180, 13);
      this.label2.TabIndex = 18;
      this.label2.Text = "Click Next to try the download again.";
      // 
      // label_StoreAsDefault
      // 
      this.label_StoreAsDefault.AllowDrop = true;
      this.label_StoreAsDefault.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
      this.label_StoreAsDefault.ImageKey = "OK.bmp";
      this.label_StoreAsDefault.ImageList = this.imageList1;
      this.label_StoreAsDefault.Location = new System.Drawing.Point(80, 113);
      this.label_StoreAsDefault.Name = "label_StoreAsDefault";
      this.label_StoreAsDefault.Size = new System.Drawing.Size(264, 23);
      this.label_StoreAsDefault.TabIndex = 13;
      this.label_StoreAsDefault.Text = "Store Data as Factory Defaults";
      this.label_StoreAsDefault.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // label_DownloadBinFile
      // 
      this.label_DownloadBinFile.AllowDrop = true;
      this.label_DownloadBinFile.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
      this.label_DownloadBinFile.ImageKey = "OK.bmp";
      this.label_DownloadBinFile.ImageList = this.imageList1;
      this.label_DownloadBinFile.Location = new System.Drawing.Point(80, 89);
      this.label_DownloadBinFile.Name = "label_DownloadBinFile";
      this.label_DownloadBinFile.Size = new System.Drawing.Size(264, 23);
      this.label_DownloadBinFile.TabIndex = 12;
      this.label_DownloadBinFile.Text = "Download Factory Bin File";
      this.label_DownloadBinFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // label_StoreAsBackplaneDefault
      // 
      this.label_StoreAsBackplaneDefault.AllowDrop = true;
      this.label_StoreAsBackplaneDefault.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
      this.label_StoreAsBackplaneDefault.ImageKey = "OK.bmp";
      this.label_StoreAsBackplaneDefault.ImageList = this.imageList1;
      this.label_StoreAsBackplaneDefault.Location = new System.Drawing.Point(80, 137);
      this.label_StoreAsBackplaneDefault.Name = "label_StoreAsBackplaneDefault";
      this.label_StoreAsBackplaneDefault.Size = new System.Drawing.Size(264, 23);
      this.label_StoreAsBackplaneDefault.TabIndex = 19;
      this.label_StoreAsBackplaneDefault.Text = "Store Data as Backplane Defaults";
      this.label_StoreAsBackplaneDefault.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // Step9Control
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.Controls.Add(this.label_StoreAsBackplaneDefault);
      this.Controls.Add(this.label_StoreAsDefault);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.label_DownloadBinFile);
      this.Controls.Add(this.label1);
      this.Name = "Step9Control";
      this.Controls.SetChildIndex(this.label1, 0);
      this.Controls.SetChildIndex(this.label_DownloadBinFile, 0);
      this.Controls.SetChildIndex(this.label2, 0);
      this.Controls.SetChildIndex(this.label_StoreAsDefault, 0);
      this.Controls.SetChildIndex(this.BottomPanel, 0);
      this.Controls.SetChildIndex(this.label_StoreAsBackplaneDefault, 0);
      this.BottomPanel.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
