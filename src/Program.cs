/*
 * Picks one of four modes from the first command-line argument: an engine self-test, a
 * transport-hardening self-test, an unattended scheduled update, or the GUI. Every mode first
 * finds the runtime root that holds runtime\config.json. The GUI path sets DPI awareness and takes
 * a per-folder single-instance lock made of a session-local and a machine-wide named mutex. It
 * then runs a modal startup recovery check against the engine and opens the main window. While the
 * check runs, a main window may be prebuilt from an early config read, but it is used only if a
 * SHA-256 content stamp of the config is unchanged; otherwise it is discarded and rebuilt.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App
{
    internal static class Program
    {
        /// <summary>
        /// Session-local mutex for this exe folder. It is set by TryAcquireGuiInstance, cleared by
        /// ReleaseGuiInstance when the application exits, and is null whenever no lock is held.
        /// </summary>
        private static Mutex _guiInstanceMutex;
        /// <summary>
        /// Machine-wide counterpart named from the resolved folder path, so a GUI started from
        /// another user session on the same folder is also refused.
        /// </summary>
        private static Mutex _guiGlobalMutex;

        /// <summary>
        /// Returns an HRESULT; EnableDpiAwareness treats only zero as success.
        /// </summary>
        [DllImport("shcore.dll")] private static extern int SetProcessDpiAwareness(int value);
        /// <summary>
        /// Older call used only when the shcore call throws or returns nonzero; its result is
        /// ignored.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        /// <summary>
        /// The STA thread is required for WinForms and its dialogs. The three command-line modes
        /// return before DPI setup and locking, so self-tests and scheduled runs never hold the GUI
        /// mutexes.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Diagnostics start before the exception handlers are attached, so the handlers and
            // every later log line have a log path to report.
            AppDiagnostics.Initialize(exeDir);
            // UI-thread exceptions are logged and shown together with the log path, and the
            // message loop keeps running afterwards.
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
            {
                AppDiagnostics.LogException("Application.ThreadException", e.Exception);
                MessageBox.Show("C# UI 오류가 발생했습니다.\r\n\r\n" + e.Exception.Message + "\r\n\r\n로그: " + AppDiagnostics.LogPath, "Portable Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Non-UI unhandled exceptions are only logged; no dialog is shown.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                AppDiagnostics.LogException("AppDomain.UnhandledException", e.ExceptionObject as Exception);
            };

            // The project root is used only as a second place to look for the runtime layout, for
            // example when the exe runs from a build folder inside the solution tree.
            string projectRoot = FindProjectRoot(exeDir);
            string runtimeRoot = ResolveRuntimeRoot(exeDir, projectRoot);
            string configPath = Path.Combine(runtimeRoot, "runtime", "config.json");
            string[] args = Environment.GetCommandLineArgs();
            // Only args[1] is inspected, because args[0] is the program path. The match ignores
            // case, so "--Engine-Self-Test" also selects this mode.
            if (args.Length > 1 && args[1].Equals("--engine-self-test", StringComparison.OrdinalIgnoreCase))
            {
                RunEngineSelfTest(runtimeRoot);
                return;
            }
            if (args.Length > 1 && args[1].Equals("--transport-hardening-self-test", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = TransportHardeningSelfTest.Run(runtimeRoot);
                return;
            }
            if (args.Length > 1 && args[1].Equals("--scheduled-run", StringComparison.OrdinalIgnoreCase))
            {
                // Engine creation is passed as a delegate, so no engine is created when the
                // scheduled run finds no apps to update.
                RunScheduledUpdate(runtimeRoot, configPath, delegate
                {
                    return EmbeddedEngine.CreateEngine(runtimeRoot);
                });
                return;
            }

            // GUI 경로에만 DPI 인식·배율을 적용한다.
            EnableDpiAwareness();
            Theme.InitializeScale();

            // Another GUI for the same folder means an information box and an exit, with no lock
            // held by this process.
            if (!TryAcquireGuiInstance(exeDir))
            {
                MessageBox.Show("이 위치의 Portable Manager가 이미 실행 중입니다.\r\n\r\n기존 창을 사용해주세요.", "Portable Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The mutexes stay held for the whole GUI lifetime and are released on exit.
            Application.ApplicationExit += delegate { ReleaseGuiInstance(); };

            AppDiagnostics.Log("ProjectRoot=" + projectRoot);
            AppDiagnostics.Log("RuntimeRoot=" + runtimeRoot);
            AppDiagnostics.Log("ConfigPath=" + configPath);
            try
            {
                // The existence check runs before engine creation, so a missing config reaches the
                // outer catch with this message and is logged there.
                if (!File.Exists(configPath)) throw new FileNotFoundException("runtime\\config.json을 찾을 수 없습니다.", configPath);

                IUpdaterEngine engine = EmbeddedEngine.CreateEngine(runtimeRoot);
                AppDiagnostics.Log("EngineBridgePath=" + EmbeddedEngine.Prepare().BridgePath);

                // 엔진 호스트 준비를 설정 읽기와 겹쳐서 미리 시작한다.
                ProcessPowerShellEngine processEngine = engine as ProcessPowerShellEngine;
                // Only the process-based engine is started early; other engine types skip this
                // step.
                if (processEngine != null) processEngine.StartHostEarly();

                // 시작 확인이 도는 동안 메인 창을 미리 그려 둔다.
                // 확인 중 설정 파일이 바뀌면 미리 만든 창은 버리고 다시 짓는다.
                ConfigRepository earlyLegacy = null;
                // Stays null unless the early read was clean and prebuilding is allowed. A
                // non-null value is compared later with a fresh stamp to decide whether the
                // prebuilt window may be adopted.
                string earlyConfigStamp = null;
                MainForm prebuilt = null;
                // Tells the finally block whether the prebuilt window became the running form, in
                // which case it must not be discarded.
                bool prebuiltAdopted = false;
                try
                {
                    // Stamps are taken before and after the load. A null stamp (unreadable file)
                    // or any difference between the two means no prebuild.
                    string observedBefore = ConfigStamp(configPath);
                    ConfigRepository earlyCandidate = new ConfigRepository(configPath);
                    earlyCandidate.Load();
                    // The theme is set from this early read so a prebuilt window picks it up. The
                    // normal path sets it again from its own read.
                    Theme.Configure(UiThemePreference.Resolve(Path.GetDirectoryName(configPath), earlyCandidate.GetSettingString("Theme", "Normal")));
                    string observedAfter = ConfigStamp(configPath);
                    // 읽는 동안 설정 파일이 바뀌었다면 창을 미리 그리지 않는다.
                    if (observedBefore != null && string.Equals(observedBefore, observedAfter, StringComparison.Ordinal)
                        && StartupPrebuildAllowed(runtimeRoot))
                    {
                        earlyLegacy = earlyCandidate;
                        earlyConfigStamp = observedAfter;
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only turns off prebuilding; startup continues on the normal
                    // path.
                    AppDiagnostics.LogException("StartupThemePreview", ex);
                }

                try
                {
                    EventHandler schedulePrebuild = null;
                    EngineResponse response;
                    // The dialog runs the recovery check modally. Abandoned, Error and Response
                    // are read only after ShowDialog returns.
                    using (StartupRecoveryForm startup = new StartupRecoveryForm(engine))
                    {
                        if (earlyLegacy != null)
                        {
                            // 확인 창이 보여진 뒤에 메인 창을 미리 그린다.
                            MainForm.ExpectStartupCapability();
                            startup.Shown += schedulePrebuild = delegate
                            {
                                // BeginInvoke posts the construction to the UI thread's queue
                                // after Shown, so the dialog is drawn first. The guard skips
                                // building if the dialog was disposed or abandoned before the
                                // posted call ran.
                                startup.BeginInvoke((MethodInvoker)delegate
                                {
                                    if (startup.IsDisposed || startup.Abandoned) return;
                                    Stopwatch sw = Stopwatch.StartNew();
                                    try
                                    {
                                        prebuilt = new MainForm(earlyLegacy, engine);
                                        AppDiagnostics.Log("MAIN_WINDOW_PREBUILT ms=" + sw.ElapsedMilliseconds);
                                    }
                                    catch (Exception ex)
                                    {
                                        // 미리 그리기 실패는 무시하고 평소 경로로 간다.
                                        AppDiagnostics.LogException("MainWindowPrebuild", ex);
                                        prebuilt = null;
                                    }
                                });
                            };
                        }

                        // Abandoning returns without an error dialog, but the finally block still
                        // runs and discards any prebuilt window. A stored Error is rethrown into
                        // the outer catch.
                        startup.ShowDialog();
                        if (startup.Abandoned)
                        {
                            AppDiagnostics.Log("APP_EXIT_DURING_STARTUP_CHECK");
                            return;
                        }
                        if (startup.Error != null) throw startup.Error;
                        // A missing response is turned into a failure, so the branches below
                        // always have a response to inspect.
                        response = startup.Response ?? new EngineResponse { Success = false, Action = "startupRecovery", Message = "시작 전 상태 확인 결과를 받지 못했습니다." };
                    }

                    // 다른 실행이 엔진을 잡고 있으면(ENGINE_BUSY) 복구를 미루고 계속 진행한다.
                    if (!response.Success) MainForm.ReleaseStartupCapability();
                    // ENGINE_BUSY only logs and continues to the main window. CONFIG_INVALID
                    // surfaces the engine's own message. Any other code, including an empty one,
                    // aborts with the generic recovery text. Both throws end in the outer catch.
                    if (!response.Success)
                    {
                        string busyCode = EngineData.String(response.Data, "ErrorCode", "");
                        if (string.Equals(busyCode, "ENGINE_BUSY", StringComparison.OrdinalIgnoreCase))
                        {
                            AppDiagnostics.Log("STARTUP_RECOVERY_DEFERRED_BUSY " + (response.Message ?? ""));
                        }
                        else
                        {
                            if (string.Equals(busyCode, "CONFIG_INVALID", StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException(response.Message ?? "runtime\\config.json을 읽지 못했습니다.");
                            }
                            throw new InvalidOperationException("시작 시 중단된 업데이트 상태를 안전하게 확인/복구하지 못했습니다.\r\n\r\n" + (response.Message ?? "알 수 없는 복구 오류"));
                        }
                    }
                    else
                    {
                        AppDiagnostics.Log("STARTUP_RECOVERY_OK");
                        // The log-folder helper gets the runtime root and the response data before
                        // the main window exists.
                        LogFolderOpener.ProjectRoot = runtimeRoot;
                        LogFolderOpener.Remember(response.Data);
                        MainForm.SeedStartupCapability(EngineData.Dictionary(response.Data, "UpdateCapability"));
                        // Blank names are skipped and the rest are joined with ", ". For example,
                        // ["A", "", "B"] gives "A, B". With no names, the target line is left out
                        // of the warning.
                        if (EngineData.Boolean(response.Data, "DirectRepairRequired", false))
                        {
                            IList repairApps = EngineData.List(response.Data, "DirectRepairApps");
                            string repairText = "";
                            if (repairApps != null)
                            {
                                for (int d = 0; d < repairApps.Count; d++)
                                {
                                    string repairName = Convert.ToString(repairApps[d]);
                                    if (!string.IsNullOrWhiteSpace(repairName))
                                    {
                                        if (repairText.Length > 0) repairText += ", ";
                                        repairText += repairName;
                                    }
                                }
                            }
                            AppDiagnostics.Log("DIRECT_REPAIR_REQUIRED " + repairText);
                            MessageBox.Show("이전 빠른 덮어쓰기가 설치 반영 중 중단된 흔적이 있습니다.\r\n\r\n"
                                + "해당 프로그램의 다음 업데이트는 자동으로 '안전 교체 및 자동 복구' 방식으로 강제 실행됩니다."
                                + (repairText.Length > 0 ? "\r\n\r\n대상: " + repairText : ""),
                                "Portable Manager - 안전 복구 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        // Each non-blank notice is trimmed and placed after a blank line. The
                        // logged count includes blank entries too.
                        IList recoveryNotices = EngineData.List(response.Data, "RecoveryNotices");
                        if (recoveryNotices != null && recoveryNotices.Count > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (object entry in recoveryNotices)
                            {
                                string line = Convert.ToString(entry);
                                if (!String.IsNullOrWhiteSpace(line)) sb.Append("\r\n\r\n").Append(line.Trim());
                            }
                            AppDiagnostics.Log("RECOVERY_NOTICES " + recoveryNotices.Count);
                            MessageBox.Show("중단된 폴더 이동을 복구했습니다.\r\n확인이 필요한 폴더가 있습니다." + sb,
                                "Portable Manager - 폴더 확인 필요",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }

                    MainForm form;
                    // The prebuilt window is adopted only when it exists, is not disposed,
                    // prebuilding was allowed, and the current content stamp equals the early one.
                    // A null current stamp never matches.
                    if (prebuilt != null && !prebuilt.IsDisposed && earlyConfigStamp != null
                        && string.Equals(ConfigStamp(configPath), earlyConfigStamp, StringComparison.Ordinal))
                    {
                        form = prebuilt;
                        // earlyLegacy is non-null here, because earlyConfigStamp is only set
                        // together with it.
                        AppDiagnostics.Log("ConfigLoaded Apps=" + earlyLegacy.AppCount + " (the window built during the check; the settings file unchanged)");
                    }
                    else
                    {
                        // 점검 중 설정이 바뀌었거나 창 준비에 실패했으면 평소대로 짓는다.
                        if (prebuilt != null)
                        {
                            AppDiagnostics.Log("MAIN_WINDOW_PREBUILT discarded (settings changed or the window not ready)");
                            // The prebuilt window goes through DiscardUnshown and is then cleared,
                            // so the finally block does not discard it a second time.
                            prebuilt.DiscardUnshown();
                            prebuilt = null;
                        }

                        // The fallback path reloads the config and reapplies the theme, so the
                        // window reflects any change made during the check.
                        ConfigRepository legacy = new ConfigRepository(configPath);
                        legacy.Load();
                        AppDiagnostics.Log("ConfigLoaded Apps=" + legacy.AppCount);
                        Theme.Configure(UiThemePreference.Resolve(Path.GetDirectoryName(configPath), legacy.GetSettingString("Theme", "Normal")));
                        form = new MainForm(legacy, engine);
                    }

                    AppDiagnostics.Log("Theme=" + Theme.Name + " UiScale=" + Theme.UiScale.ToString("0.00"));
                    // This is a reference comparison: true only when the prebuilt instance itself
                    // is the window being run.
                    prebuiltAdopted = form == prebuilt;
                    Application.Run(form);
                    AppDiagnostics.Log("APP_EXIT_NORMAL");
                }
                finally
                {
                    // The capability is released unconditionally. On a failed check it has already
                    // been released once above.
                    MainForm.ReleaseStartupCapability();
                    // 얻지 못했거나 쓰이지 않은 창을 남기지 않고 자원을 돌려준다.
                    if (prebuilt != null && !prebuiltAdopted && !prebuilt.IsDisposed)
                        prebuilt.DiscardUnshown();
                }
            }
            catch (Exception ex)
            {
                // This catch covers a missing config, rethrown check errors, recovery refusals and
                // main window construction failures. Each is logged and shown with the log path.
                AppDiagnostics.LogException("Program.Main", ex);
                MessageBox.Show("Portable Manager를 시작하지 못했습니다.\r\n\r\n" + ex.Message + "\r\n\r\n로그: " + AppDiagnostics.LogPath, "Portable Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 설정 파일의 내용까지 보는 식별자 — 점검 중 설정이 바뀌면
        // 미리 그린 창을 버릴 수 있게 한다.
        private static string ConfigStamp(string path)
        {
            try
            {
                // The stamp is "length:base64(SHA-256)". For example, a 1234-byte file gives
                // "1234:" followed by 44 base64 characters. Any read or hash failure returns null,
                // which callers treat as never matching.
                byte[] bytes = File.ReadAllBytes(path);
                using (SHA256 sha256 = SHA256.Create())
                    return bytes.Length.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(sha256.ComputeHash(bytes));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 시작 확인 중 화면을 미리 그리는 것은 "복구할 흔적이 없을 때"만 쓴다.
        // 트랜잭션 흔적이 남아 있으면 평소 경로로 간다.
        private static bool StartupPrebuildAllowed(string runtimeRoot)
        {
            // Only the exact value "1" turns prebuilding off; any other value or an unset variable
            // leaves it allowed.
            if (String.Equals(Environment.GetEnvironmentVariable("PORTABLE_MANAGER_NO_PREBUILD"), "1", StringComparison.Ordinal)) return false;
            try
            {
                // A null root collapses to a relative ".updater-transactions" path.
                string txRoot = Path.Combine(runtimeRoot ?? "", ".updater-transactions");
                // A file with this name blocks prebuilding, and so does any entry inside the
                // folder. Only an absent or empty folder allows it.
                if (File.Exists(txRoot)) return false;   // 이상 형식 — 보수적으로
                if (!Directory.Exists(txRoot)) return true;
                // Only the first entry is requested, so a large folder is never listed in full.
                using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(txRoot).GetEnumerator())
                    return !e.MoveNext();
            }
            catch (Exception)
            {
                // Any failure while probing, such as access denied, disallows prebuilding.
                return false;
            }
        }

        private static void EnableDpiAwareness()
        {
            // On systems without shcore.dll, the resulting DllNotFoundException or
            // EntryPointNotFoundException is swallowed here, and control falls through to the
            // older call.
            try
            {
                // PROCESS_SYSTEM_DPI_AWARE — Win8.1+; 실패하면 SetProcessDPIAware로 폴백
                int hr = SetProcessDpiAwareness(1);
                // Any nonzero HRESULT also falls through to the older call.
                if (hr == 0) return;
            }
            catch (Exception)
            {
            }
            try
            {
                SetProcessDPIAware();   // Vista+ 폴백
            }
            catch (Exception ex)
            {
                // Failure leaves the process DPI-unaware; it is logged, and startup continues.
                AppDiagnostics.LogException("EnableDpiAwareness", ex);
            }
        }

        private static bool TryAcquireGuiInstance(string exeDir)
        {
            try
            {
                // The folder is made absolute, trailing backslashes are trimmed and the text is
                // upper-cased, so "C:\Apps\PM\" and "c:\apps\pm" yield the same mutex name.
                string normalized = Path.GetFullPath(exeDir ?? "").TrimEnd('\\').ToUpperInvariant();
                byte[] bytes = Encoding.UTF8.GetBytes(normalized);
                byte[] hash;
                using (SHA256 sha256 = SHA256.Create()) hash = sha256.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder("Local\\PortableManager_");
                // The first 12 hash bytes become 24 hex characters, giving
                // "Local\PortableManager_" plus 24 hex digits.
                for (int i = 0; i < 12 && i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                bool created;
                // The mutex is requested as initially owned. When created is false, another
                // process made it first and this thread does not own it, so the handle is only
                // disposed, never released.
                _guiInstanceMutex = new Mutex(true, sb.ToString(), out created);
                if (!created)
                {
                    _guiInstanceMutex.Dispose();
                    _guiInstanceMutex = null;
                    return false;
                }
                // 같은 폴더의 "다른 계정" 실행도 차단한다. Local\은 세션마다 다르므로
                // Global\로 추가 확인한다(실제 폴더 경로 기준으로 식별).
                try
                {
                    string canonical = normalized;
                    // If path resolution throws, the locally normalized path is used instead.
                    try { canonical = PortableManager.App.Infrastructure.EngineMutationLock.ResolveExistingPath(Path.GetFullPath(exeDir ?? "")).TrimEnd('\\').ToUpperInvariant(); }
                    catch (Exception) { }
                    byte[] gbytes = Encoding.UTF8.GetBytes(canonical);
                    byte[] ghash;
                    using (SHA256 sha256 = SHA256.Create()) ghash = sha256.ComputeHash(gbytes);
                    // The different prefix keeps the global name distinct from the local one even
                    // when both paths hash alike.
                    StringBuilder gsb = new StringBuilder("Global\\PortableManagerUi_");
                    for (int i = 0; i < 12 && i < ghash.Length; i++) gsb.Append(ghash[i].ToString("x2"));
                    bool gcreated;
                    _guiGlobalMutex = new Mutex(true, gsb.ToString(), out gcreated);
                    if (!gcreated)
                    {
                        _guiGlobalMutex.Dispose();
                        _guiGlobalMutex = null;
                        // The local mutex is owned at this point, so it is released before
                        // disposal.
                        try { _guiInstanceMutex.ReleaseMutex(); } catch (Exception) { }
                        _guiInstanceMutex.Dispose();
                        _guiInstanceMutex = null;
                        return false;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Global\ 뮤텍스를 열 권한이 없으면 기록하고, 이 실행이 잡은
                    // Local 핸들을 놓은 뒤 실행하지 않는다.
                    AppDiagnostics.LogException("SingleInstance.Global", ex);
                    try { _guiInstanceMutex.ReleaseMutex(); } catch (Exception) { }
                    _guiInstanceMutex.Dispose();
                    _guiInstanceMutex = null;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("SingleInstance", ex);
                return true;
            }
        }

        private static void ReleaseGuiInstance()
        {
            // 잡혀 있는 뮤텍스를 모두 놓고 닫는다.
            if (_guiGlobalMutex != null)
            {
                try
                {
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex. That case is ignored, and the finally block always closes the
                    // handle.
                    try { _guiGlobalMutex.ReleaseMutex(); }
                    catch (ApplicationException) { /* 이 스레드가 소유하지 않음 */ }
                }
                finally
                {
                    _guiGlobalMutex.Dispose();
                    _guiGlobalMutex = null;
                }
            }
            // The global mutex is handled first, then the local one. Each field is nulled, so a
            // second call does nothing.
            if (_guiInstanceMutex == null) return;
            try
            {
                try { _guiInstanceMutex.ReleaseMutex(); }
                catch (ApplicationException) { }
            }
            finally
            {
                _guiInstanceMutex.Dispose();
                _guiInstanceMutex = null;
            }
        }

        private static string FindProjectRoot(string start)
        {
            DirectoryInfo current = new DirectoryInfo(start);
            // The search checks the start folder and up to seven parents for PortableManager.sln.
            // For example, an exe in root\src\bin\Release finds root on the fourth check. If
            // nothing is found, the start folder is returned.
            for (int i = 0; i < 8 && current != null; i++)
            {
                if (File.Exists(Path.Combine(current.FullName, "PortableManager.sln"))) return current.FullName;
                current = current.Parent;
            }
            return start;
        }

        private static string ResolveRuntimeRoot(string exeDir, string projectRoot)
        {
            // The exe folder is preferred, then the project root. If neither holds
            // runtime\config.json, the exe folder is returned anyway, and the GUI path then stops
            // at the config check.
            if (HasRuntimeLayout(exeDir)) return Path.GetFullPath(exeDir);
            if (HasRuntimeLayout(projectRoot)) return Path.GetFullPath(projectRoot);
            return Path.GetFullPath(exeDir);
        }

        private static bool HasRuntimeLayout(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            return File.Exists(Path.Combine(root, "runtime", "config.json"));
        }

        private static void RunScheduledUpdate(string runtimeRoot, string configPath, Func<IUpdaterEngine> createEngine)
        {
            AppDiagnostics.Log("SCHEDULED_RUN_BEGIN");
            try
            {
                // The scheduled run shows no UI. Failures are reported only through the log and
                // the process exit code.
                ConfigRepository legacy = new ConfigRepository(configPath);
                legacy.Load();
                List<KeyValuePair<int, string>> items = new List<KeyValuePair<int, string>>();
                int index = 0;
                int otherLists = 0;
                int inactive = 0;
                // index advances for every entry, including non-dictionary ones, so each stored
                // index matches the app's position in legacy.Apps.
                foreach (object raw in legacy.Apps)
                {
                    IDictionary<string, object> app = raw as IDictionary<string, object>;
                    if (app != null)
                    {
                        // Inactive apps and apps that have any purpose set are only counted. The
                        // counts are logged, and those apps are not updated.
                        if (AppStates.IsInactive(app)) { inactive++; }
                        else if (AppPurposes.Of(app).Length == 0) items.Add(new KeyValuePair<int, string>(index, ConfigValue.String(app, "Name")));
                        else otherLists++;
                    }
                    index++;
                }
                if (otherLists > 0) AppDiagnostics.Log("SCHEDULED_RUN_SKIPPED_OTHER_LISTS " + otherLists);
                if (inactive > 0) AppDiagnostics.Log("SCHEDULED_RUN_SKIPPED_INACTIVE " + inactive);
                // Each name is compared together with its original position.
                items.Sort(delegate(KeyValuePair<int, string> left, KeyValuePair<int, string> right)
                {
                    return UpdateOrder.Compare(left.Value, left.Key, right.Value, right.Key);
                });
                // indices and names are parallel arrays. The engine receives both, so each index
                // comes with the name it is expected to have.
                List<int> indices = new List<int>();
                List<string> names = new List<string>();
                foreach (KeyValuePair<int, string> item in items)
                {
                    indices.Add(item.Key);
                    names.Add(item.Value);
                }
                // With nothing eligible, the run ends with exit code 0 and no engine is created.
                if (indices.Count == 0)
                {
                    AppDiagnostics.Log("SCHEDULED_RUN_NO_APPS");
                    Environment.ExitCode = 0;
                    return;
                }

                IUpdaterEngine engine = createEngine();
                EngineRequest request = new EngineRequest { Action = "runUpdate" };
                request.Data["Indices"] = indices.ToArray();
                request.Data["ExpectedNames"] = names.ToArray();
                request.Data["Force"] = false;
                // No progress callback is passed, and every interaction is answered false, so
                // nothing waits for input. The call blocks until the engine finishes.
                EngineResponse response = engine.ExecuteStreamingAsync(request, null, delegate(EngineInteraction interaction) { return false; }, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                bool errorsOccurred = EngineData.Boolean(response.Data, "ErrorsOccurred", false);
                bool cancelled = EngineData.Boolean(response.Data, "Cancelled", false);
                bool recoveryRequired = EngineData.Boolean(response.Data, "TransactionRecoveryRequired", false);
                bool terminationUncertain = EngineData.Boolean(response.Data, "ExternalToolTerminationUncertain", false);
                string fatalError = EngineData.String(response.Data, "FatalError", "");
                AppDiagnostics.Log("SCHEDULED_RUN_END Success=" + response.Success + " ErrorsOccurred=" + errorsOccurred + " Cancelled=" + cancelled + " RecoveryRequired=" + recoveryRequired + " ExternalToolTerminationUncertain=" + terminationUncertain + " FatalError=" + fatalError + " Message=" + (response.Message ?? ""));
                // Apps with status "Held" (case-insensitive) are collected only for logging; they
                // do not change the exit code.
                IList summary = EngineData.List(response.Data, "Summary");
                List<string> held = new List<string>();
                if (summary != null)
                {
                    foreach (object row in summary)
                    {
                        IDictionary<string, object> item = row as IDictionary<string, object>;
                        if (item != null && String.Equals(EngineData.String(item, "Status", ""), "Held", StringComparison.OrdinalIgnoreCase))
                            held.Add(EngineData.String(item, "Name", ""));
                    }
                }
                if (held.Count > 0) AppDiagnostics.Log("SCHEDULED_RUN_HELD " + held.Count + " " + String.Join(", ", held.ToArray()));
                // Exit code 2 means engine failure, pending transaction recovery, uncertain tool
                // termination or a fatal error. Code 1 means errors or cancellation, and 0 means
                // clean. For example, Success=true with ErrorsOccurred=true and no fatal error
                // gives 1.
                if (!response.Success || recoveryRequired || terminationUncertain || !String.IsNullOrWhiteSpace(fatalError)) Environment.ExitCode = 2;
                else if (errorsOccurred || cancelled) Environment.ExitCode = 1;
                else Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("RunScheduledUpdate", ex);
                // An exception anywhere in the scheduled run, including engine creation, gives
                // exit code 1.
                Environment.ExitCode = 1;
            }
        }

        private static void RunEngineSelfTest(string runtimeRoot)
        {
            // The report is written into the runtime root, next to the runtime folder.
            string resultPath = Path.Combine(runtimeRoot, "ENGINE_TRANSPORT_SELFTEST.txt");
            try
            {
                IUpdaterEngine engine = EmbeddedEngine.CreateEngine(runtimeRoot);
                EmbeddedEngine.Prepared prepared = EmbeddedEngine.Prepare();
                // A single "ping" request checks that the engine transport answers; the process
                // exit code follows its Success flag.
                EngineResponse response = engine.ExecuteAsync(new EngineRequest { Action = "ping" }, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                string report =
                    "Success=" + response.Success + Environment.NewLine
                    + "Message=" + (response.Message ?? "") + Environment.NewLine
                    + "RuntimeRoot=" + runtimeRoot + Environment.NewLine
                    + "EngineFolder=" + prepared.Folder + Environment.NewLine
                    + "EngineWritten=" + prepared.Written + Environment.NewLine
                    + "EnginePrepareMs=" + prepared.Milliseconds + Environment.NewLine
                    + "EngineCoreSha256=" + prepared.CoreSha256 + Environment.NewLine
                    + "EngineBridgeSha256=" + prepared.BridgeSha256 + Environment.NewLine;
                // The report is written as UTF-8 with a byte-order mark, one Key=Value pair per
                // line.
                File.WriteAllText(resultPath, report, new UTF8Encoding(true));
                Environment.ExitCode = response.Success ? 0 : 1;
            }
            catch (Exception ex)
            {
                // The failure report holds the full exception text and the runtime root, and the
                // exit code is set to 1.
                File.WriteAllText(resultPath, "Success=False" + Environment.NewLine + "Exception=" + ex.ToString() + Environment.NewLine + "RuntimeRoot=" + runtimeRoot + Environment.NewLine, new UTF8Encoding(true));
                Environment.ExitCode = 1;
            }
        }
    }
}
