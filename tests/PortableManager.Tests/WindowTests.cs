using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PortableManager.App;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    // The jobs of the main window, run through MainForm and the real pages on a UI thread (under Xvfb),
    // with the embedded engine, as the program runs them after its start.
    [Collection("Window")]
    public class WindowTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-window-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;

        // A few programs of each purpose, some inactive, some with a category.
        private const string Apps =
            "{\"Name\":\"Kappa\",\"SourceType\":\"GitHub\",\"Repo\":\"kappa/kappa\",\"CurrentVersion\":\"5\",\"InstallPath\":\"Apps\\\\Kappa\",\"Category\":\"도구\"},"
            + "{\"Name\":\"Alpha\",\"SourceType\":\"GitHub\",\"Repo\":\"alpha-dev/alpha\",\"CurrentVersion\":\"1.2.0\",\"InstallPath\":\"Apps\\\\Alpha\",\"Category\":\"도구\"},"
            + "{\"Name\":\"Beta\",\"SourceType\":\"GitHub\",\"Repo\":\"beta-org/beta\",\"CurrentVersion\":\"2.0.1\",\"InstallPath\":\"Apps\\\\Beta\"},"
            + "{\"Name\":\"Gamma\",\"SourceType\":\"GitHub\",\"Repo\":\"gamma/gamma\",\"CurrentVersion\":\"0.9\",\"InstallPath\":\"Apps\\\\Gamma\",\"Inactive\":true},"
            + "{\"Name\":\"Delta\",\"SourceType\":\"GitHub\",\"Repo\":\"delta/delta\",\"CurrentVersion\":\"3.1\",\"Purpose\":\"VersionOnly\",\"Category\":\"도구\"},"
            + "{\"Name\":\"Epsilon\",\"SourceType\":\"GitHub\",\"Repo\":\"eps/eps\",\"Purpose\":\"VersionOnly\",\"Inactive\":true},"
            + "{\"Name\":\"Zeta\",\"SourceType\":\"GitHub\",\"Repo\":\"zeta/zeta\",\"Purpose\":\"Installer\",\"InstallPath\":\"Installers\\\\Zeta\"}";

        public WindowTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            Directory.CreateDirectory(Path.Combine(_root, "Apps", "Alpha"));
            _config = Path.Combine(_root, "runtime", "config.json");
            File.WriteAllText(_config, "{\"SchemaVersion\":4,\"Settings\":{\"Theme\":\"Normal\",\"HelpTextFontSizeTenths\":110},\"Apps\":[" + Apps + "]}");
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void StartListsTheProgramsShowsEngineAndLockAndNavigatesByRailAndKeys()
        {
            Ui(() =>
            {
                MainForm form = Open();
                ProgramManagerPage page = Get<ProgramManagerPage>(form, "_programManagerPage");
                Assert.Equal(new[] { "Kappa", "Alpha", "Beta" }, Names(page));
                Control bar = Get<Control>(form, "_statusBar");
                Assert.Equal("PowerShell 엔진 연결됨", Get<string>(bar, "_engineText"));
                Assert.Equal("DEV 잠금", Get<string>(bar, "_mode"));

                // Keys 1-5 (not while typing), the rail, and Esc back out of the editor.
                string[] keys = { "manager", "add", "scheduler", "help", "settings" };
                for (int i = 4; i >= 0; i--)
                {
                    form.ActiveControl = null;
                    Call(form, "OnKeyDown", new KeyEventArgs(Keys.D1 + i));
                    Assert.Equal(keys[i], Get<string>(form, "_currentPageKey"));
                }
                NavRail rail = Get<NavRail>(form, "_rail");
                Call(rail, "Raise", "help");
                Assert.Equal("help", rail.ActiveKey);
                Assert.True(Get<Dictionary<string, Control>>(form, "_pages")["help"].Visible);
                Call(rail, "Raise", "manager");
                Call(page, "BeginEditRow", Rows(page)[0]);
                Until(() => page.CanShellCancel, "the editor opens");
                Assert.True(form.CanShellCancel());
                Message esc = new Message();
                Assert.True((bool)Call(form, "ProcessCmdKey", esc, Keys.Escape));
                Until(() => !page.CanShellCancel, "Esc leaves the editor");
                Close(form);
            });
        }

        [Fact]
        public void ListsTabsFiltersSearchSortAndViewAndTheChoicesSurviveARestart()
        {
            Ui(() =>
            {
                MainForm form = Open();
                ProgramManagerPage page = Get<ProgramManagerPage>(form, "_programManagerPage");
                SegmentedControl lists = Get<SegmentedControl>(page, "_listSwitch");
                lists.SelectedIndex = 1;
                Assert.Equal(new[] { "Delta" }, Names(page));
                lists.SelectedIndex = 2;
                Assert.Equal(new[] { "Zeta" }, Names(page));
                lists.SelectedIndex = 3;
                Assert.True(page.LinkMode);
                lists.SelectedIndex = 4;
                Assert.Equal(2, Get<LinkListView>(page, "_inactiveView").ShownCount);
                lists.SelectedIndex = 0;
                Assert.Equal(new[] { "Kappa", "Alpha", "Beta" }, Names(page));

                SegmentedControl status = Get<SegmentedControl>(page, "_statusFilter");
                status.SelectedIndex = ProgramManagerPage.TopIndexOf(ProgramManagerPage.StatusView.Latest);
                Assert.Empty(Names(page));
                status.SelectedIndex = ProgramManagerPage.TopIndexOf(ProgramManagerPage.StatusView.Unchecked);
                Assert.Equal(3, Names(page).Length);
                status.SelectedIndex = 0;
                Call(page, "SetCategoryFilter", Get<CategoryStore>(page, "_categories").FindByName("도구").Id);
                Assert.Equal(new[] { "Kappa", "Alpha" }, Names(page));
                Call(page, "SetCategoryFilter", "");
                // A digit typed on the list opens the search popup with it, which filters at once (small list, then deferred).
                foreach (var typed in new[] { new { Key = "5", Immediate = true, Names = "Kappa" }, new { Key = "2", Immediate = false, Names = "Alpha Beta" } })
                {
                    string seen = null;
                    WhenShown<ProgramManagerPage.SearchPopupForm>(popup => { seen = string.Join(" ", Names(page)); popup.Confirm(); });
                    Get<SearchBox>(page, "_search").ImmediateSearch = typed.Immediate;
                    Call(page, "ShowSearchPopup", Get<AppLibraryView>(page, "_grid"), typed.Key);
                    Assert.Equal(typed.Names, seen);
                }
                Get<SearchBox>(page, "_search").InnerTextBox.Text = "bet";
                Until(() => Names(page).SequenceEqual(new[] { "Beta" }), "the search narrows the list");
                Get<SearchBox>(page, "_search").InnerTextBox.Text = "";
                Until(() => Names(page).Length == 3, "the search is cleared");

                Call(page, "SetSortMode", "Name");
                Assert.Equal(new[] { "Alpha", "Kappa", "Beta" }, Names(page));
                Get<SegmentedControl>(page, "_viewSwitch").SelectedIndex = 1;
                Assert.Equal(LibraryViewMode.Grid, Get<AppLibraryView>(page, "_grid").Mode);
                lists.SelectedIndex = 1;
                Close(form);
            });
            Assert.Contains("\"Grid\"", File.ReadAllText(Path.Combine(_root, "runtime", UiStateStore.FileName)));
            Ui(() =>
            {
                ProgramManagerPage page = Get<ProgramManagerPage>(Open(), "_programManagerPage");
                Assert.Equal(1, Get<SegmentedControl>(page, "_listSwitch").SelectedIndex);
                Assert.Equal(LibraryViewMode.Grid, Get<AppLibraryView>(page, "_grid").Mode);
                Assert.Equal("Name", Get<string>(page, "_sortMode"));
            });
        }

        [Fact]
        public void AMemoIsWrittenShownByMiddleClickAndDeleted()
        {
            Ui(() =>
            {
                MainForm form = Open();
                ProgramManagerPage page = Get<ProgramManagerPage>(form, "_programManagerPage");
                string answer = "포터블 메모";
                page.MemoEditPrompt = (name, current) => answer;
                AppItem alpha = Rows(page)[1];
                Call(page, "BeginEditRow", alpha);
                Until(() => page.CanShellCancel, "the editor opens");
                Control memoButton = Get<Control>(Get<AppEditorControl>(page, "_editor"), "_memoButton");
                Call(memoButton, "OnClick", EventArgs.Empty);
                Assert.Equal(answer, page.Memos.Get(alpha.EngineId, "Alpha"));

                // The middle button over the window shows the memo; over the memo it closes it.
                var filter = Get<IMessageFilter>(form, "_inputFilter");
                Action<IntPtr> middle = handle =>
                {
                    Message down = Message.Create(handle, 0x0207, IntPtr.Zero, IntPtr.Zero), up = Message.Create(handle, 0x0208, IntPtr.Zero, IntPtr.Zero);
                    Assert.True(filter.PreFilterMessage(ref down) && filter.PreFilterMessage(ref up));
                };
                middle(Get<Control>(page, "_grid").Handle);
                Until(() => page.OpenMemoView != null && page.OpenMemoView.Visible, "the memo window shows");
                Assert.Equal(answer, page.OpenMemoView.BodyText);
                middle(page.OpenMemoView.Handle);
                Until(() => page.OpenMemoView == null, "the memo window closes");

                answer = "";
                Call(memoButton, "OnClick", EventArgs.Empty);
                Assert.False(page.Memos.Has(alpha.EngineId, "Alpha"));
            });
        }

        [Fact]
        public void CategoriesAreAssignedFromTheMenuByDraggingOntoAGroupAndManaged()
        {
            Ui(() =>
            {
                ProgramManagerPage page = Get<ProgramManagerPage>(Open(), "_programManagerPage");
                CategoryStore categories = Get<CategoryStore>(page, "_categories");
                AppLibraryView grid = Get<AppLibraryView>(page, "_grid");
                CategoryInfo tools = categories.FindByName("도구");
                AppItem beta = Rows(page)[2];
                grid.SelectOnly(beta, false);
                var menu = new ToolStripMenuItem();
                Call(page, "BuildAssignCategoryItems", menu.DropDownItems);
                menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "도구").PerformClick();
                Assert.Equal(tools.Id, categories.Resolve(beta).Id);
                Assert.Equal(new[] { "Kappa", "Alpha", "Beta" }, Names(page));

                // Drag Alpha by the mouse onto the header of the uncategorised group.
                CategoryInfo other = categories.Add("기타", System.Drawing.Color.Teal);
                categories.Assign(beta, other.Id);
                Call(page, "ApplyView");
                var entries = Get<System.Collections.IList>(grid, "_entries").Cast<object>().ToList();
                Func<Func<object, bool>, System.Drawing.Point> at = pick =>
                {
                    var bounds = Get<System.Drawing.Rectangle>(entries.First(pick), "Bounds");
                    return new System.Drawing.Point(bounds.X + 20, bounds.Y + bounds.Height / 2 - Get<int>(grid, "_scrollY") + Get<int>(grid, "HeaderHeight"));
                };
                var from = at(e => Get<AppItem>(e, "Item") != null && Get<AppItem>(e, "Item").Name == "Alpha");
                var to = at(e => Get<bool>(e, "IsHeader") && Get<CategoryInfo>(e, "Category").Id == other.Id);
                // Escape cancels the drag; moving on with the button still held does not start it again.
                Call(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
                Call(grid, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
                Call(grid, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Call(grid, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y + 1, 0));
                Call(grid, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y + 1, 0));
                Assert.NotEqual(other.Id, categories.Resolve(Rows(page).First(r => r.Name == "Alpha")).Id);
                Call(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
                Call(grid, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
                Call(grid, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y + 1, 0));
                Call(grid, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y + 1, 0));
                Assert.Equal(other.Id, categories.Resolve(Rows(page).First(r => r.Name == "Alpha")).Id);

                // The manager dialog moves "기타" up before "도구"; the order is saved at once.
                WhenShown<CategoryManagerDialog>(dialog =>
                {
                    var list = Get<ListView>(dialog, "_list");
                    list.Items.Cast<ListViewItem>().First(i => i.Text.StartsWith("기타")).Selected = true;
                    Call(dialog, "MoveSelected", -1);
                    dialog.Close();
                });
                Call(page, "ManageCategories");
                Assert.True(categories.OrderOf(other.Id) < categories.OrderOf(tools.Id));
                Assert.True(new CategoryStore(Path.Combine(_root, "runtime")).OrderOf(other.Id) < new CategoryStore(Path.Combine(_root, "runtime")).OrderOf(tools.Id));
            });
        }

        [Fact]
        public void LinksAreRegisteredOpenedEditedCopiedCategorisedSortedBackedUpRestoredDeactivatedAndDeleted()
        {
            var opened = new List<string>();
            LinkOpener.OpenOverride = opened.Add;
            try
            {
                Ui(() =>
                {
                    MainForm form = Open();
                    form.ShowLinkEntry();
                    var add = (AddProgramPage)Get<Dictionary<string, Control>>(form, "_pages")["add"];
                    foreach (string[] link in new[] { new[] { "Zulu 문서", "1.0", "https://zulu.example/docs" }, new[] { "Alpha 홈", "v2.5", "https://alpha.example/" } })
                    {
                        Get<TextBox>(add, "_linkName").Text = link[0];
                        Get<TextBox>(add, "_linkVersion").Text = link[1];
                        Get<TextBox>(add, "_linkUrl").Text = link[2];
                        add.AddLinkFromPanel();
                    }
                    Call(Get<Control>(add, "_linkShowList"), "OnClick", EventArgs.Empty);
                    ProgramManagerPage page = Get<ProgramManagerPage>(form, "_programManagerPage");
                    Assert.True(page.LinkMode);
                    Assert.Equal(2, page.LinkView.ShownCount);

                    page.LinkConfirmOverride = count => DialogResult.OK;
                    Call(page.LinkOpenAllButton, "OnClick", EventArgs.Empty);
                    Until(() => !page.LinkOpening && opened.Count == 2, "both links open");
                    LinkItem zulu = page.Links.Items.First(l => l.Name == "Zulu 문서");
                    Func<string, ToolStripMenuItem> menu = text =>
                    {
                        page.LinkView.ClearSelection();
                        zulu = page.Links.Items.First(l => l.Name == "Zulu 문서");
                        Get<HashSet<string>>(page.LinkView, "_selected").Add(zulu.Id);
                        Call(page, "ShowLinkMenu", zulu, System.Drawing.Point.Empty);
                        return Get<ContextMenuStrip>(page, "_linkMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
                    };
                    menu("링크 열기").PerformClick();
                    Until(() => !page.LinkOpening && opened.Count == 3, "one link opens");
                    Assert.Equal("https://zulu.example/docs", opened[2]);

                    WhenShown<LinkEditDialog>(dialog =>
                    {
                        Get<TextBox>(dialog, "_version").Text = "1.1";
                        dialog.DialogResult = DialogResult.OK;
                    });
                    menu("링크 편집...").PerformClick();
                    Assert.Equal("1.1", page.Links.Items.First(l => l.Id == zulu.Id).Version);
                    menu(ProgramManagerPage.LinkCopyVersionText).PerformClick();
                    Assert.Equal(LinkStore.VersionCopyText("1.1"), Clipboard.GetText());
                    CategoryInfo docs = page.LinkCategories.Add("문서", System.Drawing.Color.Olive);
                    menu("분류 변경").DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "문서").PerformClick();
                    Assert.Equal(docs.Id, page.Links.Items.First(l => l.Id == zulu.Id).CategoryId);
                    Get<ContextMenuStrip>(page, "_linkMenu").Close();

                    Call(page, "ShowLinkSortMenu");
                    Get<ContextMenuStrip>(page, "_sortMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == "이름").PerformClick();
                    Assert.Equal("Name", Get<string>(page, "_linkSortMode"));

                    string backup = Path.Combine(_root, "links-backup.json");
                    AnswerFileDialog(backup);
                    Call(page, "BackupLinks");
                    Assert.True(File.Exists(backup));
                    WhenShown<Form>(box => box.GetType().Name == "MessageBoxForm", box => Get<Button[]>(box, "buttons")[0].PerformClick());
                    menu("삭제").PerformClick();
                    Assert.Equal(1, page.Links.Count);
                    AnswerFileDialog(backup);
                    WhenShown<Form>(box => box.GetType().Name == "MessageBoxForm", box => Get<Button[]>(box, "buttons")[0].PerformClick());
                    Call(page, "RestoreLinks");
                    Assert.Equal(2, page.Links.Count);
                    menu(ProgramManagerPage.InactiveMenuText).PerformClick();
                    Assert.Single(page.Links.InactiveItems);
                });
            }
            finally { LinkOpener.OpenOverride = null; }
        }

        [Fact]
        public void TheInstallFolderOpensInTheFileManagerStandInAndTheSourcePageInTheBrowserStandIn()
        {
            string stub = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WindowTests).Assembly.Location), "../../../../../stubs/totalcmd"));
            string log = Path.Combine(_root, "opened.log");
            File.WriteAllText(_config, "{\"SchemaVersion\":4,\"Settings\":{\"FolderOpenMethod\":\"TC_New\",\"TotalCommanderPath\":\"" + stub + "\"},\"Apps\":[" + Apps + "]}");
            Environment.SetEnvironmentVariable("PM_TOTALCMD_LOG", log);
            Environment.SetEnvironmentVariable("PM_XDG_OPEN_LOG", log + ".browser");
            Ui(() =>
            {
                ProgramManagerPage page = Get<ProgramManagerPage>(Open(), "_programManagerPage");
                AppItem alpha = Rows(page)[1];
                Call(page, "OpenInstallFolder", alpha);
                Until(() => File.Exists(log), "the file manager stand-in runs");
                Assert.Equal("/N /L=" + Path.Combine(_root, "Apps", "Alpha"), File.ReadAllText(log).Trim());
                Call(page, "OpenSourcePage", alpha);
                Until(() => File.Exists(log + ".browser"), "the browser stand-in runs");
                Assert.Equal("https://github.com/alpha-dev/alpha", File.ReadAllText(log + ".browser").Trim());
            });
        }

        [Fact]
        public void TheEditorsInstallBehaviourDialogsShowAndReturnTheirChoices()
        {
            File.WriteAllText(_config, File.ReadAllText(_config).Replace("\"Category\":\"도구\"}", "\"Category\":\"도구\",\"ArchiveDuplicateChoice\":\"asset:bin\\\\tool.exe=ABCDEF0123456789AB\"}"));
            Ui(() =>
            {
                ProgramManagerPage page = Get<ProgramManagerPage>(Open(), "_programManagerPage");
                Call(page, "BeginEditRow", Rows(page)[1]);
                Until(() => page.CanShellCancel, "the editor opens");
                AppEditorControl editor = Get<AppEditorControl>(page, "_editor");
                WhenShown<RelativeItemsDialog>(dialog => { dialog.TypeAndAdd("settings.ini"); dialog.DialogResult = DialogResult.OK; });
                editor.OpenPreserveManager();
                Assert.Equal(new[] { "settings.ini" }, editor.PreserveItemsValue);
                WhenShown<RelativeItemsDialog>(dialog => { dialog.TypeAndAdd("readme.txt"); dialog.DialogResult = DialogResult.OK; });
                editor.OpenDeleteManager();
                Assert.Equal(new[] { "readme.txt" }, editor.DeleteItemsValue);
                WhenShown<RenameRuleDialog>(dialog =>
                {
                    Get<TextBox>(dialog, "_original").Text = "alpha-*-x64.exe";
                    Get<TextBox>(dialog, "_target").Text = "alpha.exe";
                    dialog.DialogResult = DialogResult.OK;
                });
                Call(Get<Control>(editor, "_renameSettings"), "OnClick", EventArgs.Empty);
                Assert.Equal("alpha.exe", Get<string>(editor, "_renameTarget"));
                WhenShown<DuplicateChoiceSettingsDialog>(dialog =>
                {
                    Get<ListView>(dialog, "_list").Items[0].Selected = true;
                    Call(Descendants(dialog).First(c => c.Text == "선택 지우기"), "OnClick", EventArgs.Empty);
                    dialog.DialogResult = DialogResult.OK;
                });
                Call(Get<Control>(editor, "_duplicateManager"), "OnClick", EventArgs.Empty);
                Assert.Equal("", Get<string>(editor, "_helperDuplicateChoice"));
            });
        }

        [Fact]
        public void HelpShowsTheTopicsSearchesAndKeepsTheFontSize()
        {
            Ui(() =>
            {
                // Without help.json the first view, once shown and re-applied, still says so.
                MainForm form = Open();
                Call(form, "OnKeyDown", new KeyEventArgs(Keys.D4));
                var help = (HelpPage)Get<Dictionary<string, Control>>(form, "_pages")["help"];
                int spins = 0;
                Until(() => ++spins > 20, "the first view settles");
                Assert.Equal("도움말 데이터 파일이 없습니다: " + Path.Combine(_root, "runtime", "help.json"), Get<Control>(help, "_status").Text);
                Assert.NotEqual("검색 결과 없음", help.ArticleTitleText);
                Close(form);
            });
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "runtime", "help.json"), Path.Combine(_root, "runtime", "help.json"));
            Ui(() =>
            {
                MainForm form = Open();
                Call(form, "OnKeyDown", new KeyEventArgs(Keys.D4));
                var help = (HelpPage)Get<Dictionary<string, Control>>(form, "_pages")["help"];
                ListBox topics = Get<ListBox>(help, "_topics");
                int all = topics.Items.Count;
                Assert.True(all > 5);
                Assert.Equal(Get<string>(topics.Items[0], "Title"), help.ArticleTitleText);
                // The first view: topic 1 heads the list, selected, and the row drawn second opens topic 2.
                UiThread.Until(() => topics.TopIndex == 0, "topic 1 heads the list", 5000);
                Assert.Equal(0, topics.SelectedIndex);
                Assert.Equal(1, topics.IndexFromPoint(topics.GetItemRectangle(1).Location));
                Assert.Equal("도움말 " + all + "개 항목", Get<Control>(help, "_status").Text);
                Get<SearchBox>(help, "_search").InnerTextBox.Text = "링크";
                Until(() => topics.Items.Count > 0 && topics.Items.Count < all, "the search narrows the topics");
                Call(Get<Control>(help, "_fontPlus"), "OnClick", EventArgs.Empty);
                Until(() => File.ReadAllText(_config).Contains("\"HelpTextFontSizeTenths\": 115"), "the font size is saved");
                Close(form);
                Call(Open(), "OnKeyDown", new KeyEventArgs(Keys.D4));
                Assert.Equal(115, Get<int>(Application.OpenForms.OfType<MainForm>().Last().Controls.Cast<Control>().SelectMany(Descendants).OfType<HelpPage>().First(), "_fontTenths"));
            });
        }

        [Fact]
        public void AThemeSavedOnTheSettingsPageRecoloursTheRunningWindowAndPersists()
        {
            try
            {
                Ui(() =>
                {
                    MainForm form = Open();
                    Call(form, "OnKeyDown", new KeyEventArgs(Keys.D4));
                    Call(form, "OnKeyDown", new KeyEventArgs(Keys.D5));
                    var settings = (SettingsPage)Get<Dictionary<string, Control>>(form, "_pages")["settings"];
                    ComboBox theme = Get<ComboBox>(settings, "_theme");
                    theme.SelectedItem = theme.Items.Cast<object>().First(i => Get<string>(i, "Value") == "Dark");
                    Call(Get<Control>(settings, "_save"), "OnClick", EventArgs.Empty);
                    Until(() => Get<Control>(settings, "_status").Text.StartsWith("설정 저장 완료 · 테마 즉시 적용"), "the settings are saved");
                    Assert.True(Theme.Name == "Dark" && form.LastRecolorControls > 0);
                    Assert.Equal(Theme.Background, settings.BackColor);
                    Assert.Contains("\"Dark\"", File.ReadAllText(_config));
                });
            }
            finally { Theme.Configure("Normal"); }
        }

        [Fact]
        public void ClosingSavesTheWindowPlaceAndColumnWidthsForTheNextStart()
        {
            int[] widths = null;
            Ui(() =>
            {
                MainForm form = Open();
                form.Bounds = new System.Drawing.Rectangle(60, 40, 1300, 800);
                AppLibraryView grid = Get<AppLibraryView>(Get<ProgramManagerPage>(form, "_programManagerPage"), "_grid");
                grid.SetColumnWidths(grid.GetColumnWidths().Select(w => w + 20).ToArray());
                widths = grid.GetColumnWidths();
                Close(form);
            });
            Assert.Contains("\"ManagerWindowWidth\": 1300", File.ReadAllText(_config));
            Ui(() =>
            {
                MainForm form = Open();
                Assert.Equal(new System.Drawing.Rectangle(60, 40, 1300, 800), form.Bounds);
                Assert.Equal(widths, Get<AppLibraryView>(Get<ProgramManagerPage>(form, "_programManagerPage"), "_grid").GetColumnWidths());
            });
        }

        [Fact]
        public void StartWithoutAConfigSaysSoAndWithTheEngineBusyStillOpensTheWindow()
        {
            string exe = Path.Combine(_root, "PortableManager.exe");
            File.Copy(typeof(MainForm).Assembly.Location, exe);
            File.Move(_config, _config + ".away");
            Assert.Contains("runtime\\config.json을 찾을 수 없습니다", RunExeUntil(exe, "EXCEPTION Program.Main"));
            File.Move(_config + ".away", _config);

            // Another run holds the engine's lock file (flock, as .NET locks FileShare.None on Linux).
            string held = Path.Combine(_root, ".updater.instance.lock");
            using (Process hold = Process.Start(new ProcessStartInfo("flock", "\"" + held + "\" sleep 120") { UseShellExecute = false }))
            {
                try
                {
                    for (int i = 0; i < 100 && !File.Exists(held); i++) Thread.Sleep(50);
                    string log = RunExeUntil(exe, "EnginePing");
                    Assert.Contains("STARTUP_RECOVERY_DEFERRED_BUSY", log);
                    Assert.Contains("ConfigLoaded Apps=7", log);
                }
                finally { hold.Kill(); }
            }
        }

        // Starts the built program as the start script does and returns its log once the marker is in it.
        private string RunExeUntil(string exe, string marker)
        {
            string logs = Path.Combine(_root, "logs");
            if (Directory.Exists(logs)) Directory.Delete(logs, true);
            using (Process run = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = _root }))
            {
                try
                {
                    string log = "";
                    for (int i = 0; i < 1200 && !log.Contains(marker); i++)
                    {
                        Thread.Sleep(100);
                        if (Directory.Exists(logs)) log = string.Concat(Directory.GetFiles(logs, "CSharpUI_*.log").Select(f => File.ReadAllText(f)));
                    }
                    Assert.False(run.HasExited, "the program ended: " + log);
                    Assert.Contains(marker, log);
                    return log;
                }
                finally { if (!run.HasExited) run.Kill(); }
            }
        }

        // ---- the UI thread and a few ways in ----

        private MainForm Open()
        {
            var repository = new ConfigRepository(_config);
            repository.Load();
            // As Program.Main does before it builds the window.
            Theme.Configure(UiThemePreference.Resolve(Path.GetDirectoryName(_config), repository.GetSettingString("Theme", "Normal")));
            var form = new MainForm(repository, EmbeddedEngine.CreateEngine(_root));
            form.Show();
            Control bar = Get<Control>(form, "_statusBar");
            Until(() => !Get<string>(bar, "_engineText").Contains("확인 중"), "the engine answers");
            return form;
        }

        // A close waits while any engine change runs (EngineActivity counts them process-wide).
        private static void Close(Form form) { form.Close(); Until(() => form.IsDisposed, "the window closes"); }

        private static List<AppItem> Rows(ProgramManagerPage page) { return Get<AppLibraryView>(page, "_grid").VisualItems; }
        private static string[] Names(ProgramManagerPage page) { return Rows(page).Select(r => r.Name).ToArray(); }

        private static void Ui(Action body) { UiThread.Run(body); }
        private static void Until(Func<bool> condition, string what) { UiThread.Until(condition, what); }

        // Acts on the first shown window of the type (a modal dialog, once its own loop runs).
        private static void WhenShown<T>(Action<T> act) where T : Form { WhenShown<T>(f => true, act); }

        private static void WhenShown<T>(Func<T, bool> pick, Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T shown = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && pick(f));
                if (shown == null) return;
                timer.Dispose();
                act(shown);
            };
            timer.Start();
        }

        // Mono's file dialog: the path typed into its name box, then Save/Open.
        private static void AnswerFileDialog(string path)
        {
            WhenShown<Form>(f => f.GetType().Name == "DialogForm", f =>
            {
                object dialog = Get<object>(f, "owner");
                Get<ComboBox>(dialog, "fileNameComboBox").Text = path;
                Get<Button>(dialog, "openSaveButton").PerformClick();
            });
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        private static T Get<T>(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return (T)field.GetValue(target);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (property != null) return (T)property.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        private static object Call(object target, string name, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name != name || parameters.Length != args.Length) continue;
                    if (parameters.Where((p, i) => args[i] != null && !p.ParameterType.IsInstanceOfType(args[i]) && !(p.ParameterType.IsByRef && p.ParameterType.GetElementType().IsInstanceOfType(args[i]))).Any()) continue;
                    return method.Invoke(target, args);
                }
            }
            throw new MissingMethodException(target.GetType().Name, name);
        }
    }
}
