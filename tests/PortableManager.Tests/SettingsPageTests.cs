using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    // The settings page's jobs, pressed on the real page in a window with the embedded engine behind it.
    public class SettingsPageTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-settingspage-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;

        public SettingsPageTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            _config = Path.Combine(_root, "runtime", "config.json");
            File.WriteAllText(_config, "{\"SchemaVersion\":4,\"Settings\":{\"DefaultAppDir\":\"Apps\",\"Theme\":\"Normal\","
                + "\"BackupDir\":\"Elsewhere\",\"LogDir\":\"\"},\"Apps\":[]}");
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void SavesTheEditedValuesAndRereadsTheFile()
        {
            OnPage(async page =>
            {
                Field<TextBox>(page, "_defaultAppDir").Text = "Programs";
                Field<CheckBox>(page, "_makeVersionFolder").Checked = true;
                await Press(page, "_save", () => Status(page).StartsWith("설정 저장 완료"));
                Assert.Equal("Programs", Config().GetSettingString("DefaultAppDir", ""));
                Assert.Equal(1, Config().GetSettingInt("MakeVersionFolder", 0));

                File.WriteAllText(_config, File.ReadAllText(_config).Replace("\"Programs\"", "\"FromDisk\""));
                Field<TextBox>(page, "_githubToken").Text = "unsaved";
                await Press(page, "_reload", () => Field<TextBox>(page, "_defaultAppDir").Text == "FromDisk");
                Assert.Equal("", Field<TextBox>(page, "_githubToken").Text);
            });
        }

        [Fact]
        public void SavesAPortableTokenChecksItAgainstGitHubAndDeletesIt()
        {
            Assert.StartsWith("http://", UpstreamServer.BaseUrl);
            Func<string, bool> confirm = SettingsPage.TokenDeleteConfirmOverride;
            SettingsPage.TokenDeleteConfirmOverride = question => true;
            try
            {
                OnPage(async page =>
                {
                    Label status = Field<Label>(page, "_tokenStatus");
                    SettingsPage.TokenAuthPanel auth = Field<SettingsPage.TokenAuthPanel>(page, "_tokenAuth");
                    Assert.Equal("저장 토큰 없음", status.Text);
                    Field<ComboBox>(page, "_tokenStorage").SelectedIndex = 1;
                    await SaveToken(page, "ghp_stubToken0123456789abcdefABCDEF0123");
                    Assert.Equal("저장 토큰 있음 · 포터블 저장", status.Text);
                    await Press(page, "_checkToken", () => Status(page) == "GitHub API 인증 성공");
                    Assert.Contains("5,000", auth.DetailText);

                    await SaveToken(page, "ghp_revoked");
                    Assert.Equal("인증 확인 전", auth.TitleText);
                    await Press(page, "_checkToken", () => Status(page) == "GitHub 인증 실패");

                    await Press(page, "_clearToken", () => Status(page).StartsWith("저장된 GitHub 토큰을 삭제했습니다."));
                    Assert.Equal("저장 토큰 없음", status.Text);
                    Assert.Equal("", Config().GetSettingString("GitHubTokenFile", "x"));
                });
            }
            finally
            {
                SettingsPage.TokenDeleteConfirmOverride = confirm;
            }
        }

        [Fact]
        public void OpensTheLogFolderAndResetsTheBackupFolder()
        {
            var opened = new List<string>();
            Action<string> shellOpen = LogFolderOpener.ShellOpen;
            string projectRoot = LogFolderOpener.ProjectRoot;
            LogFolderOpener.ShellOpen = opened.Add;
            LogFolderOpener.ProjectRoot = _root;
            try
            {
                OnPage(async page =>
                {
                    await Press(page, "_openLogs", () => Status(page).StartsWith(LogFolderOpener.RequestedPrefix));
                    Assert.Equal(new[] { Path.Combine(_root, "logs") }, opened);

                    await Press(page, "_openBackups", () => Status(page).StartsWith("아직 백업 폴더가 없습니다."));
                    Assert.EndsWith(Path.Combine(_root, "Elsewhere"), Status(page));
                    await Press(page, "_backupDefault", () => Field<TextBox>(page, "_backupPath").Text == "Backups");
                    await Press(page, "_save", () => Status(page).StartsWith("설정 저장 완료"));
                    Assert.Equal("Backups", Config().GetSettingString("BackupDir", ""));
                });
            }
            finally
            {
                LogFolderOpener.ShellOpen = shellOpen;
                LogFolderOpener.ProjectRoot = projectRoot;
            }
        }

        private static async Task SaveToken(SettingsPage page, string token)
        {
            Field<TextBox>(page, "_githubToken").Text = token;
            await Press(page, "_save", () => Status(page).StartsWith("설정 저장 완료"));
        }

        // Shows the page in a window on the tests' one UI thread, as the program does, and waits for the token status.
        private void OnPage(Func<SettingsPage, Task> job)
        {
            RecordsEngineTests.OnUi(async () =>
            {
                var repository = new ConfigRepository(_config);
                repository.Load();
                using (var form = new Form { Width = 1400, Height = 900 })
                {
                    var page = new SettingsPage(repository, EmbeddedEngine.CreateEngine(_root));
                    form.Controls.Add(page);
                    form.Show();
                    page.RefreshPage();
                    await Until(() => Field<Label>(page, "_tokenStatus").Text != "저장 토큰 확인 중...");
                    await job(page);
                }
            });
        }

        private static async Task Press(SettingsPage page, string button, Func<bool> done)
        {
            Field<Button>(page, button).PerformClick();
            await Until(done, () => "after " + button + ": " + Status(page));
        }

        private static async Task Until(Func<bool> done, Func<string> seen = null)
        {
            for (int i = 0; i < 1200 && !done(); i++) await Task.Delay(50);
            Assert.True(done(), "the page did not get there " + (seen == null ? "" : seen()));
        }

        private static string Status(SettingsPage page) { return Field<Label>(page, "_status").Text; }

        private static T Field<T>(SettingsPage page, string name)
        {
            return (T)typeof(SettingsPage).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
        }

        private ConfigRepository Config()
        {
            var config = new ConfigRepository(_config);
            config.Load();
            return config;
        }
    }
}
