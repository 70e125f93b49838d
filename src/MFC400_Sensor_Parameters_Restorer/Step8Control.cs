/*
 * Drives the download phase of the wizard as a chain of asynchronous requests on the shared Coms
 * instance. LoadStep sends each telegram in AcyclicRequestList one after another and records
 * successes and failures in a DownloadResult, then warm-starts the device. Each later phase
 * (Profibus defaults, factory defaults, backplane defaults) starts from the Connected status that
 * follows a warm start, and warmStartReason decides which phase comes next. Each phase subscribes
 * its own completion handler and records itself in downloadState, so a GDC or USB disconnect can
 * remove whichever handler is pending before the step ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Jaldeto.BGdcComs;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Summary description for Step8.
    /// </summary>
    public class Step8Control : StepXControl
    {
        Coms coms;
        /// <summary>
        /// Names the phase whose AcyclicRequestCompleted handler is currently subscribed. Each
        /// handler resets it to Unstarted when it fires, and the disconnect path reads it to know
        /// which handler to remove.
        /// </summary>
        DownloadState downloadState;

        /// <summary>
        /// Together with objectsCopiedFailed, this counts finished transfer requests. Their sum is
        /// both the number already done and the index of the request in flight.
        /// </summary>
        int objectsCopiedOK;
        int objectsCopiedFailed;
        private List <AcyclicTelegram> acyclicRequestList;

        DownloadResult downloadResult;

        /// <summary>
        /// Set just before each warm start or warm-start wait, and read when the device reports
        /// Connected to pick the next phase. None matches no phase.
        /// </summary>
        WarmStartReason warmStartReason;

        /// <summary>
        /// These handlers are created once in the constructor so that the same instances can be
        /// added to and later removed from Coms events.
        /// </summary>
        EventHandler<AcyclicRequestCompletedEventArgs> onTransferItemSent;
        EventHandler<AcyclicRequestCompletedEventArgs> onSetDefaultsForProfibusCompleted;
        EventHandler<AcyclicRequestCompletedEventArgs> onSetFactoryDefaultsCompleted;
        EventHandler<AcyclicRequestCompletedEventArgs> onSetBackplaneDefaultsCompleted;
        EventHandler onConnectionStatusChanged;

        enum DownloadState
        {
            Unstarted,
            TransferObjects,
            SetDefaultsForProfibus,
            SetFactoryDefaults,
            SetBackplaneDefaults,
        }

        enum WarmStartReason
        {
            None,
            ExplicitWarmStart,
            SetDefaultsForProfibus,
            SetFactoryDefaults,
        }

    private System.Windows.Forms.Label labelPleaseWait;
    private System.Windows.Forms.ProgressBar progressBar1;

    private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Must be set to a non-empty list before LoadStep, because Transfer sends element 0 and
        /// the progress bar maximum is taken from its count.
        /// </summary>
        public List <AcyclicTelegram> AcyclicRequestList
        {
            get
            {
                return acyclicRequestList;
            }
            set
            {
                acyclicRequestList = value;
            }
        }

        /// <summary>
        /// Replaced with a new object on each LoadStep and filled in as the phases complete, so it
        /// holds the results of the last run.
        /// </summary>
        public DownloadResult DownloadResult
        {
            get
            {
                return downloadResult;
            }
        }
        
        public Step8Control()
        {
            coms = Coms.Instance();

            onTransferItemSent = new EventHandler <AcyclicRequestCompletedEventArgs>(OnTransferItemSent);
            onSetDefaultsForProfibusCompleted = new EventHandler <AcyclicRequestCompletedEventArgs>(OnSetDefaultsForProfibusCompleted);
            onSetFactoryDefaultsCompleted = new EventHandler <AcyclicRequestCompletedEventArgs>(OnSetFactoryDefaultsCompleted);
            onSetBackplaneDefaultsCompleted = new EventHandler <AcyclicRequestCompletedEventArgs>(OnSetBackplaneDefaultsCompleted);
            onConnectionStatusChanged = new EventHandler(OnConnectionStatusChanged);

            InitializeComponent();
        }

        /// <summary>
        /// Subscribes to connection status first so that a disconnect during any phase is seen. It
        /// then resets the counters and results for a fresh run and starts the transfer.
        /// </summary>
        public override void LoadStep()
        {
            coms.ConnectionStatusChanged += onConnectionStatusChanged;

            downloadState = DownloadState.Unstarted;
            warmStartReason = WarmStartReason.None;

            downloadResult = new DownloadResult();

            progressBar1.Style = ProgressBarStyle.Blocks;
            progressBar1.Value = 0;
            // One progress block per telegram. OnTransferItemSent adds one per reply, so the bar
            // is full exactly when the last reply arrives.
            progressBar1.Maximum = acyclicRequestList.Count;

            objectsCopiedOK = 0;
            objectsCopiedFailed = 0;

            buttonCancel.Focus();

            Transfer();
        }

        /// <summary>
        /// The transfer handler is subscribed before the send so that the reply to the first
        /// request is caught. Every later request is sent from OnTransferItemSent.
        /// </summary>
        public void Transfer()
        {
            this.labelPleaseWait.Text = "Downloading...";

            coms.AcyclicRequestCompleted += onTransferItemSent;
            coms.AcyclicAttempts = 3;
            downloadState = DownloadState.TransferObjects;
            coms.SendAcyclicRequest(acyclicRequestList[0]);
        }

        /// <summary>
        /// Called once the transfer is complete. The marquee style shows activity without a count
        /// while the device restarts, and the next phase starts from OnConnectionStatusChanged when
        /// Coms reports Connected.
        /// </summary>
        private void WarmStart()
        {
            this.labelPleaseWait.Text = "Saving configuration...";

            progressBar1.Style = ProgressBarStyle.Marquee;

            warmStartReason = WarmStartReason.ExplicitWarmStart;
            coms.WarmStart(7000);
        }

        /// <summary>
        /// Sends one fixed telegram. On a good reply, OnSetDefaultsForProfibusCompleted waits for
        /// another warm start before factory defaults are set; on a bad reply, it ends the step.
        /// </summary>
        private void SetDefaultsForProfibus()
        {
            labelPleaseWait.Text = "Setting Profibus defaults...";

            AcyclicTelegram acyclicRequestItem = new AcyclicTelegram();

            acyclicRequestItem.ControlByte = 0xC1;
            acyclicRequestItem.SubNumber = 0x1D;
            acyclicRequestItem.ObjectNumber = 15438;
            acyclicRequestItem.Data = new byte [2];
            acyclicRequestItem.Data[0] = 0xD5;
            acyclicRequestItem.Data[1] = 0xDF;

            coms.AcyclicAttempts = 3;
            // downloadState is set before the send so that a disconnect arriving before the reply
            // removes this handler.
            downloadState = DownloadState.SetDefaultsForProfibus;
            coms.AcyclicRequestCompleted += onSetDefaultsForProfibusCompleted;
            coms.SendAcyclicRequest(acyclicRequestItem);
        }

        /// <summary>
        /// Builds the same telegram shape as SetDefaultsForProfibus, aimed at a different object.
        /// It is reached either straight after the explicit warm start or after the warm start that
        /// follows the Profibus defaults.
        /// </summary>
        private void SetDefaults()
        {
            labelPleaseWait.Text = "Setting factory defaults...";

            AcyclicTelegram acyclicRequestItem = new AcyclicTelegram();

            acyclicRequestItem.ControlByte = 0xC1;
            acyclicRequestItem.SubNumber = 0x1D;
            acyclicRequestItem.ObjectNumber = 32767;
            acyclicRequestItem.Data = new byte[2] { 0x01, 0x00 };

            coms.AcyclicAttempts = 3;
            downloadState = DownloadState.SetFactoryDefaults;
            coms.AcyclicRequestCompleted += onSetFactoryDefaultsCompleted;
            coms.SendAcyclicRequest(acyclicRequestItem);
        }


        /// <summary>
        /// Last phase, reached only after the warm start that follows factory defaults. Its
        /// completion handler always ends the step.
        /// </summary>
        private void SetBackplaneDefaults()
        {
            labelPleaseWait.Text = "Setting backplane defaults...";

            AcyclicTelegram acyclicRequestItem = new AcyclicTelegram();

            acyclicRequestItem.ControlByte = 0xC1;
            acyclicRequestItem.SubNumber = 0x1D;
            acyclicRequestItem.ObjectNumber = 32762;
            acyclicRequestItem.Data = new byte [2] { 0x01, 0x00 };

            coms.AcyclicAttempts = 3;
            downloadState = DownloadState.SetBackplaneDefaults;
            coms.AcyclicRequestCompleted += onSetBackplaneDefaultsCompleted;
            coms.SendAcyclicRequest(acyclicRequestItem);
        }

        /// <summary>
        /// Single exit point for every path: it removes the status subscription so this control
        /// stops reacting, then raises the step-completed event.
        /// </summary>
        private void EndStep()
        {
            coms.ConnectionStatusChanged -= onConnectionStatusChanged;

            RaiseStepCompletedEvent(this, null);
        }

        /// <summary>
        /// Records why the device is expected to restart before asking Coms to wait, so
        /// warmStartWaitCompleted can pick the next phase when Connected arrives.
        /// </summary>
        private void waitForWarmStart(WarmStartReason reason, double waitTimeMs)
        {
            warmStartReason = reason;
            coms.WaitForWarmStart(waitTimeMs);
        }

        /// <summary>
        /// Example: a CgNumber whose character at index 7 is 'F' runs explicit warm start, Profibus
        /// defaults, factory defaults, then backplane defaults. Any other character there skips the
        /// Profibus phase. A reason of None matches no case, and nothing is sent.
        /// </summary>
        private void warmStartWaitCompleted()
        {
            switch (warmStartReason)
            {
                case WarmStartReason.ExplicitWarmStart:
                    if (coms.CgNumber[7] == 'D' || coms.CgNumber[7] == 'F')
                        SetDefaultsForProfibus();
                    else
                        SetDefaults();
                    break;

                case WarmStartReason.SetDefaultsForProfibus:
                    SetDefaults();
                    break;

                case WarmStartReason.SetFactoryDefaults:
                    SetBackplaneDefaults();
                    break;
            }
        }
        
        /// <summary>
        /// index is read before either counter changes, so it points at the request this reply
        /// belongs to. Example: with 2 OK and 1 failed, index 3 is the fourth telegram. After
        /// counting it the sum is 4; if the list has 4 entries the transfer ends, otherwise
        /// telegram 4 is sent.
        /// </summary>
        void OnTransferItemSent(object sender, AcyclicRequestCompletedEventArgs e)
        {
            progressBar1.Value ++;

            int index = objectsCopiedOK + objectsCopiedFailed;

            if (e.Result == AcyclicRequestResult.ResponseOK)
            {
                downloadResult.ObjectsCopiedOK.Add(acyclicRequestList[index]);
                
                objectsCopiedOK ++;
            }
            else
            {
                downloadResult.ObjectsCopiedFailed.Add(acyclicRequestList[index]);

                objectsCopiedFailed ++;
            }
            
            // A failed item does not stop the transfer. The failure is only recorded and the next
            // telegram is sent.
            if (objectsCopiedOK + objectsCopiedFailed == acyclicRequestList.Count)
            {
                // Unsubscribing here keeps the transfer handler from also firing on the replies to
                // the defaults requests that follow.
                coms.StopRec();
                coms.AcyclicRequestCompleted -= onTransferItemSent;
                downloadState = DownloadState.Unstarted;

                downloadResult.DownloadObjectsCompleted = true;

                WarmStart ();
            }
            else
            {
                coms.SendAcyclicRequest(acyclicRequestList[objectsCopiedOK + objectsCopiedFailed]);
            }
        }

        /// <summary>
        /// Removes itself first so that it fires only for this one request. A failure still marks
        /// factory defaults as completed but not OK and ends the step, so neither the factory nor
        /// the backplane phase is attempted.
        /// </summary>
        void OnSetDefaultsForProfibusCompleted(object sender, AcyclicRequestCompletedEventArgs e)
        {
            coms.AcyclicRequestCompleted -= onSetDefaultsForProfibusCompleted;
            downloadState = DownloadState.Unstarted;

            if (e.Result == AcyclicRequestResult.ResponseOK)
            {
                downloadResult.FactoryDefaultsSetOK = true;
                downloadResult.SetFactoryDefaultsCompleted = true;

                waitForWarmStart(WarmStartReason.SetDefaultsForProfibus, 7000);
            }
            else
            {
                downloadResult.FactoryDefaultsSetOK = false;
                downloadResult.SetFactoryDefaultsCompleted = true;

                EndStep();
            }
        }

        /// <summary>
        /// Unlike the Profibus phase, a failed reply does not stop the sequence. The outcome is
        /// recorded, and the CgNumber check alone decides whether the backplane phase follows.
        /// </summary>
        void OnSetFactoryDefaultsCompleted(object sender, AcyclicRequestCompletedEventArgs e)
        {
            coms.AcyclicRequestCompleted -= onSetFactoryDefaultsCompleted;
            downloadState = DownloadState.Unstarted;

            if (e.Result == AcyclicRequestResult.ResponseOK)
            {
                downloadResult.FactoryDefaultsSetOK = true;
                downloadResult.SetFactoryDefaultsCompleted = true;
            }
            else
            {
                downloadResult.FactoryDefaultsSetOK = false;
                downloadResult.SetFactoryDefaultsCompleted = true;
            }

            // DN151 does not have a backplane code so force the download complete now
            if (coms.CgNumber[2] == '0' && coms.CgNumber [3]  == '1')
                EndStep();
            else
                waitForWarmStart(WarmStartReason.SetFactoryDefaults, 7000);
        }

        /// <summary>
        /// Records the backplane outcome either way and ends the step, completing the full
        /// sequence.
        /// </summary>
        void OnSetBackplaneDefaultsCompleted(object sender, AcyclicRequestCompletedEventArgs e)
        {
            coms.AcyclicRequestCompleted -= onSetBackplaneDefaultsCompleted;
            downloadState = DownloadState.Unstarted;

            if (e.Result == AcyclicRequestResult.ResponseOK)
            {
                downloadResult.BackplaneDefaultsSetOK = true;
                downloadResult.SetBackplaneDefaultsCompleted = true;
            }
            else
            {
                downloadResult.BackplaneDefaultsSetOK = false;
                downloadResult.SetBackplaneDefaultsCompleted = true;
            }

            EndStep();
        }

        /// <summary>
        /// Stops Coms receiving before exiting, as the normal end of the transfer also does.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            coms.StopRec();
            Application.Exit();
        }

        /// <summary>
        /// On a disconnect, only the handler named by downloadState is removed, since each handler
        /// has already removed itself once its reply arrived. The step then ends with whatever
        /// DownloadResult holds so far. Connected is treated as the end of a warm-start wait.
        /// </summary>
        void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            switch (coms.ConnectionStatus)
            {
                case ConnectionStatus.GdcDisconnected :
                case ConnectionStatus.UsbDisconnected :

                    switch (downloadState)
                    {
                        case DownloadState.TransferObjects:
                            coms.AcyclicRequestCompleted -= onTransferItemSent;
                            // The transfer phase also stops Coms receiving, matching the normal
                            // end of the transfer in OnTransferItemSent.
                            coms.StopRec();
                        break;

                        case DownloadState.SetDefaultsForProfibus:
                            coms.AcyclicRequestCompleted -= onSetDefaultsForProfibusCompleted;
                        break;

                        case DownloadState.SetFactoryDefaults:
                            coms.AcyclicRequestCompleted -= onSetFactoryDefaultsCompleted;
                        break;

                        case DownloadState.SetBackplaneDefaults:
                            coms.AcyclicRequestCompleted -= onSetBackplaneDefaultsCompleted;
                        break;

                        case DownloadState.Unstarted:
                        break;
                    }

                    EndStep();
                    break;

                case ConnectionStatus.Connected :
                    warmStartWaitCompleted();
                    break;
            }
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #region Windows Form Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelPleaseWait = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonNext
            // 
            this.buttonNext.Enabled = false;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // labelPleaseWait
            // 
            this.labelPleaseWait.AutoEllipsis = true;
            this.labelPleaseWait.Location = new System.Drawing.Point(24, 88);
            this.labelPleaseWait.Name = "labelPleaseWait";
            this.labelPleaseWait.Size = new System.Drawing.Size(392, 16);
            this.labelPleaseWait.TabIndex = 7;
            this.labelPleaseWait.Text = "Downloading ";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(24, 120);
            this.progressBar1.MarqueeAnimationSpeed = 40;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(384, 15);
            this.progressBar1.TabIndex = 5;
            // 
            // Step8Control
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.labelPleaseWait);
            this.Controls.Add(this.progressBar1);
            this.Cursor = System.Windows.Forms.Cursors.AppStarting;
            this.Name = "Step8Control";
            this.Controls.SetChildIndex(this.BottomPanel, 0);
            this.Controls.SetChildIndex(this.progressBar1, 0);
            this.Controls.SetChildIndex(this.labelPleaseWait, 0);
            this.BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
