using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Engine;
using Xunit;

namespace PortableManager.Tests
{
    /// <summary>
    /// One stand-in server (stubs/upstream.py) for the whole test run, on a free loopback port. Its address
    /// goes in PORTABLE_MANAGER_UPSTREAM once, so every engine the tests start talks to it. The server
    /// stops when the run ends (its standard input closes). Log holds its request lines.
    /// </summary>
    internal static class UpstreamServer
    {
        private static readonly Lazy<string> Address = new Lazy<string>(Start);
        internal static readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

        internal static string BaseUrl { get { return Address.Value; } }

        private static string Start()
        {
            string dir = Path.GetDirectoryName(typeof(UpstreamServer).Assembly.Location);
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "upstream.py"))) dir = Path.GetDirectoryName(dir);
            if (dir == null) throw new InvalidOperationException("stubs/upstream.py not found");
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "upstream.py") + "\" --port 0 --exit-on-eof")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            Process server = Process.Start(info);
            server.ErrorDataReceived += (sender, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
            server.BeginErrorReadLine();
            Task<string> first = server.StandardOutput.ReadLineAsync();
            if (!first.Wait(TimeSpan.FromSeconds(20)) || first.Result == null || !first.Result.StartsWith("upstream: "))
            {
                try { server.Kill(); } catch { }
                throw new InvalidOperationException("stubs/upstream.py did not start");
            }
            AppDomain.CurrentDomain.ProcessExit += delegate { try { server.Kill(); } catch { } };
            string url = first.Result.Substring("upstream: ".Length).Trim();
            Environment.SetEnvironmentVariable("PORTABLE_MANAGER_UPSTREAM", url);
            return url;
        }

        internal static bool Logged(string line)
        {
            for (int i = 0; i < 40; i++)
            {
                if (Log.Contains(line)) return true;
                Thread.Sleep(50);
            }
            return false;
        }
    }

    public class UpstreamWebPathTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "PortableManager.UpstreamTests." + Guid.NewGuid().ToString("N"));

        public UpstreamWebPathTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        [Fact]
        public void EngineWebPathReachesGitHubReleasesAndVendorPagesUnderTheirLogicalUrls()
        {
            Assert.StartsWith("http://127.0.0.1:", UpstreamServer.BaseUrl);
            string folder = Path.Combine(_root, "engine");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, EmbeddedEngine.BridgeFileName), EmbeddedEngine.ResourceBytes(EmbeddedEngine.BridgeResource));
            string core = Encoding.UTF8.GetString(EmbeddedEngine.ResourceBytes(EmbeddedEngine.CoreResource)).TrimStart('\uFEFF') + @"
$script:EngineActions['testWeb'] = { param($Request)
    $token = 'ghp_stubToken0123456789abcdefABCDEF0123'
    $releases = Invoke-EngineWebRequest -Uri 'https://api.github.com/repos/alphasoft/quickview/releases?per_page=10' -Token $token
    $list = $releases.Text | ConvertFrom-Json
    $user = Invoke-EngineWebRequest -Uri 'https://api.github.com/user' -Token $token
    $page = Invoke-EngineWebRequest -Uri 'http://www.beta-works.example/download.html' -Token $token
    $file = Invoke-EngineWebRequest -Uri 'https://www.alpha-soft.example/get/QuickView-2.5.0-portable.zip' -Method HEAD
    $refused = Invoke-EngineWebRequest -Uri 'https://www.gamma-tools.example/'
    New-EngineResponse -Data ([ordered]@{
        Tags = @($list | ForEach-Object { [string]$_.tag_name }); Login = [string]($user.Text | ConvertFrom-Json).login
        PageUrl = $page.Url; PageText = $page.Text; FileUrl = $file.Url; FileStatus = $file.StatusCode
        FileLength = $file.ContentLength; Refused = $refused.StatusCode })
}
";
            File.WriteAllText(Path.Combine(folder, EmbeddedEngine.CoreFileName), core, new UTF8Encoding(true));
            ProcessPowerShellEngine engine = new ProcessPowerShellEngine(Path.Combine(folder, EmbeddedEngine.BridgeFileName), _root);
            EngineResponse response = engine.ExecuteStreamingAsync(new EngineRequest { Action = "testWeb" }, null, null, CancellationToken.None)
                .GetAwaiter().GetResult();

            Assert.True(response.Success, response.Message);
            // The release list comes newest first, the pre-release included.
            Assert.Equal(new[] { "v2.6.0-beta.1", "v2.5.0", "v2.4.0" }, EngineData.List(response.Data, "Tags").Cast<object>().Select(Convert.ToString));
            Assert.Equal("stub-user", EngineData.String(response.Data, "Login"));
            Assert.Equal("http://www.beta-works.example/download.html", EngineData.String(response.Data, "PageUrl"));
            Assert.Contains("download.php?file=Notely-1.1.0-x64.zip", EngineData.String(response.Data, "PageText"));
            // The CDN redirect is followed, and the URL the engine keeps is the logical one.
            Assert.Equal("https://dl2.cdn-alpha.example/files/QuickView-2.5.0-portable.zip", EngineData.String(response.Data, "FileUrl"));
            Assert.Equal(200, EngineData.Int32(response.Data, "FileStatus", 0));
            Assert.True(EngineData.Int64(response.Data, "FileLength", 0) > 0);
            Assert.Equal(403, EngineData.Int32(response.Data, "Refused", 0));
            // The token went to GitHub only; the http page was asked for as http.
            Assert.True(UpstreamServer.Logged("upstream: GET https://api.github.com/user -> 200 (auth)"));
            Assert.True(UpstreamServer.Logged("upstream: GET http://www.beta-works.example/download.html -> 200"));
        }
    }
}
