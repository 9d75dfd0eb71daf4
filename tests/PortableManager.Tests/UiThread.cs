using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PortableManager.Tests
{
    // One STA thread for every window test of the run: under Mono a second UI thread in the same process
    // never gets its posted continuations (a window's Shown/await chain stalls), so all windows live here.
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static Thread _thread;

        // The work queue of the one UI thread (started on first use, with the WinForms context).
        public static BlockingCollection<Action> Queue
        {
            get
            {
                lock (Work)
                {
                    if (_thread == null)
                    {
                        _thread = new Thread(() =>
                        {
                            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                            foreach (Action next in Work.GetConsumingEnumerable()) next();
                        }) { IsBackground = true };
                        _thread.SetApartmentState(ApartmentState.STA);
                        _thread.Start();
                    }
                }
                return Work;
            }
        }

        // Runs the body on the UI thread and waits for it; forms it leaves open are disposed.
        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally
                    {
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToList()) open.Dispose();
                        done.Set();
                    }
                });
                Assert.True(done.Wait(240000), "the window test did not end");
            }
            if (error != null) throw new Exception("on the UI thread: " + error.Message, error);
        }

        // Runs the message loop until the condition holds.
        public static void Until(Func<bool> condition, string what, int ms = 60000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) throw new TimeoutException("waited for: " + what);
                Application.DoEvents();
                Thread.Sleep(15);
            }
            Application.DoEvents();
        }
    }
}
