/*
 * Runs the restorer as a whole through MainForm: Start opens the window on a backup file,
 * WaitForStep follows its pages, Click presses their buttons and ReadBack reads objects through
 * Coms to check what was written. WriteBackupFile builds files for the format and CRC checks and
 * for a long download. Some tests set BGDC_CG_NUMBER or BGDC_ADAPTERS first; Dispose clears both,
 * closes the window and deletes the temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Jaldeto.BGdcComs;
using Xunit;

namespace MFC400_Sensor_Parameters_Restorer.Tests
{
    /// <summary>
    /// The restorer as a user runs it: MainForm over the stand-in driver, adapter and sensor.
    /// </summary>
    public class RestoreTests : IDisposable
    {
        /// <summary>
        /// Both files are expected beside the test assembly; Refused holds one item the sensor
        /// refuses.
        /// </summary>
        static readonly string Example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.bak");
        static readonly string Refused = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example-refused.bak");

        MainForm form;
        /// <summary>
        /// Each test instance gets its own empty temporary file, which WriteBackupFile overwrites.
        /// </summary>
        string tempFile = Path.GetTempFileName();

        public void Dispose()
        {
            if (form != null)
            {
                // After Finish the window may already be disposed, so only an open one is closed;
                // the wait then covers OnFormClosing keeping the window open until the driver is
                // closed.
                Ui.Run(() => { if (!form.IsDisposed) form.Close(); });
                Ui.WaitFor(() => form.IsDisposed);
            }
            // Cleared so the next test starts without these settings.
            Environment.SetEnvironmentVariable("BGDC_CG_NUMBER", null);
            Environment.SetEnvironmentVariable("BGDC_ADAPTERS", null);
            File.Delete(tempFile);
        }

        void Start(string backupFile)
        {
            form = Ui.Run(() =>
            {
                MainForm f = new MainForm(backupFile);
                f.Show();
                return f;
            });
        }

        /// <summary>
        /// The page shown, or null while connecting.
        /// </summary>
        StepXControl CurrentStep()
        {
            // ShowStep removes the previous page from Controls before adding the next, so at most
            // one page is found.
            return Ui.Run(() => form.Controls.OfType<StepXControl>().FirstOrDefault());
        }

        T WaitForStep<T>() where T : StepXControl
        {
            Ui.WaitFor(() => CurrentStep() is T);
            return (T)CurrentStep();
        }

        void Click(string buttonName)
        {
            // Searched recursively because the buttons sit in the page's BottomPanel, not on the
            // form itself.
            Ui.Run(() => ((Button)form.Controls.Find(buttonName, true)[0]).PerformClick());
        }

        int ImageIndex(string labelName)
        {
            return Ui.Run(() => ((Label)form.Controls.Find(labelName, true)[0]).ImageIndex);
        }

        /// <summary>
        /// Reads an object back from the sensor; null when the sensor refuses.
        /// </summary>
        byte[] ReadBack(ushort objectNumber, byte subNumber)
        {
            AcyclicRequestCompletedEventArgs done = null;
            // Removed again once done is set, so handlers do not pile up across ReadBack calls.
            EventHandler<AcyclicRequestCompletedEventArgs> onCompleted = (s, e) => done = e;
            Ui.Run(() =>
            {
                Coms.Instance().AcyclicRequestCompleted += onCompleted;
                Coms.Instance().SendAcyclicRequest(new AcyclicTelegram { ControlByte = 0xC0, ObjectNumber = objectNumber, SubNumber = subNumber });
            });
            Ui.WaitFor(() => done != null);
            return Ui.Run(() =>
            {
                Coms.Instance().AcyclicRequestCompleted -= onCompleted;
                AcyclicTelegram response = new AcyclicTelegram();
                Coms.Instance().GdcAdapter.ReadAcyclicResponse(response);
                // The response is read even on refusal, but only a ResponseOK result returns its
                // data.
                return done.Result == AcyclicRequestResult.ResponseOK ? response.Data : null;
            });
        }

        /// <summary>
        /// A backup file as the format describes it, with count records and the CRC given.
        /// </summary>
        void WriteBackupFile(int version, int count, Func<byte[], uint> crc)
        {
            // Each record is object 0x4000 + i, sub number 1, length 2 and the little-endian
            // ushort i; with count 1 that is 4 + 4 + 6 = 14 bytes, then 4 CRC bytes.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(version);
            writer.Write(count);
            for (int i = 0; i < count; i++)
            {
                writer.Write((ushort)(0x4000 + i));
                writer.Write((byte)1);
                writer.Write((byte)2);
                writer.Write((ushort)i);
            }
            // The CRC covers the bytes written so far, the same range BackupFile.Read checks,
            // since its offset is the position after the last record.
            byte[] bytes = stream.ToArray();
            writer.Write(crc(bytes));
            // Taken from the stream again so the file includes the CRC just appended.
            File.WriteAllBytes(tempFile, stream.ToArray());
        }

        [Fact]
        public void RestoreOfTheExampleFileEndsOnTheSuccessPage()
        {
            Start(Example);
            WaitForStep<Step10Control>();

            // Every record in the file must read back with exactly its own bytes.
            foreach (AcyclicTelegram item in BackupFile.Read(Example))
                Assert.Equal(item.Data, ReadBack(item.ObjectNumber, item.SubNumber));
            Assert.Equal(new byte[] { 0x01, 0x00 }, ReadBack(32767, 0x1D));
            Assert.Equal(new byte[] { 0x01, 0x00 }, ReadBack(32762, 0x1D));
            Assert.Null(ReadBack(15438, 0x1D));

            // Finish exits: the window closes once the driver is closed.
            Click("buttonNext");
            // The window disposes only after the driver closed; the status must then be
            // GdcDrvClosedFinal.
            Ui.WaitFor(() => form.IsDisposed);
            Assert.Equal(ConnectionStatus.GdcDrvClosedFinal, Ui.Run(() => Coms.Instance().ConnectionStatus));
        }

        [Fact]
        public void RefusedItemEndsOnTheFailurePageAndNextDownloadsAgain()
        {
            Start(Refused);
            Step9Control failed = WaitForStep<Step9Control>();

            // One refused item and three copied ones; the three stage labels' image indexes are
            // compared one by one.
            Assert.Single(failed.DownloadResult.ObjectsCopiedFailed);
            Assert.Equal(3, failed.DownloadResult.ObjectsCopiedOK.Count);
            Assert.Equal(0, ImageIndex("label_DownloadBinFile"));
            Assert.Equal(1, ImageIndex("label_StoreAsDefault"));
            Assert.Equal(1, ImageIndex("label_StoreAsBackplaneDefault"));

            Click("buttonNext");
            // While Connected, OnStepCompleted shows the new download page at once, so it is
            // current when the click returns.
            Assert.IsType<Step8Control>(CurrentStep());
            Assert.NotSame(failed, WaitForStep<Step9Control>());
        }

        [Fact]
        public void ProfibusSensorGetsItsProfibusDefaultsFirst()
        {
            // Characters 2 and 3 are '0' and '2', which fails the '0', '1' check in
            // MainForm.OnStepCompleted, so the backplane stage must really finish.
            Environment.SetEnvironmentVariable("BGDC_CG_NUMBER", "CG0245ADB1");
            Start(Example);
            WaitForStep<Step10Control>();

            // 15438 must then hold 0xD5 0xDF, where the plain example run reads it as refused.
            Assert.Equal(new byte[] { 0xD5, 0xDF }, ReadBack(15438, 0x1D));
            Assert.Equal(new byte[] { 0x01, 0x00 }, ReadBack(32762, 0x1D));
        }

        [Fact]
        public void SensorWithoutBackplaneCodeSkipsTheBackplaneStage()
        {
            // Characters 2 and 3 are '0' and '1', the case in which MainForm.OnStepCompleted
            // counts an unfinished backplane stage as done.
            Environment.SetEnvironmentVariable("BGDC_CG_NUMBER", "CG0145A0B1");
            Start(Example);
            WaitForStep<Step10Control>();

            Assert.Equal(new byte[] { 0x01, 0x00 }, ReadBack(32767, 0x1D));
            // 32762 stays unreadable, as no backplane stage ran.
            Assert.Null(ReadBack(32762, 0x1D));
        }

        [Fact]
        public void PulledCableEndsTheDownloadWithAPartialResultAndNextReconnects()
        {
            // Sixty records with a valid CRC make the download long enough to interrupt.
            WriteBackupFile(BackupFile.FormatVersion, 60, bytes => BackupFile.Crc32(bytes, bytes.Length));
            Start(tempFile);
            Step8Control download = WaitForStep<Step8Control>();
            // Waits for at least five copied items, so the cable is pulled mid-download.
            Ui.WaitFor(() => download.DownloadResult.ObjectsCopiedOK.Count >= 5);

            Ui.Stub_PullUsbCable();
            Step9Control failed = WaitForStep<Step9Control>();

            Assert.False(failed.DownloadResult.DownloadObjectsCompleted);
            // At least the five seen before the pull, and fewer than all 60.
            Assert.InRange(failed.DownloadResult.ObjectsCopiedOK.Count, 5, 59);
            Assert.Equal(0, ImageIndex("label_DownloadBinFile"));
            Assert.Equal(0, ImageIndex("label_StoreAsDefault"));

            // Next after a disconnect closes the driver first, then starts over.
            Click("buttonNext");
            WaitForStep<Step10Control>();
        }

        [Fact]
        public void RestartFromTheSuccessPageReconnects()
        {
            Start(Example);
            Step10Control done = WaitForStep<Step10Control>();

            // Per MainForm.OnStepCompleted, Restart leaves the status Unstarted and the connection
            // starts over, ending on a new success page.
            Click("buttonRestart");

            Assert.NotSame(done, WaitForStep<Step10Control>());
        }

        [Fact]
        public void ConnectsAfterOneThatLostTheSensorReadTheRightNumbers()
        {
            Start(Example);
            WaitForStep<Step10Control>();
            Coms coms = Coms.Instance();
            bool timedOut = false;
            // Records only whether the latest completion was a time-out.
            EventHandler<AcyclicRequestCompletedEventArgs> onCompleted = (s, e) => timedOut = e.Result == AcyclicRequestResult.ResponseTimeOut;

            // The sensor goes off while the device number request is pending; its time-out comes
            // once the state is GdcDisconnected.
            Ui.Run(() => { coms.AcyclicRequestCompleted += onCompleted; coms.Connect(); Ui.Stub_SwitchSensor(0); });
            Ui.WaitFor(() => timedOut);
            Assert.Equal(ConnectionStatus.GdcDisconnected, Ui.Run(() => coms.ConnectionStatus));
            Ui.Run(() => coms.AcyclicRequestCompleted -= onCompleted);
            Ui.Stub_SwitchSensor(1);
            Ui.WaitFor(() => coms.GdcAdapter.IsAdapterLoggedIn);

            // Two further connects must each reach Connected and read "S1234567".
            for (int i = 0; i < 2; i++)
            {
                Ui.Run(() => coms.Connect());
                Ui.WaitFor(() => coms.ConnectionStatus == ConnectionStatus.Connected);
                Assert.Equal("S1234567", Ui.Run(() => coms.SensorSerialNo));
            }
        }

        [Fact]
        public void BackupFileWithAnotherVersionOrAWrongCrcIsRefused()
        {
            // Version 2 with a correct CRC must fail on the version alone.
            WriteBackupFile(2, 1, bytes => BackupFile.Crc32(bytes, bytes.Length));
            Assert.Throws<FormatVersionException>(() => BackupFile.Read(tempFile));

            // The right version with the CRC's lowest bit flipped must fail on the CRC.
            WriteBackupFile(BackupFile.FormatVersion, 1, bytes => BackupFile.Crc32(bytes, bytes.Length) ^ 1);
            Assert.Throws<CrcException>(() => BackupFile.Read(tempFile));
        }

        [Fact]
        public void NoAdapterGivesAdapterNotPresent()
        {
            // With BGDC_ADAPTERS set to 0 the connection must stop at AdapterNotPresent.
            Environment.SetEnvironmentVariable("BGDC_ADAPTERS", "0");
            Start(Example);

            Ui.WaitFor(() => Coms.Instance().ConnectionStatus == ConnectionStatus.AdapterNotPresent);
            // No page is shown, as MainForm adds the first one only on Connected.
            Assert.Null(CurrentStep());
        }

        [Fact]
        public void SensorThatNeverLogsInGivesGdcDisconnected()
        {
            // Called before Start, so the adapter is selected with the sensor already off.
            Ui.Stub_SwitchSensor(0);
            try
            {
                Start(Example);

                Ui.WaitFor(() => Coms.Instance().ConnectionStatus == ConnectionStatus.GdcDisconnected);
                Assert.Null(CurrentStep());
            }
            finally
            {
                Ui.Stub_SwitchSensor(1);
            }
        }
    }
}
