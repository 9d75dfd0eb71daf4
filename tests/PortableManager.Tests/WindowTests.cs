using System;
using System.Collections.Generic;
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
                form.Close();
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
                Get<SearchBox>(page, "_search").InnerTextBox.Text = "bet";
                Until(() => Names(page).SequenceEqual(new[] { "Beta" }), "the search narrows the list");
                Get<SearchBox>(page, "_search").InnerTextBox.Text = "";
                Until(() => Names(page).Length == 3, "the search is cleared");

                Call(page, "SetSortMode", "Name");
                Assert.Equal(new[] { "Alpha", "Kappa", "Beta" }, Names(page));
                Get<SegmentedControl>(page, "_viewSwitch").SelectedIndex = 1;
                Assert.Equal(LibraryViewMode.Grid, Get<AppLibraryView>(page, "_grid").Mode);
                lists.SelectedIndex = 1;
                form.Close();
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

        // ---- the UI thread and a few ways in ----

        private MainForm Open()
        {
            var repository = new ConfigRepository(_config);
            repository.Load();
            var form = new MainForm(repository, EmbeddedEngine.CreateEngine(_root));
            form.Show();
            Control bar = Get<Control>(form, "_statusBar");
            Until(() => !Get<string>(bar, "_engineText").Contains("확인 중"), "the engine answers");
            return form;
        }

        private static List<AppItem> Rows(ProgramManagerPage page) { return Get<AppLibraryView>(page, "_grid").VisualItems; }
        private static string[] Names(ProgramManagerPage page) { return Rows(page).Select(r => r.Name).ToArray(); }

        private static void Ui(Action body) { UiThread.Run(body); }
        private static void Until(Func<bool> condition, string what) { UiThread.Until(condition, what); }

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
