using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PortableManager.Tests
{
    // Mono's WinForms serves one UI thread per process: a second one, even after the first ended,
    // hangs. Every test that drives a page runs its scenario here, on the one STA thread of the run.
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = Start();

        private static BlockingCollection<Action> Start()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action item in work.GetConsumingEnumerable()) item();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        // Runs the scenario there, pumping messages until it ends; its failure is rethrown here.
        public static void Run(Func<Task> scenario)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try
                    {
                        Task task = scenario();
                        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                        task.GetAwaiter().GetResult();
                    }
                    catch (Exception error) { failure = error; }
                    finally { done.Set(); }
                });
                if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("the page scenario did not finish");
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
