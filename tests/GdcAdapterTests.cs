/*
 * Exercises GdcAdapter directly: the constructor opens the driver with every event recorded,
 * SelectFirst brings the first scanned adapter to a login, and Request sends one acyclic telegram
 * and returns its completion. Each test then checks one path: selection order, read-back,
 * refusals, time-out, delayed answer, monitoring, a pulled cable and closing. Dispose closes the
 * driver if a test left it open, so each test starts from a newly opened driver.
 */
using System;
using System.Collections.Generic;
using Jaldeto.BasicGDC;
using Jaldeto.BGdcComs;
using Xunit;

namespace MFC400_Sensor_Parameters_Restorer.Tests
{
    /// <summary>
    /// The adapter library as Coms joins it, over the stand-in driver.
    /// </summary>
    public class GdcAdapterTests : IDisposable
    {
        GdcAdapter adapter;
        List<string> events = new List<string>();
        AcyclicRequestCompletedEventArgs completed;
        TelegramsReceivedEventArgs received;

        /// <summary>
        /// Handlers are attached before OpenGdcDrv so that no event raised while opening is missed;
        /// the events list keeps their order.
        /// </summary>
        public GdcAdapterTests()
        {
            adapter = Ui.Run(() =>
            {
                GdcAdapter a = new GdcAdapter();
                a.FirmwareLoading += (s, e) => events.Add("FirmwareLoading");
                a.SelectAdapterCompleted += (s, e) => events.Add("Select " + e.Result);
                a.GdcConnected += (s, e) => events.Add("GdcConnected");
                a.AdapterLoggedIn += (s, e) => events.Add("LoggedIn");
                a.UsbDisconnected += (s, e) => events.Add("UsbDisconnected");
                a.GdcDrvClosed += (s, e) => events.Add("GdcDrvClosed");
                a.AcyclicRequestCompleted += (s, e) => completed = e;
                a.TelegramsReceived += (s, e) => received = e;
                a.OpenGdcDrv();
                return a;
            });
        }

        public void Dispose()
        {
            // A driver a test already closed is not closed a second time.
            if (Ui.Run(() => adapter.IsGdcDrvOpen))
                Close();
        }

        void Close()
        {
            Ui.Run(() => adapter.CloseGdcDrv());
            // The close counts as finished only once GdcDrvClosed has been recorded.
            Ui.WaitFor(() => events.Contains("GdcDrvClosed"));
        }

        void SelectFirst()
        {
            Ui.Run(() =>
            {
                // Adapters are scanned first; the first entry's interface type and USB number are
                // selected with 1 as the first argument.
                AdapterInfoStruct[] infos = adapter.GetAdapterInfos();
                adapter.SelectAdapter(1, infos[0].type, infos[0].usbNo);
            });
            Ui.WaitFor(() => adapter.IsAdapterLoggedIn);
        }

        AcyclicRequestCompletedEventArgs Request(byte controlByte, ushort objectNumber, byte subNumber, byte[] data = null)
        {
            // Cleared before sending, so the wait below cannot pick up an earlier request's
            // completion.
            completed = null;
            Ui.Run(() => adapter.SendAcyclicRequest(new AcyclicTelegram
            {
                ControlByte = controlByte, ObjectNumber = objectNumber, SubNumber = subNumber, Data = data
            }));
            Ui.WaitFor(() => completed != null);
            return completed;
        }

        [Fact]
        public void SelectingTheFirstAdapterLoadsFirmwareConnectsAndLogsIn()
        {
            SelectFirst();

            // Firmware loading is reported before the selection result, the connection and login
            // after it.
            Assert.Equal(new[] { "FirmwareLoading", "Select Successful", "GdcConnected", "LoggedIn" }, events);
            Assert.True(Ui.Run(() => adapter.IsFirmwareLoaded && adapter.IsUsbConnected));
        }

        [Fact]
        public void WrittenBytesAreReadBack()
        {
            SelectFirst();

            // 0xC1 writes the three bytes, then 0xC0 reads the same object and sub number back.
            Assert.Equal(AcyclicRequestResult.ResponseOK, Request(0xC1, 0x2000, 1, new byte[] { 1, 2, 3 }).Result);
            Assert.Equal(AcyclicRequestResult.ResponseOK, Request(0xC0, 0x2000, 1).Result);

            // ReadAcyclicResponse copies the last answer, here the read's, into the telegram
            // given.
            AcyclicTelegram response = Ui.Run(() =>
            {
                AcyclicTelegram t = new AcyclicTelegram();
                adapter.ReadAcyclicResponse(t);
                return t;
            });
            Assert.Equal(0x2000, response.ObjectNumber);
            Assert.Equal(new byte[] { 1, 2, 3 }, response.Data);
        }

        [Fact]
        public void UnknownObjectsAndReadOnlyNumbersGiveControlByteError()
        {
            SelectFirst();

            // A read of an unknown object and a write to a read-only number both end in
            // ControlByteError rather than a time-out.
            Assert.Equal(AcyclicRequestResult.ControlByteError, Request(0xC0, 0x2222, 1).Result);
            Assert.Equal(AcyclicRequestResult.ControlByteError, Request(0xC1, 0x7F06, 0x1D, new byte[] { 1 }).Result);
        }

        [Fact]
        public void SwitchedOffSensorGivesResponseTimeOut()
        {
            SelectFirst();
            try
            {
                completed = null;
                Ui.Run(() =>
                {
                    // Stub_SwitchSensor(0) runs before the request is sent; the expected result is
                    // ResponseTimeOut.
                    Ui.Stub_SwitchSensor(0);
                    adapter.SendAcyclicRequest(new AcyclicTelegram { ControlByte = 0xC0, ObjectNumber = 0x7F06, SubNumber = 0x1D });
                });
                Ui.WaitFor(() => completed != null);

                Assert.Equal(AcyclicRequestResult.ResponseTimeOut, completed.Result);
            }
            finally
            {
                // Set back to 1 even when an assertion fails, so later tests do not inherit the
                // switched-off state.
                Ui.Stub_SwitchSensor(1);
            }
        }

        [Fact]
        public void DefaultsWriteIsAnsweredAfterTheAnnouncedDelay()
        {
            SelectFirst();

            // Expected to stay ResponseOK with IsDelayedResponse set, the case where the answer
            // first announces a delay above zero.
            AcyclicRequestCompletedEventArgs result = Request(0xC1, 32767, 0x1D, new byte[] { 0x01, 0x00 });

            Assert.Equal(AcyclicRequestResult.ResponseOK, result.Result);
            Assert.True(result.IsDelayedResponse);
        }

        [Fact]
        public void UnknownAdapterAddressGivesAdapterMissing()
        {
            Ui.Run(() =>
            {
                adapter.GetAdapterInfos();
                // USB number 99 matches no scanned adapter, so selection ends with AdapterMissing
                // and no login follows.
                adapter.SelectAdapter(1, Jaldeto.BGdcComs.AdapterInterface.CyUSB, 99);
            });

            Ui.WaitFor(() => events.Contains("Select AdapterMissing"));
        }

        [Fact]
        public void MonitoringHandsOverTheRequestAndItsAnswer()
        {
            SelectFirst();
            Ui.Run(() =>
            {
                // A threshold of 2 makes the request and its answer arrive in one
                // TelegramsReceived call.
                adapter.TelegramsReceivedThreshold = 2;
                adapter.StartReceive();
            });

            Request(0xC0, 0x7F02, 0x21);
            Ui.WaitFor(() => received != null);

            GdcTelegram[] telegrams = received.Telegrams;
            Assert.Equal(2, telegrams.Length);
            Assert.Equal(0x7F02, telegrams[0].objectNo);
            // The read request carries no data; its answer carries 8 bytes, the length of
            // "S1234567".
            Assert.Equal(0, telegrams[0].dataCount);
            Assert.Equal("S1234567".Length, telegrams[1].dataCount);
        }

        [Fact]
        public void PulledCableGivesUsbDisconnected()
        {
            SelectFirst();

            Ui.Stub_PullUsbCable();

            Ui.WaitFor(() => events.Contains("UsbDisconnected"));
            // After the pull the adapter no longer reports a login.
            Assert.False(Ui.Run(() => adapter.IsAdapterLoggedIn));
        }

        [Fact]
        public void ClosingTheDriverGivesGdcDrvClosed()
        {
            SelectFirst();

            Close();

            Assert.False(Ui.Run(() => adapter.IsGdcDrvOpen || adapter.IsAdapterLoggedIn));
        }
    }
}
