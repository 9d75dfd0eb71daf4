/*
 * Gives the program manager page its editor actions: opening the editor on a given app and field,
 * leaving it through the unsaved-changes prompt, and engine-backed tests (listing GitHub release
 * assets, checking versions, or finding download files). _operationCancellation acts as a
 * single-operation guard. Each test creates it before its engine request, and its finally block
 * disposes and clears it, re-enables the editor and refreshes the action buttons. While it is
 * non-null, or while _updateInProgress is set, new tests and opening the settings are refused.
 * VerifyEditedAppAsync wraps the core test with a one-shot _testEnded callback that turns the
 * editor's final status into an _opStatus result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PortableManager.App.Infrastructure;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;

namespace PortableManager.App.Pages
{
  public sealed partial class ProgramManagerPage : UserControl, INavigationPage
  {
    /// <summary>
    /// Returns false when another operation is running, when leaving the current editor is refused,
    /// or when the row is no longer in the store after reloading.
    /// </summary>
    internal async Task<bool> ShowEditAppFieldAsync(string name, string purpose, string field)
    {
      if (_updateInProgress || _operationCancellation != null) { _status.Text = "진행 중인 작업이 끝난 뒤 설정을 열 수 있습니다."; return false; }
      if (!await TryLeaveEditorAsync()) return false;
      string normalized = AppPurposes.Normalize(purpose);
      // Maps the normalized purpose to a list tab: "VersionOnly" selects 1, "Installer" selects 2,
      // anything else selects 0.
      int index = normalized == "VersionOnly" ? 1 : normalized == "Installer" ? 2 : 0;
      if (_listSwitch.SelectedIndex != index) _listSwitch.SelectedIndex = index;
      // The store is reloaded before the lookup so that rows changed since the last check are
      // found by name and purpose.
      _store.Reload(false);
      AppItem row = _store.FindByName(name, normalized);
      if (row == null) { _status.Text = "목록에서 '" + name + "'을(를) 찾지 못했습니다(점검 뒤 바뀌었을 수 있습니다)."; return false; }
      OpenEditorForRow(row);
      if (!String.IsNullOrEmpty(field)) _editor.GoToConfigField(field);
      return true;
    }

    // Cancel a running preparation and wait briefly for it to stop, then
    // answer the normal leave-with-unsaved-changes prompt.
    internal async Task<bool> TryLeaveEditorAsync()
    {
      if (_editingRow == null) return true;
      // Polls up to 50 times at 20 ms, about one second in total, for the cancelled operation to
      // clear _operationCancellation. If it is still running, the editor stays disabled and the
      // next check refuses to leave.
      if (_editor.IsPreparing) { _editor.CancelPreparation(); for (int attempt = 0; attempt < 50 && _operationCancellation != null; attempt++) await Task.Delay(20); }
      if (!_editor.Enabled) { _status.Text = "진행 중인 설정 작업이 끝난 뒤 닫을 수 있습니다."; return false; }
      if (!_editor.IsDirty) return true;
      // Blocks re-entry: a second leave request while the prompt is open returns false instead of
      // stacking dialogs. The finally block clears the flag even if the prompt throws.
      if (_leavePromptOpen) return false;
      _leavePromptOpen = true;
      UnsavedChoice choice;
      // When the UnsavedPrompt delegate is set, it replaces the modal dialog.
      try { choice = UnsavedPrompt != null ? UnsavedPrompt(_editingRow.Name) : UnsavedChangesDialog.Ask(FindForm(), _editingRow.Name, "저장", "수정 취소"); }
      finally { _leavePromptOpen = false; }
      if (choice == UnsavedChoice.Discard) { _status.Text = "수정한 내용을 저장하지 않고 닫았습니다."; return true; }
      if (choice == UnsavedChoice.KeepEditing) { _status.Text = "설정 편집을 계속합니다."; if (_editor.CanFocus) _editor.Focus(); return false; }
      // For any other choice, leaving depends on the result of saving.
      return await SaveExistingAppAsync();
    }

    internal async Task RequestDefaultInstallPathAsync()
    {
      if (!_updateInProgress)
        await DefaultInstallPathAction.RunAsync(_editor, _engine, _repository);
    }

    /// <summary>
    /// Unlike RequestGitHubAssetsAsync, this sets no busy state and allows no cancellation, and it
    /// throws when the engine reports failure. Asset entries with a blank name are dropped.
    /// </summary>
    internal async Task<IList<string>> LoadGitHubReleaseAssetsAsync(IDictionary<string, object> app)
    {
      EngineRequest request = new EngineRequest { Action = "getGitHubReleaseAssets" };
      request.Data["App"] = app;
      EngineResponse response = await _engine.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(true);
      if (!response.Success) throw new InvalidOperationException(response.Message);
      List<string> names = new List<string>();
      IList assets = EngineData.List(response.Data, "Assets");
      if (assets != null) foreach (object item in assets)
      {
        string name = EngineData.String(item as IDictionary<string, object>, "Name", "");
        if (!String.IsNullOrWhiteSpace(name)) names.Add(name);
      }
      return names;
    }

    internal async Task RequestGitHubAssetsAsync()
    {
      if (_editingRow == null || _operationCancellation != null || _updateInProgress) return;
      IDictionary<string, object> app = _editor.BuildApp();
      if (app == null) return;
      // The finally block below disposes and clears this source, even after the early return on
      // failure, so a later operation can start.
      _operationCancellation = new CancellationTokenSource();
      _editor.SetBusy(true, "GitHub 최신 릴리스 파일 목록을 확인 중...");
      try
      {
        EngineRequest request = new EngineRequest { Action = "getGitHubReleaseAssets" };
        request.Data["App"] = app;
        EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token).ConfigureAwait(true);
        if (!response.Success) { _editor.SetBusy(false, "릴리스 파일 조회 실패: " + response.Message); return; }
        IList assets = EngineData.List(response.Data, "Assets");
        string version = EngineData.String(response.Data, "Version", "");
        _editor.SetBusy(false, "GitHub 릴리스 파일 조회 완료");
        _editor.ShowGitHubAssetPicker(assets, version);
      }
      catch (OperationCanceledException) { _editor.SetBusy(false, "릴리스 파일 조회가 취소되었습니다."); }
      catch (Exception exception) { _editor.SetBusy(false, "릴리스 파일 조회 오류: " + exception.Message); }
      finally { _operationCancellation.Dispose(); _operationCancellation = null; _editor.Enabled = true; SetActionButtonsEnabled(!_updateInProgress); }
    }

    internal async Task VerifyEditedAppAsync()
    {
      if (_editingRow == null || _operationCancellation != null || _updateInProgress) return;
      AppItem tested = _editingRow;
      IDictionary<string, object> app = _editor.BuildApp();
      string purpose = app == null ? "" : AppPurposes.Of(app);
      // The label follows the same branch that VerifyEditedAppCoreAsync takes: a version check for
      // VersionOnly or non-website Installer apps, file finding otherwise.
      string label = purpose == "VersionOnly" || (purpose == "Installer" && !_editor.IsWebsiteSource) ? "버전 확인 테스트" : "파일 찾기 테스트";
      int operation = _opStatus.Begin(label + " 중…");
      // If another row was opened before the test ended, the status is only reset. Otherwise the
      // checks run in order: a cancel word first, then error tone or failure words, then the
      // link-candidates prefix, then warning tone, else success. A message holding both a cancel
      // word and a failure word therefore counts as cancelled.
      _testEnded = () =>
      {
        if (!ReferenceEquals(tested, _editingRow)) { _opStatus.Reset(); return; }
        string line = _editor.StatusTextValue ?? "";
        StatusTone tone = _editor.StatusToneValue;
        if (line.Contains("취소")) _opStatus.Finish(operation, StatusTone.Warning, label + " 취소됨");
        else if (tone == StatusTone.Error || line.Contains("실패") || line.Contains("오류")) _opStatus.Finish(operation, StatusTone.Error, label + " 실패");
        else if (line.StartsWith("다운로드 링크 후보", StringComparison.Ordinal)) _opStatus.Finish(operation, StatusTone.Warning, "분석 완료 · 파일 선택 필요");
        else if (tone == StatusTone.Warning) _opStatus.Finish(operation, StatusTone.Warning, label + " 완료 · 확인 필요");
        else _opStatus.Finish(operation, StatusTone.Success, label + " 완료");
      };
      try { await VerifyEditedAppCoreAsync(); }
      finally
      {
        // The callback is taken and cleared before it is invoked, so it runs at most once.
        Action ended = _testEnded;
        _testEnded = null;
        if (ended != null) ended();
      }
    }

    private async Task VerifyEditedAppCoreAsync()
    {
      if (_editingRow == null || _operationCancellation != null || _updateInProgress) return;
      // These are captured before ReloadApp so that an editor that was clean stays clean after
      // engine results are loaded, and so that the category choices keep the current selection.
      bool wasDirty = _editor.IsDirty;
      string category = _editor.CategoryText;
      IDictionary<string, object> app = _editor.BuildApp();
      if (app == null) return;
      string purpose = AppPurposes.Of(app);
      if (purpose == "VersionOnly" || (purpose == "Installer" && !_editor.IsWebsiteSource))
      {
        _operationCancellation = new CancellationTokenSource();
        try { await PurposeTestAction.RunAsync(_editor, _engine, app, _operationCancellation.Token); }
        finally { _operationCancellation.Dispose(); _operationCancellation = null; _editor.Enabled = true; SetActionButtonsEnabled(!_updateInProgress); }
        return;
      }
      // Website sources go to the picker flow, which receives the captured dirty state and
      // category.
      if (_editor.IsWebsiteSource) { await TestWebsitePickerAsync(app, wasDirty, category); return; }
      _operationCancellation = new CancellationTokenSource();
      _editor.SetBusy(true, "다운로드 출처에서 최신 버전과 규칙에 맞는 파일을 찾는 중... (저장 안 함)");
      try
      {
        EngineRequest request = new EngineRequest { Action = "verifyApp" };
        request.Data["App"] = app;
        EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
        if (!response.Success) { _editor.SetBusy(false, "파일 찾기 테스트 실패: " + response.Message); return; }
        IDictionary<string, object> updated = EngineData.Dictionary(response.Data, "App");
        if (updated != null)
        {
          // The engine's app data is copied into a dictionary with case-insensitive keys before
          // the editor reloads it.
          _editor.ReloadApp(new Dictionary<string, object>(updated, StringComparer.OrdinalIgnoreCase));
          _editor.SetCategoryChoices(CategoryNames(), category);
          if (!wasDirty) _editor.MarkClean();
        }
        string version = EngineData.String(response.Data, "Version", "");
        int assetCount = EngineData.Int32(response.Data, "AssetCount", 0);
        // For example, an empty version with AssetCount 3 reports "(읽지 못함)" as the version and
        // "3개" as the file count.
        _editor.SetStatus("파일 찾기 테스트 완료 (저장 안 함) · 최신 버전 " + (String.IsNullOrWhiteSpace(version) ? "(읽지 못함)" : version) + " · 선택 파일 " + assetCount + "개");
      }
      catch (OperationCanceledException) { _editor.SetStatus("파일 찾기 테스트가 취소되었습니다."); }
      catch (Exception exception) { _editor.SetStatus("확인 오류: " + exception.Message); }
      finally { _operationCancellation.Dispose(); _operationCancellation = null; _editor.Enabled = true; SetActionButtonsEnabled(!_updateInProgress); }
    }
  }
}
