/*
 * Runs the website file-finding test and the saving of a new program for the add-program page.
 * PrepareWebsiteTestAsync asks the engine for download-link candidates, loads the engine's
 * prepared app into the editor, and then opens the picker, whose probes go back to the engine.
 * AddPreparedAppAsync saves that prepared app through the engine and resets the page. The two
 * methods share _operationCancellation as a busy marker: each sets it on start and clears it in
 * finally, and a save will not start while it is set. _preparedApp is set by the test and cleared
 * only by a successful save.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class AddProgramPage : UserControl, INavigationPage
    {
        private enum SearchRowKind
        {
            Candidate,
            Expander,
            NoResult,
        }

        private async Task PrepareWebsiteTestAsync(IDictionary<string, object> app, bool wasDirty,
            string requestedCategory, Action ended)
        {
            // AddPreparedAppAsync reads this field as a sign that work is running, so it stays
            // non-null until the finally block.
            _operationCancellation = new CancellationTokenSource();
            _editor.SetBusy(true, "웹페이지의 다운로드 링크 후보를 분석하는 중... (온라인 확인 · 저장 안 함)");
            WebsitePickerData picker = null;
            try
            {
                EngineResponse response = await _engine.ExecuteAsync(
                    WebsiteTestAction.CandidatesRequest(app), _operationCancellation.Token);
                if (!response.Success)
                {
                    _editor.SetBusy(false, "파일 찾기 테스트 실패: " + response.Message);
                    return;
                }

                picker = WebsitePickerData.From(response.Data);
                IDictionary<string, object> preparedApp = EngineData.Dictionary(response.Data, "App");
                if (preparedApp != null)
                {
                    // Copied into a case-insensitive dictionary, so later lookups by key ignore
                    // the case of the keys the engine sent.
                    _preparedApp = new Dictionary<string, object>(preparedApp, StringComparer.OrdinalIgnoreCase);
                    _editor.ReloadApp(_preparedApp);
                    // Passes the current category names again with requestedCategory as the
                    // selection, after the editor has been reloaded with the engine's app.
                    if (_categories != null)
                    {
                        List<string> choices = new List<string>();
                        foreach (CategoryInfo category in _categories.Categories)
                        {
                            choices.Add(category.Name);
                        }
                        _editor.SetCategoryChoices(choices, requestedCategory);
                    }
                    // Loading the engine's app is not a user edit. If the form had no unsaved
                    // changes before the test, it is marked clean again.
                    if (!wasDirty)
                    {
                        _editor.MarkClean();
                    }
                }

                _editor.SetWebsiteDetection(WebsiteTestAction.DetectedVersion(picker), WebsiteTestAction.DetectedFile(picker));
                _editor.SetBusy(false, WebsiteTestAction.Summary(picker));
            }
            catch (OperationCanceledException)
            {
                _editor.SetBusy(false, "파일 찾기 테스트가 취소되었습니다.");
                return;
            }
            catch (Exception exception)
            {
                _editor.SetBusy(false, "확인 오류: " + exception.Message);
                return;
            }
            finally
            {
                // Runs on every exit, including the early returns and catches, so the busy marker
                // is always cleared and the editor enabled again.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _editor.Enabled = true;
            }

            // Reached only after success. _preparedApp may still hold an app from an earlier test
            // when this response had no App.
            if (picker == null || _preparedApp == null)
            {
                return;
            }

            // Captured in a local, so every probe the picker starts targets the page this test
            // analyzed.
            string pageUrl = picker.EffectivePageUrl;
            if (ended != null)
            {
                ended();
            }
            _editor.ShowWebsitePicker(picker,
                (candidate, hosts) => WebsiteTestAction.ProbeAsync(_engine, pageUrl, candidate, hosts));
        }

        public async Task<bool> AddPreparedAppAsync()
        {
            if (_preparedApp == null)
            {
                return false;
            }
            // A non-null source means a test or another save is still running.
            if (_operationCancellation != null)
            {
                _editor.SetStatus("다른 작업이 진행 중입니다. 작업이 끝난 뒤 추가해주세요.");
                return false;
            }

            IDictionary<string, object> app = _editor.BuildApp();
            if (app == null)
            {
                return false;
            }

            bool added = false;
            string category = _editor.CategoryText;
            _operationCancellation = new CancellationTokenSource();
            _editor.SetBusy(true, "안전 검증 및 저장 중...");
            try
            {
                EngineRequest request = new EngineRequest();
                request.Action = "saveNewApp";
                request.Data["App"] = app;
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _editor.SetBusy(false, "저장 실패: " + response.Message);
                    return false;
                }

                IDictionary<string, object> saved = EngineData.Dictionary(response.Data, "App");
                string savedName = EngineData.String(saved, "Name", EngineData.String(app, "Name", ""));
                AssignCategory(savedName, EngineData.String(saved, "Id", ""), category);
                // The handler is read once. With no subscribers, the repository is reloaded here.
                // Otherwise the event is raised only after the page has been reset.
                EventHandler handler = ProgramAdded;
                if (handler == null)
                {
                    _repository.Load();
                }

                // Clearing this means the finally block does not re-enable the editor after a
                // successful save. When the save fails, the app is kept, so the editor is enabled
                // again for a retry.
                _preparedApp = null;
                _preparedFromManual = false;
                _editor.LoadApp(null);
                SetEditingLayout(false);
                _editorTitle.Text = "설정 확인 및 추가";
                _searchStatus.Text = "프로그램이 설정에 추가되었습니다.";
                added = true;

                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            catch (Exception exception)
            {
                _editor.SetBusy(false, "저장 오류: " + exception.Message);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                if (_preparedApp != null)
                {
                    _editor.Enabled = true;
                }
            }

            return added;
        }
    }
}
