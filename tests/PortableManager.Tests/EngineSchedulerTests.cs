/*
 * Runs the automatic-update actions (status, save, remove) through the embedded engine, with a
 * schtasks replacement found in a stubs folder and a task store under the temp root. The tests
 * cover daily, weekly and logon triggers, refused inputs, the development lock, a same-named task
 * this folder did not register, and duplicate names. The last test drives the real SchedulerPage
 * through its private controls. The constructor writes the lock flag, so registration is allowed
 * unless a test deletes it. Every action creates a new engine, so tests share state only through
 * files on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    // The automatic-update page's actions through the embedded engine, with stubs/schtasks as Task Scheduler.
    public class EngineSchedulerTests : IDisposable
    {
        /// <summary>
        /// A unique temp root per test instance, deleted again in Dispose.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-scheduler-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Full path of stubs/schtasks, found by walking up from the test assembly's folder.
        /// </summary>
        private readonly string _stub;
        // The exe the transport names to the engine: here the test runner.
        private readonly string _command = "\"" + Assembly.GetEntryAssembly().Location + "\" --scheduled-run";

        public EngineSchedulerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            File.WriteAllText(Path.Combine(_root, "runtime", "config.json"), "{\"SchemaVersion\":4,\"Settings\":{},\"Apps\":[]}");
            File.WriteAllText(Path.Combine(_root, "runtime", "ALLOW_REAL_UPDATES.flag"), "");
            string dir = Path.GetDirectoryName(typeof(EngineSchedulerTests).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "schtasks"))) dir = Path.GetDirectoryName(dir);
            _stub = Path.Combine(dir, "stubs", "schtasks");
            // These process-wide variables point the engine at the stub and at a store under
            // _root, so each test starts with no tasks.
            Environment.SetEnvironmentVariable("PORTABLE_MANAGER_SCHTASKS", _stub);
            Environment.SetEnvironmentVariable("PORTABLE_MANAGER_SCHTASKS_STORE", Path.Combine(_root, "tasks"));
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void DailyTaskIsRegisteredAndShown()
        {
            // Status gives the task name before any task exists; the same name must come back
            // after the save.
            EngineResponse before = Run("schedulerStatus");
            Assert.True(before.Success, before.Message);
            Assert.False(EngineData.Boolean(before.Data, "Exists", true));
            Assert.True(EngineData.Boolean(before.Data, "AllowRegistration", false));
            // Monday is sent with a Daily trigger, but the status shows no days, so Daily ignores
            // days.
            Assert.True(Save("Daily", "03:00", "Monday").Success);

            EngineResponse status = Run("schedulerStatus");
            Assert.Equal(EngineData.String(before.Data, "TaskName"), EngineData.String(status.Data, "TaskName"));
            Assert.StartsWith("PortableManager AutoUpdate ", EngineData.String(status.Data, "TaskName"));
            Assert.True(EngineData.Boolean(status.Data, "Owned", false));
            Assert.Equal("Ready", EngineData.String(status.Data, "State"));
            // The registered action is the test runner's own exe with --scheduled-run, exactly
            // _command.
            Assert.Equal(_command, EngineData.String(status.Data, "Action"));
            IDictionary<string, object> trigger = EngineData.Dictionary(status.Data, "Trigger");
            Assert.Equal("Daily", EngineData.String(trigger, "Type"));
            Assert.Equal("03:00", EngineData.String(trigger, "Time"));
            Assert.Empty(EngineData.List(trigger, "Days"));
            Assert.Equal("매일 03:00", EngineData.String(trigger, "Description"));
        }

        [Fact]
        public void DailyTaskBecomesWeeklyOnTwoDaysButWeeklyWithoutADayIsRefused()
        {
            Assert.True(Save("Daily", "03:00").Success);
            // Days go in as friday, Monday and come back as Monday, Friday: capitalised, with
            // Monday first.
            EngineResponse weekly = Save("Weekly", "07:05", "friday", "Monday");
            Assert.True(weekly.Success, weekly.Message);
            IDictionary<string, object> trigger = EngineData.Dictionary(weekly.Data, "Trigger");
            Assert.Equal(new object[] { "Monday", "Friday" }, EngineData.List(trigger, "Days").Cast<object>());
            Assert.Equal("매주 월, 금 07:05", EngineData.String(trigger, "Description"));

            // A Weekly save with no day and a Daily save at 24:00 are both refused, and the weekly
            // trigger saved before them stays unchanged.
            EngineResponse refused = Save("Weekly", "08:00");
            Assert.False(refused.Success);
            Assert.Equal("매주 실행은 하나 이상의 요일을 선택해주세요.", refused.Message);
            Assert.False(Save("Daily", "24:00").Success);
            Assert.Equal("매주 월, 금 07:05", EngineData.String(EngineData.Dictionary(Run("schedulerStatus").Data, "Trigger"), "Description"));
        }

        [Fact]
        public void OwnedTaskIsDeleted()
        {
            // A Logon trigger still gets a time here; the test only needs a task that exists.
            Assert.True(Save("Logon", "03:00").Success);
            EngineResponse removed = Run("removeScheduler");
            Assert.True(removed.Success, removed.Message);
            Assert.False(EngineData.Boolean(removed.Data, "Exists", true));
            Assert.False(EngineData.Boolean(Run("schedulerStatus").Data, "Exists", true));
        }

        [Fact]
        public void DevLockRefusesRegistrationWithTheLockReason()
        {
            // With the flag removed, status refuses registration, and the refused save's message
            // contains the same LockReason text. No task is created.
            File.Delete(Path.Combine(_root, "runtime", "ALLOW_REAL_UPDATES.flag"));
            EngineResponse status = Run("schedulerStatus");
            Assert.False(EngineData.Boolean(status.Data, "AllowRegistration", true));
            string reason = EngineData.String(status.Data, "LockReason");
            Assert.Contains("ALLOW_REAL_UPDATES.flag", reason);
            EngineResponse refused = Save("Daily", "03:00");
            Assert.False(refused.Success);
            Assert.Contains(reason, refused.Message);
            Assert.False(EngineData.Boolean(Run("schedulerStatus").Data, "Exists", true));
        }

        [Fact]
        public void TaskWithoutThisFolderMarkIsNeitherOverwrittenNorDeleted()
        {
            // Same name and the very same command, but not registered by this Portable Manager folder.
            string name = EngineData.String(Run("schedulerStatus").Data, "TaskName");
            // Registers a task under this folder's own task name at the root, from XML that holds
            // only the Exec action with the same command. Status then reports it as existing but
            // not owned, and its Trigger is null because that XML has no trigger.
            Foreign("\\" + name);
            EngineResponse status = Run("schedulerStatus");
            Assert.True(EngineData.Boolean(status.Data, "Exists", false));
            Assert.False(EngineData.Boolean(status.Data, "Owned", true));
            Assert.Equal(_command, EngineData.String(status.Data, "Action"));
            Assert.Contains("변경하지 않았습니다", Save("Daily", "03:00").Message);
            Assert.False(Run("removeScheduler").Success);
            Assert.Null(EngineData.Dictionary(Run("schedulerStatus").Data, "Trigger"));
        }

        [Fact]
        public void SeveralTasksOfTheNameBlockChanges()
        {
            Assert.True(Save("Daily", "03:00").Success);
            // A second task of the same name under \Other gives two matches. Save and remove are
            // then refused, and the daily trigger survives.
            Foreign("\\Other\\" + EngineData.String(Run("schedulerStatus").Data, "TaskName"));
            Assert.True(EngineData.Boolean(Run("schedulerStatus").Data, "MultipleMatches", false));
            Assert.Contains("여러 개", Save("Weekly", "07:00", "Monday").Message);
            Assert.False(Run("removeScheduler").Success);
            Assert.Equal("매일 03:00", EngineData.String(EngineData.Dictionary(Run("schedulerStatus").Data, "Trigger"), "Description"));
        }

        [Fact]
        public void PageRegistersChangesToWeeklyRefusesWeeklyWithoutADayAndDeletes()
        {
            // The real page on a shown form, on the test run's one UI thread.
            Exception failure = null;
            // The page is driven by an async task while UiThread.Until pumps for up to 180000 ms
            // (three minutes). A fault is carried out through failure and rethrown after the
            // thread's work ends.
            UiThread.Run(() =>
            {
                var form = new Form { Width = 1400, Height = 800 };
                var page = new SchedulerPage(EmbeddedEngine.CreateEngine(_root));
                form.Controls.Add(page);
                form.Show();
                Task drive = DrivePage(page);
                UiThread.Until(() => drive.IsCompleted, "the page finishes", 180000);
                // drive.Exception is an AggregateException; its inner exception is the failing
                // assert.
                if (drive.IsFaulted) failure = drive.Exception.InnerException;
                form.Close();
            });
            if (failure != null) throw new Exception("page: " + failure.Message, failure);
        }

        private async Task DrivePage(SchedulerPage page)
        {
            // Private page fields are read by reflection, by name. If a name does not match,
            // GetField returns null and the call throws.
            Func<string, object> field = name => typeof(SchedulerPage).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            Func<string, string> text = name => ((Control)field(name)).Text;
            var days = (Dictionary<string, CheckBox>)field("_dayChecks");
            // Waits in 50 ms steps while the page is busy, yielding so the UI thread keeps running
            // the page's work.
            Func<Task> idle = async () => { while (page.BusyForPageRebuild) await Task.Delay(50); };
            page.RefreshPage();
            await idle();
            Assert.Equal("등록 안 됨", text("_taskState"));

            ((Button)field("_save")).PerformClick();
            await idle();
            Assert.Equal("예약 작업을 저장했습니다.", text("_status"));
            Assert.Equal("Ready", text("_taskState"));
            Assert.Equal("매일 03:00", text("_taskTrigger"));
            Assert.Equal(_command, text("_taskAction"));

            ((ComboBox)field("_type")).SelectedIndex = 1;
            ((Button)field("_save")).PerformClick();
            // _type index 1 is the weekly choice. The refusal for no checked day is asserted
            // without waiting, so the page gives it before any engine call.
            Assert.Equal("매주 실행은 하나 이상의 요일을 선택해주세요.", text("_status"));
            days["Monday"].Checked = days["Friday"].Checked = true;
            ((ComboBox)field("_hour")).SelectedIndex = 7;
            ((Button)field("_save")).PerformClick();
            await idle();
            Assert.Equal("매주 월, 금 07:00", text("_taskTrigger"));

            // A reload puts the task's trigger back into the editor.
            ((ComboBox)field("_type")).SelectedIndex = 0;
            days["Monday"].Checked = false;
            page.RefreshPage();
            await idle();
            Assert.Equal(1, ((ComboBox)field("_type")).SelectedIndex);
            Assert.Equal(new[] { "Monday", "Friday" }, days.Where(day => day.Value.Checked).Select(day => day.Key));
            Assert.Equal("07시", text("_hour"));

            // The confirmation is answered Yes from a timer that runs inside its modal loop.
            var confirm = new System.Windows.Forms.Timer { Interval = 100 };
            // PerformClick blocks until the dialog closes, so the timer is started before the
            // click. On the first tick that finds a form other than the page's, it stops and
            // answers Yes.
            confirm.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open != page.FindForm()) { confirm.Stop(); open.DialogResult = DialogResult.Yes; }
            };
            confirm.Start();
            ((Button)field("_delete")).PerformClick();
            confirm.Dispose();
            await idle();
            Assert.Equal("예약 작업을 삭제했습니다.", text("_status"));
            Assert.Equal("등록 안 됨", text("_taskState"));
            Assert.False(((Button)field("_delete")).Enabled);
        }

        /// <summary>
        /// Writes minimal task XML in UTF-16, matching its declaration, with the same exe and
        /// arguments as _command, and registers it at path through the stub. A nonzero exit fails
        /// the test.
        /// </summary>
        private void Foreign(string path)
        {
            string xml = Path.Combine(_root, "foreign.xml");
            File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
                + "<Actions><Exec><Command>" + Assembly.GetEntryAssembly().Location + "</Command><Arguments>--scheduled-run</Arguments></Exec></Actions></Task>",
                Encoding.Unicode);
            using (Process stub = Process.Start(new ProcessStartInfo(_stub, "/Create /TN \"" + path + "\" /XML \"" + xml + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot keep the stub from exiting.
                stub.StandardOutput.ReadToEnd();
                stub.WaitForExit();
                Assert.Equal(0, stub.ExitCode);
            }
        }

        /// <summary>
        /// Days are sent as a string array; with no days the engine gets an empty one.
        /// </summary>
        private EngineResponse Save(string type, string time, params string[] days)
        {
            var request = new EngineRequest { Action = "saveScheduler" };
            request.Data["Type"] = type;
            request.Data["Time"] = time;
            request.Data["Days"] = days;
            return EmbeddedEngine.CreateEngine(_root).ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }

        private EngineResponse Run(string action)
        {
            // The request carries no Data; a new engine is created on _root for each call.
            return EmbeddedEngine.CreateEngine(_root).ExecuteAsync(new EngineRequest { Action = action }, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
