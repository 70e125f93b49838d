using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MFC400_Sensor_Parameters_Restorer.Tests
{
    /// <summary>
    /// One thread that pumps Windows Forms messages. Coms keeps the context of its first use and
    /// GdcAdapter posts every event to its own, so all their work and the pages' runs there.
    /// </summary>
    static class Ui
    {
        static readonly SynchronizationContext context = Start();

        static SynchronizationContext Start()
        {
            SynchronizationContext started = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                started = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(started);
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return started;
        }

        public static T Run<T>(Func<T> work)
        {
            T result = default(T);
            Exception error = null;
            context.Send(state =>
            {
                try { result = work(); }
                catch (Exception e) { error = e; }
            }, null);
            if (error != null)
                throw new InvalidOperationException("Failed on the UI thread", error);
            return result;
        }

        public static void Run(Action work)
        {
            Run(() => { work(); return 0; });
        }

        public static void WaitFor(Func<bool> condition, int seconds = 40)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Run(condition))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        // The stand-in's test calls: the sensor's power switch, and pulling the USB cable.
        [DllImport("BasicGDC.dll")]
        public static extern void Stub_SwitchSensor(int on);

        [DllImport("BasicGDC.dll")]
        public static extern void Stub_PullUsbCable();
    }
}
