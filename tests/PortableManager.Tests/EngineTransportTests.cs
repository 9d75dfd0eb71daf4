using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Engine;
using Xunit;

namespace PortableManager.Tests
{
    public class EngineTransportTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "PortableManager.EngineTests." + Guid.NewGuid().ToString("N"));

        public EngineTransportTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        [Fact]
        public void EngineSelfTestPingsThroughTheEmbeddedBridge()
        {
            ProcessPowerShellEngine engine = (ProcessPowerShellEngine)EmbeddedEngine.CreateEngine(_root);
            EngineResponse ping = Run(engine, new EngineRequest { Action = "ping" });
            Assert.True(ping.Success, ping.Message);
            // The next request goes to a host started ahead with the bridge already loaded.
            engine.StartHostEarly();
            Thread.Sleep(300);
            EngineResponse unknown = Run(engine, new EngineRequest { Action = "noSuchAction" });
            Assert.False(unknown.Success);
            Assert.Contains("noSuchAction", unknown.Message);
        }

        [Fact]
        public void TransportHardeningSelfTestPasses()
        {
            int code = TransportHardeningSelfTest.Run(_root);
            string[] lines = File.ReadAllLines(Path.Combine(_root, "ENGINE_TRANSPORT_HARDENING_SELFTEST.txt"));
            Assert.True(code == 0, string.Join("\n", lines));
            Assert.Equal("TRANSPORT_HARDENING_SELFTEST_PASS", lines[lines.Length - 1]);
        }

        [Fact]
        public void FailedExitKeepsErrorCodeAndAMissingResponseFails()
        {
            string busy = Script("busy.ps1",
                "[Console]::Out.WriteLine('{\"Success\":true,\"Message\":\"busy\",\"Data\":{\"ErrorCode\":\"ENGINE_BUSY\"}}')\nexit 3\n");
            EngineResponse response = Run(new ProcessPowerShellEngine(busy, _root), new EngineRequest { Action = "startupRecovery" });
            Assert.False(response.Success);
            Assert.Contains("종료 코드 3", response.Message);
            Assert.Equal("ENGINE_BUSY", EngineData.String(response.Data, "errorCode"));

            string silent = Script("silent.ps1", "Write-Host 'no json here'\n[Console]::Error.WriteLine('broken engine')\nexit 0\n");
            response = Run(new ProcessPowerShellEngine(silent, _root), new EngineRequest { Action = "ping" });
            Assert.False(response.Success);
            Assert.Contains("broken engine", response.Message);
        }

        [Fact]
        public void CancelDuringACommitWaitsForItThenKillsTheTree()
        {
            string committed = Path.Combine(_root, "committed.txt");
            string pidFile = Path.Combine(_root, "pwsh.pid");
            string script = Script("commit.ps1",
                "Set-Content -LiteralPath '" + pidFile + "' -Value $PID\n" +
                "[Console]::Out.WriteLine('##PM:progress {\"Status\":\"반영 중\",\"CommitInProgress\":true}')\n" +
                "Start-Sleep -Milliseconds 2000\n" +
                "Set-Content -LiteralPath '" + committed + "' -Value done\n" +
                "[Console]::Out.WriteLine('##PM:progress {\"Status\":\"정리\",\"CommitInProgress\":false}')\n" +
                "Start-Sleep -Seconds 30\n");
            int savedGrace = ProcessPowerShellEngine.CancelGraceMilliseconds;
            ProcessPowerShellEngine.CancelGraceMilliseconds = 500;
            try
            {
                CancellationTokenSource cancel = new CancellationTokenSource();
                List<EngineProgress> reports = new List<EngineProgress>();
                Reporter progress = new Reporter(p => { lock (reports) reports.Add(p); if (p.CommitInProgress) cancel.Cancel(); });
                Stopwatch watch = Stopwatch.StartNew();
                EngineResponse response = Run(new ProcessPowerShellEngine(script, _root), new EngineRequest { Action = "runUpdate" },
                    progress, null, cancel.Token);
                Assert.False(response.Success);
                Assert.True(EngineData.Boolean(response.Data, "Cancelled"));
                Assert.True(File.Exists(committed), "the commit was cut short");
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
                Assert.Contains(reports, p => p.CancelRequested && p.CommitInProgress && p.Status == "반영 중");
                // The dotnet pwsh tool runs PowerShell as a child of its launcher; that child must be gone too.
                string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
                if (Directory.Exists("/proc")) Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "PowerShell survived");
            }
            finally
            {
                ProcessPowerShellEngine.CancelGraceMilliseconds = savedGrace;
            }
        }

        [Fact]
        public async Task CoreHelpersStreamAskLockAndSaveTheConfig()
        {
            string folder = Path.Combine(_root, "engine");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            string config = Path.Combine(_root, "runtime", "config.json");
            File.WriteAllText(config, "{\"SchemaVersion\":4,\"Settings\":{\"Theme\":\"Normal\"},\"Apps\":[{\"Name\":\"한글\"}]}", new UTF8Encoding(true));
            File.WriteAllBytes(Path.Combine(folder, EmbeddedEngine.BridgeFileName), EmbeddedEngine.ResourceBytes(EmbeddedEngine.BridgeResource));
            string core = Encoding.UTF8.GetString(EmbeddedEngine.ResourceBytes(EmbeddedEngine.CoreResource)).TrimStart('\uFEFF') + @"
$script:EngineActions['testFrame'] = { param($Request)
    Write-EngineProgress -Status '단계' -Percent 50
    $reply = Request-EngineInteraction -Kind 'ArchiveDuplicateChoice' -Title '중복' -Data @{ Name = 'x' }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        Set-EngineValue $config.Settings 'Theme' 'Dark'
        Write-EngineConfig $config
        New-EngineResponse -Message 'OK' -Data ([ordered]@{ Accepted = $reply.Accepted; Answer = $reply.Answer; One = @('a'); Token = $Request.Data.Settings.GitHubToken })
    }
}
$script:EngineActions['testHold'] = { param($Request)
    Invoke-EngineLocked {
        Set-Content -LiteralPath (Join-Path $script:EngineProjectRoot 'held') -Value 1
        while (-not (Test-EngineCancelRequested)) { Start-Sleep -Milliseconds 50 }
        New-EngineResponse -Message 'released'
    }
}
";
            File.WriteAllText(Path.Combine(folder, EmbeddedEngine.CoreFileName), core, new UTF8Encoding(true));
            ProcessPowerShellEngine engine = new ProcessPowerShellEngine(Path.Combine(folder, EmbeddedEngine.BridgeFileName), _root);
            EngineRequest request = new EngineRequest { Action = "testFrame" };
            request.Data["Settings"] = new Dictionary<string, object> { { "GitHubToken", "tok-123" } };
            List<EngineProgress> reports = new List<EngineProgress>();
            Reporter progress = new Reporter(p => { lock (reports) reports.Add(p); });
            Func<EngineInteraction, bool> handler = interaction =>
            {
                Assert.Equal("x", EngineData.String(interaction.Data, "name"));
                interaction.Answer = "[]";
                return interaction.Kind == "ArchiveDuplicateChoice";
            };

            // A second run finds the mutation lock taken and answers ENGINE_BUSY.
            CancellationTokenSource release = new CancellationTokenSource();
            Task<EngineResponse> hold = engine.ExecuteStreamingAsync(new EngineRequest { Action = "testHold" }, null, null, release.Token);
            for (int i = 0; i < 200 && !File.Exists(Path.Combine(_root, "held")) && !hold.IsCompleted; i++) Thread.Sleep(50);
            EngineResponse busy = Run(engine, request, progress, handler);
            release.Cancel();
            Assert.Equal("released", (await hold).Message);
            Assert.Equal("ENGINE_BUSY", EngineData.String(busy.Data, "ErrorCode"));
            Assert.Contains("Normal", File.ReadAllText(config));

            EngineResponse response = Run(engine, request, progress, handler);
            Assert.True(response.Success, response.Message);
            Assert.Contains(reports, p => p.Status == "단계" && p.Percent == 50 && !p.CommitInProgress);
            Assert.True(EngineData.Boolean(response.Data, "Accepted"));
            Assert.Equal("[]", EngineData.String(response.Data, "Answer"));
            Assert.Single(EngineData.List(response.Data, "One"));
            Assert.Equal("tok-123", EngineData.String(response.Data, "Token"));
            Assert.Contains("\"Dark\"", File.ReadAllText(config));
            Assert.Contains("한글", File.ReadAllText(config));
            Assert.Contains("Normal", File.ReadAllText(config + ".bak"));
        }

        private string Script(string name, string body)
        {
            string path = Path.Combine(_root, name);
            File.WriteAllText(path, "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\n" + body, new UTF8Encoding(true));
            return path;
        }

        private static EngineResponse Run(IUpdaterEngine engine, EngineRequest request, IProgress<EngineProgress> progress = null,
            Func<EngineInteraction, bool> handler = null, CancellationToken token = default(CancellationToken))
        {
            return engine.ExecuteStreamingAsync(request, progress, handler, token).GetAwaiter().GetResult();
        }

        // Reports on the engine's thread, unlike Progress<T>, so the test sees every report before the call returns.
        private sealed class Reporter : IProgress<EngineProgress>
        {
            private readonly Action<EngineProgress> _report;
            public Reporter(Action<EngineProgress> report) { _report = report; }
            public void Report(EngineProgress value) { _report(value); }
        }
    }
}
