/*
 * Runs the page's manual-add flow and the editor's test and helper actions. The typed name, which
 * may be a file-page address, is checked, and the engine is asked to prepare a new manual app. The
 * result is loaded into the editor and may open the website helper. The manual-create,
 * GitHub-asset and test actions share _operationCancellation as a busy guard: each returns early
 * while it is set, creates a fresh source, and disposes and clears it in finally so the next
 * action can start. Test results from the engine replace the prepared app without changing whether
 * the editor was clean.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {
    public sealed partial class AddProgramPage : UserControl, INavigationPage {
        /// <summary>
        /// Checks happen in order: no running operation, then a non-search source, then a non-empty
        /// trimmed name; each failure shows guidance and returns before anything is created.
        /// </summary>
        private async Task ManualCreateClick(object sender, EventArgs e) {
            if (_operationCancellation != null) { return; }
            var source = SelectedSource;
            var name = (_manualName.Text ?? "").Trim();
            if (source == null || source.IsSearch) {
                _searchStatus.Text = "다운로드 출처를 선택해주세요.";
                return;
            }
            if (name.Length == 0) {
                _manualGuide.Text = "프로그램 이름을 입력해주세요.";
                _manualName.Focus();
                return;
            }
            string filePageSource = "";
            string filePageAddress = "";
            // filePageSource stays empty unless the name was recognized as a file-page address for
            // this provider; when filled, it is used later as the field key in _preparedApp, with
            // filePageAddress as its value.
            string filePageProvisionalName = ProvisionalNameFromAddress(name, _manualProviderValue, out filePageSource, out filePageAddress);
            // An unrecognized entry that still looks like an address is rejected rather than saved
            // as a program name; the message differs for the Website provider, compared
            // case-insensitively.
            if (filePageSource.Length == 0 && LooksLikeAddress(name)) {
                _manualGuide.Text = String.Equals(_manualProviderValue, "Website", StringComparison.OrdinalIgnoreCase)
                    ? "프로그램 이름 칸에 주소를 넣었습니다 · Website 다운로드 페이지는 https:// (HTTPS가 없는 사이트는 http://)로 시작하는 주소만 씁니다."
                    : "프로그램 이름 칸에 주소를 넣었습니다 · 이 출처(" + source.Title + ")에서는 이 주소를 쓸 수 없습니다. 프로그램 이름을 입력하세요.";
                _manualName.Focus();
                return;
            }
            if (filePageSource.Length > 0) {
                // A file-page address goes into its own field; the program gets a
                // provisional name derived from it.
                name = filePageProvisionalName;
            }
            // Leaving the editor is awaited, so the busy check is repeated afterwards because
            // another operation may have started meanwhile.
            if (!await TryLeaveEditorAsync()) { return; }
            if (_operationCancellation != null) { return; }
            // From here on, finally always disposes and clears the source and re-enables the
            // button, including on the early returns after an engine failure.
            _operationCancellation = new CancellationTokenSource();
            _manualCreate.Enabled = false;
            var autoHelperReady = false;
            _searchStatus.Text = "직접 추가 설정 준비 중: " + source.Title + " · " + name;
            const string createLabel = "설정 만드는 중…";
            var createOp = _opStatus.Begin(createLabel);
            // Tone and text start as failure and change to success only once the engine returns an
            // App dictionary; the catch blocks overwrite them, and finally reports whatever was
            // set last.
            var createTone = StatusTone.Error;
            var createText = "설정 만들기 실패";
            try {
                var request = new EngineRequest {
                    Action = "newManualApp",
                };
                request.Data["Provider"] = _manualProviderValue;
                request.Data["Name"] = name;
                var response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success) {
                    _manualGuide.Text = "직접 추가 준비 실패: " + response.Message;
                    return;
                }
                var prepared = EngineData.Dictionary(response.Data, "App");
                if (prepared == null) {
                    _manualGuide.Text = "엔진이 직접 추가 설정을 반환하지 않았습니다.";
                    return;
                }
                createTone = StatusTone.Success;
                createText = "설정 만들기 완료 · 오른쪽에서 확인하세요";
                // The prepared settings are copied into a case-insensitive dictionary so that
                // later field lookups, such as the file-page key, match regardless of case.
                _preparedApp = new Dictionary<string, object>(prepared, StringComparer.OrdinalIgnoreCase);
                // The address is written after the copy, so it replaces any value the engine
                // returned for that field.
                if (filePageSource.Length > 0) { _preparedApp[filePageSource] = filePageAddress; }
                LoadPreparedIntoEditor(true,
                    filePageSource.Length > 0
                        ? "입력한 주소를 " + AddressFieldLabel(filePageSource)
                            + "에 넣었습니다 · 표시 이름은 임시로 '" + name + "'입니다"
                            + (filePageSource == "WebsitePageUrl" ? " ('Website 설정 도우미'가 페이지의 프로그램 이름을 제안하면 동의할 때 바꿉니다)."
                                                                    : " (필요하면 바꾸세요).")
                        : "오른쪽에서 " + source.Title + " 설정을 입력한 뒤 '파일 찾기 테스트'(목록 · 출처에 따라 '버전 확인 테스트')로 먼저 확인해 보세요.");
                // The address typed in the name box is replaced by the provisional name.
                if (filePageSource.Length > 0) { _manualName.Text = name; }
                _preparedFromManual = true;
                _searchStatus.Text = "직접 추가 설정 준비 완료 · 오른쪽에서 출처 설정을 입력하세요.";
                // This flag is set only on the success path; the helper is opened after finally,
                // once the cancellation source has been cleared.
                autoHelperReady = _editor.IsWebsiteSource;
            } catch (OperationCanceledException) {
                _searchStatus.Text = "직접 추가 준비가 취소되었습니다.";
                createTone = StatusTone.Warning;
                createText = "설정 만들기 취소됨";
            } catch (Exception ex) {
                _manualGuide.Text = "직접 추가 준비 오류: " + ex.Message;
                createTone = StatusTone.Error;
                createText = "설정 만들기 실패";
            } finally {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _manualCreate.Enabled = true;
                _opStatus.Finish(createOp, createTone, createText);
            }
            // The helper opens only if settings are still prepared, no new operation has started
            // and the page is not disposed.
            if (autoHelperReady && _preparedApp != null && _operationCancellation == null && !IsDisposed) {
                // One-time offer of the website helper so the new settings can be
                // configured right away.
                AutoHelperOpened += 1;
                // AutoHelperOverride, when set, runs instead of the real helper; AutoHelperOpened
                // counts each offer either way.
                if (AutoHelperOverride != null) {
                    AutoHelperOverride();
                } else {
                    OpenWebsiteHelper();
                }
            }
        }

        /// <summary>
        /// Needs prepared settings and no running operation; if BuildApp returns null, nothing is
        /// sent. Otherwise the built app goes to the engine, and the returned assets and version
        /// (empty if missing) open the asset picker.
        /// </summary>
        private async Task GenerateGitHubClicked(object sender, EventArgs e) {
            if (_preparedApp == null || _operationCancellation != null) { return; }
            var app = _editor.BuildApp();
            if (app == null) { return; }
            _operationCancellation = new CancellationTokenSource();
            _editor.SetBusy(true, "GitHub 최신 릴리스 파일 목록을 확인 중...");
            try {
                var request = new EngineRequest { Action = "getGitHubReleaseAssets" };
                request.Data["App"] = app;
                var response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success) {
                    _editor.SetBusy(false, "릴리스 파일 조회 실패: " + response.Message);
                    return;
                }
                var assets = EngineData.List(response.Data, "Assets");
                var version = EngineData.String(response.Data, "Version", "");
                _editor.SetBusy(false, "GitHub 릴리스 파일 조회 완료");
                _editor.ShowGitHubAssetPicker(assets, version);
            } catch (OperationCanceledException) {
                _editor.SetBusy(false, "릴리스 파일 조회가 취소되었습니다.");
            } catch (Exception ex) {
                _editor.SetBusy(false, "릴리스 파일 조회 오류: " + ex.Message);
            } finally {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                // The editor is re-enabled on every outcome, including cancellation and errors.
                _editor.Enabled = true;
            }
        }

        /// <summary>
        /// The dirty flag and category text are captured before BuildApp, so they reflect the
        /// user's state before the test. VersionOnly apps, and Installer apps without a website
        /// source, get the version-check label; all others get the file-find label. testEnded is
        /// passed down and also run in finally, so the status is closed even if the test throws.
        /// </summary>
        private async Task TestEditorClicked(object sender, EventArgs e) {
            if (_preparedApp == null || _operationCancellation != null) { return; }
            var wasDirty = _editor.IsDirty;
            var requestedCategory = _editor.CategoryText;
            var app = _editor.BuildApp();
            if (app == null) { return; }
            var purpose = AppPurposes.Of(app);
            var purposeTestLabel = purpose == "VersionOnly"
                || (purpose == "Installer" && !_editor.IsWebsiteSource)
                    ? "버전 확인 테스트" : "파일 찾기 테스트";
            var testOp = _opStatus.Begin(purposeTestLabel + " 중");
            Action testEnded = () => FinishTestStatus(testOp, purposeTestLabel);
            try {
                await VerifyPreparedAppCoreAsync(app, wasDirty, requestedCategory, purpose, testEnded);
            } finally {
                testEnded();
            }
        }

        private async Task VerifyPreparedAppCoreAsync(IDictionary<string, object> app,
                bool wasDirty, string requestedCategory, string purpose, Action ended) {
            // Same condition that chose the label in TestEditorClicked, so the label and the test
            // that runs always agree.
            if (purpose == "VersionOnly"
                || (purpose == "Installer" && !_editor.IsWebsiteSource)) {
                // Version-only apps — and Installer apps without any downloadable
                // source — have no download-page URL; their test just verifies
                // that a version is readable right now.
                _operationCancellation = new CancellationTokenSource();
                try {
                    await PurposeTestAction.RunAsync(
                        _editor, _engine, app, _operationCancellation.Token);
                } finally {
                    _operationCancellation.Dispose();
                    _operationCancellation = null;
                    _editor.Enabled = true;
                }
            } else if (_editor.IsWebsiteSource) {
                // Website sources use their own preparation path, which receives the ended
                // callback.
                await PrepareWebsiteTestAsync(app, wasDirty, requestedCategory, ended);
            } else {
            // All other sources ask the engine to find the latest version and matching files
            // without saving anything.
            _operationCancellation = new CancellationTokenSource();
            _editor.SetBusy(true, "다운로드 출처에서 최신 버전과 규칙에 맞는 파일을 찾는 중... (저장 안 함)");
            try {
                var request = new EngineRequest { Action = "verifyApp" };
                request.Data["App"] = app;
                var response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success) {
                    _editor.SetBusy(false, "파일 찾기 테스트 실패: " + response.Message);
                    return;
                }
                var verified = EngineData.Dictionary(response.Data, "App");
                if (verified != null) {
                    // The verified settings replace the prepared app, again case-insensitively,
                    // and are reloaded into the editor.
                    _preparedApp = new Dictionary<string, object>(verified, StringComparer.OrdinalIgnoreCase);
                    _editor.ReloadApp(_preparedApp);
                    // Category choices are re-applied with the category captured before the test,
                    // but only when the category list is loaded.
                    if (_categories != null) {
                        var names = new List<string>();
                        foreach (var category in _categories.Categories) { names.Add(category.Name); }
                        _editor.SetCategoryChoices(names, requestedCategory);
                    }
                    // A clean editor is kept clean after the reload, so a test alone does not mark
                    // it as changed.
                    if (!wasDirty) { _editor.MarkClean(); }
                }
                var version = EngineData.String(response.Data, "Version", "");
                var assetCount = EngineData.Int32(response.Data, "AssetCount", 0);
                // A blank version shows as unreadable and a missing count as 0; for example,
                // Version "1.2.3" with AssetCount 2 reports latest version 1.2.3 and 2 selected
                // files.
                _editor.SetStatus("파일 찾기 테스트 완료 (저장 안 함) · 최신 버전 " +
                    (String.IsNullOrWhiteSpace(version) ? "(읽지 못함)" : version) +
                    " · 선택 파일 " + assetCount + "개");
            } catch (OperationCanceledException) {
                _editor.SetStatus("파일 찾기 테스트가 취소되었습니다.");
            } catch (Exception ex) {
                _editor.SetStatus("확인 오류: " + ex.Message);
            } finally {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _editor.Enabled = true;
            }
            }
        }

        /// <summary>
        /// The default-path action runs first; afterwards the shown path is checked against a fresh
        /// computation.
        /// </summary>
        private async Task ApplyDefaultInstallPathAsync() {
            await DefaultInstallPathAction.RunAsync(_editor, _engine, _repository);
            // Remember the install folder this page generated while the editor
            // still shows exactly that path.
            string suggested;
            bool stable;
            string reason;
            // It is recorded only when settings are prepared, the purpose is empty, and TryCompute
            // succeeds using the runtime root, the DefaultAppDir setting (default "Apps") and the
            // program name. The suggestion must also equal the shown path, ignoring case.
            // Otherwise _generatedInstallPath keeps its previous value.
            if (_preparedApp != null
                && _editor.Purpose.Length == 0
                && DefaultInstallPath.TryCompute(_editor.RuntimeRoot,
                        _repository.GetSettingString("DefaultAppDir", "Apps"),
                        _editor.ProgramNameText, out suggested, out stable, out reason)
                && String.Equals(suggested, _editor.InstallPathText, StringComparison.OrdinalIgnoreCase)) {
                _generatedInstallPath = _editor.InstallPathText;
            }
        }

    }
}
