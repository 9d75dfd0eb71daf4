using System;
using System.Diagnostics;
using System.IO;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    public class ScheduledRunTests
    {
        /// <summary>
        /// Runs the built exe with --scheduled-run beside a config whose only apps are inactive or
        /// purpose-bound: it must exit 0 without an engine and say why in its log.
        /// </summary>
        [Fact]
        public void ScheduledRunWithNoManagedActiveAppsExitsCleanWithoutEngine()
        {
            string root = Path.Combine(Path.GetTempPath(), "pm-sched-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "runtime"));
            try
            {
                string exe = Path.Combine(root, "PortableManager.exe");
                File.Copy(typeof(AppPurposes).Assembly.Location, exe);
                File.WriteAllText(Path.Combine(root, "runtime", "config.json"),
                    "{\"SchemaVersion\":4,\"Settings\":{},\"Apps\":[" +
                    "{\"Name\":\"Off\",\"Repo\":\"o/off\",\"InstallPath\":\"Apps\\\\Off\",\"Inactive\":true}," +
                    "{\"Name\":\"Watch\",\"Repo\":\"o/watch\",\"Purpose\":\"VersionOnly\"}]}");
                bool mono = Type.GetType("Mono.Runtime") != null;
                var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--scheduled-run")
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root
                };
                using (Process run = Process.Start(start))
                {
                    Assert.True(run.WaitForExit(60000), "the scheduled run did not end");
                    Assert.Equal(0, run.ExitCode);
                }
                string log = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "logs"), "CSharpUI_*.log")[0]);
                Assert.Contains("SCHEDULED_RUN_SKIPPED_OTHER_LISTS 1", log);
                Assert.Contains("SCHEDULED_RUN_SKIPPED_INACTIVE 1", log);
                Assert.Contains("SCHEDULED_RUN_NO_APPS", log);
                Assert.DoesNotContain("ENGINE_PREPARED", log);
                Assert.DoesNotContain("SCHEDULED_RUN_END", log);
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Runs the built exe with --scheduled-run against the stand-in server: two active managed
        /// programs are both updated and the run exits 0; with a refused source added it exits 1.
        /// </summary>
        [Fact]
        public void ScheduledRunUpdatesActiveProgramsAndExitsOneOnABrokenSource()
        {
            Assert.StartsWith("http://127.0.0.1:", UpstreamServer.BaseUrl);
            string root = Path.Combine(Path.GetTempPath(), "pm-sched-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "runtime"));
            try
            {
                string exe = Path.Combine(root, "PortableManager.exe");
                File.Copy(typeof(AppPurposes).Assembly.Location, exe);
                File.WriteAllText(Path.Combine(root, "runtime", "ALLOW_REAL_UPDATES.flag"), "");
                string apps = "{'Name':'QuickView','Repo':'alphasoft/quickview','AssetRegex':'QuickView-*-win64.zip','InstallPath':'Apps/QuickView','CurrentVersion':'2.4.0'},"
                    + "{'Name':'Notely','Repo':'betaworks/notely','AssetRegex':'*_x64.7z','InstallPath':'Apps/Notely','CurrentVersion':'1.0.0','MoveDirUp':true}";
                Assert.Equal(0, RunScheduled(root, exe, apps));
                Assert.Contains("QuickView 2.5.0", File.ReadAllText(Path.Combine(root, "Apps", "QuickView", "QuickView.exe")));
                Assert.Contains("Notely 1.1.0", File.ReadAllText(Path.Combine(root, "Apps", "Notely", "Notely.exe")));
                Assert.Equal(1, RunScheduled(root, exe, apps + ",{'Name':'Vault','Repo':'closedorg/vault','AssetRegex':'*.zip','InstallPath':'Apps/Vault'}"));
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        private static int RunScheduled(string root, string exe, string apps)
        {
            File.WriteAllText(Path.Combine(root, "runtime", "config.json"), ("{'SchemaVersion':4,'Settings':{'7ZipPath':'/usr/bin/7z',"
                + "'GitHubToken':'ghp_stubToken0123456789abcdefABCDEF0123'},'Apps':[" + apps + "]}").Replace('\'', '"'));
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--scheduled-run")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root
            };
            using (Process run = Process.Start(start))
            {
                Assert.True(run.WaitForExit(120000), "the scheduled run did not end");
                return run.ExitCode;
            }
        }
    }
}
