/*
 * Runs a self-test of the PowerShell process transport. It writes small PowerShell fixture scripts
 * into a fresh temporary folder and drives ProcessPowerShellEngine against them. Run calls four
 * checks in a fixed order. Each check either appends one [PASS] line to a shared list or throws
 * through Assert on its first failed condition. The list ends with a pass or fail marker, plus any
 * exception text, and is written to an evidence file under the runtime root; the result comes back
 * as exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PortableManager.App.Engine
{
    internal static class TransportHardeningSelfTest
    {
        /// <summary>
        /// Returns 0 only when all four checks pass. Any exception, including an Assert failure,
        /// stops the run at that check, so the later checks are skipped. The evidence file then
        /// lists the passes so far, the fail marker and the exception text.
        /// </summary>
        public static int Run(string runtimeRoot)
        {
            string evidencePath = Path.Combine(runtimeRoot, "ENGINE_TRANSPORT_HARDENING_SELFTEST.txt");
            List<string> lines = new List<string>();
            // The N-format GUID makes the folder name unique per run, so leftover or concurrent
            // runs never share fixture files.
            string testRoot = Path.Combine(Path.GetTempPath(), "PortableManager.TransportTest." + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(testRoot);
                TestNonZeroExitCannotSucceed(testRoot, lines);
                TestSensitiveTokenNotWrittenToRequest(testRoot, lines);
                TestStaleLegacyRequestCleanup(testRoot, lines);
                TestBoundedStreamingCancellationAndChildCleanup(testRoot, lines);
                lines.Add("TRANSPORT_HARDENING_SELFTEST_PASS");
                File.WriteAllLines(evidencePath, lines.ToArray(), new UTF8Encoding(true));
                return 0;
            }
            catch (Exception exception)
            {
                lines.Add("TRANSPORT_HARDENING_SELFTEST_FAIL");
                lines.Add(exception.ToString());
                // Writing evidence on the failure path is best-effort, so an I/O error here cannot
                // replace the return code 1.
                try { File.WriteAllLines(evidencePath, lines.ToArray(), new UTF8Encoding(true)); } catch { }
                return 1;
            }
            finally
            {
                // Removal of the temporary folder is attempted whatever the outcome;
                // TryDeleteDirectory swallows any error.
                TryDeleteDirectory(testRoot);
            }
        }

        /// <summary>
        /// The fixture prints JSON claiming Success=true and then exits with code 17. The engine
        /// must let the exit code win over the body, and its failure message must still carry the
        /// number 17.
        /// </summary>
        private static void TestNonZeroExitCannotSucceed(string testRoot, List<string> lines)
        {
            string script = Path.Combine(testRoot, "exit17.ps1");
            File.WriteAllText(script,
                "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\r\n" +
                "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)\r\n" +
                "[Console]::Out.WriteLine('{\"Success\":true,\"Action\":\"ping\",\"Message\":\"fake-success\",\"Data\":{}}')\r\n" +
                "exit 17\r\n", new UTF8Encoding(true));
            // Each fixture declares the same three parameters: RequestFile, ProjectRoot and
            // ControlDirectory.
            ProcessPowerShellEngine engine = new ProcessPowerShellEngine(script, testRoot);
            // Blocks synchronously on the async call; no cancellation is needed because the script
            // exits at once.
            EngineResponse response = engine.ExecuteAsync(new EngineRequest { Action = "ping" }, System.Threading.CancellationToken.None)
                .GetAwaiter().GetResult();
            Assert(!response.Success, "non-zero exit with Success=true JSON must fail");
            Assert((response.Message ?? "").IndexOf("17", StringComparison.Ordinal) >= 0, "non-zero exit failure should preserve exit code");
            lines.Add("[PASS] non-zero exit cannot masquerade as success");
        }

        private static void TestSensitiveTokenNotWrittenToRequest(string testRoot, List<string> lines)
        {
            // The GUID suffix makes the token unique per run and contains only hex digits. It can
            // therefore sit inside a single-quoted PowerShell literal without escaping.
            string token = "FAKE_GITHUB_TOKEN_" + Guid.NewGuid().ToString("N");
            string evidencePath = Path.Combine(testRoot, "token-evidence.txt");
            string script = Path.Combine(testRoot, "token.ps1");
            // The fixture reads the request file and the PORTABLE_MANAGER_GITHUB_TOKEN_ONCE
            // variable. It records "inRequest|envMatches" in the evidence file and echoes both
            // flags as JSON.
            File.WriteAllText(script,
                "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\r\n" +
                "$content = Get-Content -LiteralPath $RequestFile -Raw -Encoding UTF8\r\n" +
                "$secret = [string]$env:PORTABLE_MANAGER_GITHUB_TOKEN_ONCE\r\n" +
                "$contains = $content.Contains('" + token + "')\r\n" +
                "$envOk = ($secret -eq '" + token + "')\r\n" +
                "Set-Content -LiteralPath '" + EscapePowerShellSingleQuoted(evidencePath) + "' -Value (($contains.ToString()) + '|' + ($envOk.ToString())) -Encoding UTF8\r\n" +
                "$data = @{ RequestContainsSecret = $contains; EnvironmentTokenMatches = $envOk }\r\n" +
                "$result = [pscustomobject]@{ Success = $true; Action = 'saveSettings'; Message = 'OK'; Data = $data }\r\n" +
                "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)\r\n" +
                "[Console]::Out.WriteLine(($result | ConvertTo-Json -Compress -Depth 5))\r\n" +
                "exit 0\r\n", new UTF8Encoding(true));

            Dictionary<string, object> settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            settings["GitHubToken"] = token;
            settings["Theme"] = "Normal";
            EngineRequest request = new EngineRequest { Action = "saveSettings" };
            request.Data["Settings"] = settings;
            ProcessPowerShellEngine engine = new ProcessPowerShellEngine(script, testRoot);
            EngineResponse response = engine.ExecuteAsync(request, System.Threading.CancellationToken.None)
                .GetAwaiter().GetResult();
            Assert(response.Success, "sensitive-token transport fixture should succeed");
            string evidence = File.ReadAllText(evidencePath, Encoding.UTF8).Trim();
            // The expected text False|True means the token is absent from the request file and
            // equal to the environment variable. PowerShell booleans print as True/False, so the
            // compare ignores case.
            Assert(evidence.Equals("False|True", StringComparison.OrdinalIgnoreCase), "token must be absent from request JSON and present only in one-time environment");
            lines.Add("[PASS] GitHub token is not written to request JSON");
        }

        private static void TestStaleLegacyRequestCleanup(string testRoot, List<string> lines)
        {
            // Creates a file shaped like a request file directly in the system temp folder,
            // outside testRoot. It is backdated one hour so that it counts as stale.
            string staleFile = Path.Combine(Path.GetTempPath(), "PortableManager." + Guid.NewGuid().ToString("N") + ".request.json");
            File.WriteAllText(staleFile, "FAKE_OLD_SECRET", new UTF8Encoding(false));
            File.SetLastWriteTimeUtc(staleFile, DateTime.UtcNow.Subtract(TimeSpan.FromHours(1)));
            string script = Path.Combine(testRoot, "cleanup.ps1");
            File.WriteAllText(script,
                "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\r\nexit 0\r\n",
                new UTF8Encoding(true));
            // Only the constructor runs here, so the assertion below requires that building an
            // engine alone deletes the stale file.
            new ProcessPowerShellEngine(script, testRoot);
            Assert(!File.Exists(staleFile), "stale legacy request file should be removed");
            lines.Add("[PASS] stale legacy request JSON cleanup");
        }

        /// <summary>
        /// The fixture starts a hidden child PowerShell that sleeps 30 seconds, writes the child's
        /// PID to child.pid, then sleeps 30 seconds itself and ignores cancellation. Cancelling
        /// after 500 ms must give a non-success response marked Cancelled within 16 seconds. The
        /// child must be gone shortly afterwards.
        /// </summary>
        private static void TestBoundedStreamingCancellationAndChildCleanup(string testRoot, List<string> lines)
        {
            string pidFile = Path.Combine(testRoot, "child.pid");
            string script = Path.Combine(testRoot, "ignore-cancel.ps1");
            string content =
                "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\r\n" +
                "$child = Start-Process powershell.exe -ArgumentList '-NoProfile','-NonInteractive','-Command','Start-Sleep -Seconds 30' -PassThru -WindowStyle Hidden\r\n" +
                "Set-Content -LiteralPath '" + EscapePowerShellSingleQuoted(pidFile) + "' -Value $child.Id -Encoding ASCII\r\n" +
                "Start-Sleep -Seconds 30\r\n" +
                "exit 0\r\n";
            File.WriteAllText(script, content, new UTF8Encoding(true));
            ProcessPowerShellEngine engine = new ProcessPowerShellEngine(script, testRoot);
            System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
            cancellation.CancelAfter(500);
            Stopwatch stopwatch = Stopwatch.StartNew();
            EngineResponse response = engine.ExecuteStreamingAsync(
                new EngineRequest { Action = "runUpdate" },
                null,
                null,
                cancellation.Token).GetAwaiter().GetResult();
            stopwatch.Stop();
            Assert(!response.Success, "ignored streaming cancellation must not report success");
            Assert(EngineData.Boolean(response.Data, "Cancelled", false), "forced streaming termination should be classified as Cancelled");
            Assert(stopwatch.Elapsed < TimeSpan.FromSeconds(16), "non-commit cancellation should be bounded by the grace timeout");
            int childPid = -1;
            // The PID file is missing if the script was stopped before writing it, and TryParse
            // leaves childPid at 0 on bad text. Either case skips the child check.
            if (File.Exists(pidFile))
            {
                int.TryParse(File.ReadAllText(pidFile, Encoding.ASCII).Trim(), out childPid);
            }
            if (childPid > 0)
            {
                // A short pause gives process teardown time to finish before liveness is sampled.
                System.Threading.Thread.Sleep(500);
                bool alive = IsProcessAlive(childPid);
                if (alive)
                {
                    // The stray child is killed before the assert, so a failing run does not leave
                    // a 30-second sleeper behind.
                    try { Process.GetProcessById(childPid).Kill(); } catch { }
                }
                Assert(!alive, "PowerShell child process should be killed with the transport Job Object");
            }
            lines.Add("[PASS] non-commit streaming cancellation is bounded and descendants are cleaned");
        }

        /// <summary>
        /// GetProcessById throws when no process has that ID, and that case is reported as not
        /// alive.
        /// </summary>
        private static bool IsProcessAlive(int pid)
        {
            try
            {
                Process process = Process.GetProcessById(pid);
                bool alive = !process.HasExited;
                process.Dispose();
                return alive;
            }
            catch { return false; }
        }

        /// <summary>
        /// A single-quoted PowerShell string embeds a quote by doubling it; null becomes an empty
        /// string.
        /// </summary>
        private static string EscapePowerShellSingleQuoted(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        private static void Assert(bool condition, string message)
        {
            // The thrown message ends up in the evidence file through Run's catch block.
            if (!condition) throw new InvalidOperationException(message);
        }

        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }
    }
}
