/*
 * Handles the add-program page's UI events and holds the small helpers they call. Search input,
 * the search button, the results grid and the source list route into search, source-opening and
 * mode-switching routines through shared page fields such as _currentSearch,
 * _operationCancellation and the manual-name sync flags. Static helpers check pasted addresses and
 * derive a provisional program name plus the editor field it fills. Status helpers turn the
 * editor's final status text and tone into one finished operation message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
	public sealed partial class AddProgramPage : UserControl, INavigationPage
	{
		/// <summary>
		/// Looks for a Chocolatey ".portable" sibling of a package among the cached results of
		/// whichever scope holds this row. Example: "Foo.Install" is lowered to "foo.install", its
		/// suffix is removed and "foo.portable" is sought; the match's own Id is returned with its
		/// casing kept. Returns "" when the row is null, the id is empty, the id is already
		/// portable, or no sibling exists.
		/// </summary>
		private string ChocolateyPortableAlternative(SearchCandidate row, string packageId)
		{
			string id = (packageId ?? "").Trim().ToLowerInvariant();
			if (row == null || id.Length == 0 || id.EndsWith(".portable", StringComparison.Ordinal))
				return "";
			string baseName = id.EndsWith(".install", StringComparison.Ordinal)
				? id.Substring(0, id.Length - ".install".Length) : id;
			string portableId = baseName + ".portable";
			// The same row object may sit in several cached scopes; only scopes that contain it
			// are searched, so the sibling comes from the same result set.
			foreach (ScopeResults scope in _resultCache.Values)
			{
				if (!scope.Rows.Contains(row)) continue;
				foreach (SearchCandidate candidate in scope.Rows)
				{
					if (candidate.Kind != SearchRowKind.Candidate) continue;
					if (!string.Equals(candidate.Provider, "Chocolatey", StringComparison.OrdinalIgnoreCase)) continue;
					if (string.Equals((candidate.Id ?? "").Trim(), portableId, StringComparison.OrdinalIgnoreCase))
						return candidate.Id.Trim();
				}
			}
			return "";
		}

		private void OpenWebsiteHelper()
		{
			// Runs at most one helper at a time: a non-null token source means another operation
			// is already in progress.
			if (_preparedApp == null || _operationCancellation != null) return;
			_operationCancellation = new CancellationTokenSource();
			try
			{
				WebsiteHelperAction.Run(_editor, _engine, _operationCancellation.Token);
			}
			finally
			{
				// Cleared in finally so a throwing helper does not leave the page stuck in the
				// busy state.
				_operationCancellation.Dispose();
				_operationCancellation = null;
			}
		}

		internal Action AutoHelperOverride { get; set; }
		internal int AutoHelperOpened { get; private set; }

		/// <summary>
		/// True only for an absolute http or https URI with a non-empty host; trims first, and null
		/// counts as empty.
		/// </summary>
		internal static bool LooksLikeAddress(string text)
		{
			Uri uri;
			string value = (text ?? "").Trim();
			if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
				return false;
			if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
				return false;
			return uri.Host.Length > 0;
		}

		/// <summary>
		/// Turns a pasted address into a provisional program name for the chosen provider, and
		/// reports which editor field and value it fills. Every failure path returns "" with both
		/// outputs left as "".
		/// </summary>
		internal static string ProvisionalNameFromAddress(string text, string provider, out string field, out string value)
		{
			field = "";
			value = "";
			if (!LooksLikeAddress(text)) return "";
			Uri uri = new Uri(text.Trim());
			string host = uri.Host.ToLowerInvariant();
			string source = (provider ?? "").Trim();
			if (string.Equals(source, "Website", StringComparison.OrdinalIgnoreCase))
			{
				field = "WebsitePageUrl";
				value = text.Trim();
				return host.StartsWith("www.", StringComparison.Ordinal) ? host.Substring(4) : host;
			}
			if (string.Equals(source, "GitHub", StringComparison.OrdinalIgnoreCase)
				&& (host == "github.com" || host == "www.github.com"))
			{
				// For GitHub the first two path segments are owner and repo; a path
				// "/owner/tool.git" gives the value "owner/tool" and the name "tool".
				string[] parts = uri.AbsolutePath.Trim('/').Split('/');
				if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0) return "";
				string repo = parts[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
					? parts[1].Substring(0, parts[1].Length - 4) : parts[1];
				field = "Repo";
				value = parts[0] + "/" + repo;
				return repo;
			}
			if (string.Equals(source, "SourceForge", StringComparison.OrdinalIgnoreCase)
				&& (host == "sourceforge.net" || host == "www.sourceforge.net"))
			{
				string project = AppEditorControl.SourceForgeProjectId(text);
				// Rejects a project id that still looks like a path or an address, so only a bare
				// project name reaches the field.
				if (project.Length == 0 || project.IndexOf('/') >= 0 || LooksLikeAddress(project)) return "";
				field = "SourceForgeProject";
				value = project;
				return project;
			}
			return "";
		}

		/// <summary>
		/// Maps a field key from ProvisionalNameFromAddress to its quoted on-screen label; an
		/// unknown key is returned unchanged.
		/// </summary>
		private static string AddressFieldLabel(string field)
		{
			switch (field)
			{
				case "WebsitePageUrl": return "'다운로드 페이지 주소'";
				case "Repo": return "'GitHub 저장소'";
				case "SourceForgeProject": return "'프로젝트 주소 또는 ID'";
				default: return field;
			}
		}

		/// <summary>
		/// When the editor's status begins with the link-candidate prefix, the test finished with
		/// candidates still to pick, so a "choose a file" warning is passed as the choice text.
		/// </summary>
		private void FinishTestStatus(int operation, string label)
		{
			FinishEditorStatus(operation, label,
				(_editor.StatusTextValue ?? "").StartsWith("다운로드 링크 후보", StringComparison.Ordinal)
					? "분석 완료 · 파일 선택 필요" : null);
		}
		private void FinishEditorStatus(int operation, string label, string choiceText)
		{
			// Precedence so the title never contradicts the message: a cancel
			// message (e.g. "다운로드 링크 확인 취소") must win even when the
			// editor is still holding a warning tone.
			string text = _editor.StatusTextValue ?? "";
			// Read once so every branch below judges the same snapshot of text and tone.
			StatusTone tone = _editor.StatusToneValue;
			if (text.Contains("취소"))
				_opStatus.Finish(operation, StatusTone.Warning, label + " 취소됨");
			else if (tone == StatusTone.Error)
				_opStatus.Finish(operation, StatusTone.Error, label + " 실패");
			else if (choiceText != null
				&& (tone == StatusTone.Warning || text.StartsWith("다운로드 링크 후보", StringComparison.Ordinal)))
				_opStatus.Finish(operation, StatusTone.Warning, choiceText);
			else if (tone == StatusTone.Warning)
				_opStatus.Finish(operation, StatusTone.Warning, label + " 완료 · 확인 필요");
			else
				_opStatus.Finish(operation, StatusTone.Success, label + " 완료");
		}
		/// <summary>
		/// Puts an app into the named category, creating the category if needed. A blank name or
		/// the "미분류" name does nothing, and so does a page without a category store.
		/// </summary>
		private void AssignCategory(string appName, string engineId, string categoryName)
		{
			if (_categories == null) return;
			string name = (categoryName ?? "").Trim();
			if (name.Length == 0 || string.Equals(name, "미분류", StringComparison.CurrentCultureIgnoreCase)) return;
			try
			{
				// A new category takes its color from the palette by the current count; with a
				// hypothetical palette of 8 and 10 existing categories, it gets index 2.
				CategoryInfo category = _categories.FindByName(name) ?? _categories.Add(name, Theme.CategoryPalette[_categories.Categories.Count % Theme.CategoryPalette.Length]);
				_categories.AssignName(appName, engineId, category.Id);
			}
			catch (ArgumentException ex)
			{
				_searchStatus.Text = ex.Message;
			}
		}
		/// <summary>
		/// Accepts a source URL only if it is https, on the default port, without user info, and on
		/// one of the listed hosts.
		/// </summary>
		internal static bool IsOpenableSourceUrl(string url, out Uri uri)
		{
			uri = null;
			string value = (url ?? "").Trim();
			if (value.Length == 0 || !Uri.TryCreate(value, UriKind.Absolute, out uri))
				return false;
			if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
				|| !uri.IsDefaultPort || uri.UserInfo.Length > 0)
				return false;
			if (string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(uri.Host, "community.chocolatey.org", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(uri.Host, "www.filehorse.com", StringComparison.OrdinalIgnoreCase))
				return true;
			// SourceForge is accepted only for a project page or its files folder, with no query
			// or fragment. The project name must begin with a letter or digit and be at most 100
			// characters.
			return string.Equals(uri.Host, "sourceforge.net", StringComparison.OrdinalIgnoreCase)
				&& uri.Query.Length == 0 && uri.Fragment.Length == 0
				&& Regex.IsMatch(uri.AbsolutePath, "^/projects/[A-Za-z0-9][A-Za-z0-9._-]{0,99}/(?:files/(?:[^/?#]+/)*)?$");
		}
		private void OpenCandidateSource(SearchCandidate candidate)
		{
			if (candidate == null) return;
			Uri uri;
			if (!IsOpenableSourceUrl(candidate.SourceUrl, out uri))
			{
				_searchStatus.Text = "이 검색 결과의 원본 페이지 주소를 확인할 수 없습니다.";
				return;
			}
			// Recorded before the open attempt, so it holds the address even when opening throws.
			LastOpenedUrl = uri.AbsoluteUri;
			try
			{
				// BrowserOpener, when set, replaces the shell open.
				if (BrowserOpener != null) BrowserOpener(uri.AbsoluteUri);
				else LogFolderOpener.ShellOpen(uri.AbsoluteUri);
				_searchStatus.Text = "원본 페이지 열기: " + candidate.Provider + " · " + candidate.Id;
			}
			catch (Exception ex)
			{
				_searchStatus.Text = "원본 페이지를 열지 못했습니다: " + ex.Message;
			}
		}
		/// <summary>
		/// Ignores out-of-range indexes and special rows; only real candidates open a source page.
		/// </summary>
		internal void ClickResultSource(int index)
		{
			if (index < 0 || index >= _results.Rows.Count) return;
			SearchCandidate candidate = _results.Rows[index].DataBoundItem as SearchCandidate;
			if (candidate != null && candidate.Kind == SearchRowKind.Candidate)
				OpenCandidateSource(candidate);
		}
		private SearchCandidate CurrentCandidate()
		{
			if (_results.CurrentRow == null) return null;
			return _results.CurrentRow.DataBoundItem as SearchCandidate;
		}

		private void SourcesSelectedIndexChanged(object sender, EventArgs e)
		{
			OnSourceChanged();
		}
		private void SourceTipDisposed(object sender, EventArgs e)
		{
			_sourceTip.Dispose();
		}
		/// <summary>
		/// The field is cleared before cancelling, so later code sees no running search even if
		/// Cancel throws. An already disposed token source is ignored.
		/// </summary>
		private void CancelSearchOnDisposed(object sender, EventArgs e)
		{
			SearchRun search = _currentSearch;
			_currentSearch = null;
			if (search == null) return;
			try
			{
				search.Cancel.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}
		}
		private void SourcesMouseMove(object sender, MouseEventArgs e)
		{
			int index = _sources.IndexFromPoint(e.Location);
			// The tooltip is reset only when the hovered item changes, not on every mouse move.
			if (index == _sourceTipIndex) return;
			_sourceTipIndex = index;
			SourceOption option = index >= 0 && index < _sources.Items.Count ? _sources.Items[index] as SourceOption : null;
			_sourceTip.SetToolTip(_sources, option == null ? "" : option.Title + " · " + option.Description);
		}
		private void SourcesMouseLeave(object sender, EventArgs e)
		{
			// Resetting the index makes the tooltip refresh when the pointer comes back to the
			// same item.
			_sourceTipIndex = -1;
		}
		private void MiddlePanelResized(object sender, EventArgs e)
		{
			FitMiddleDescription();
		}
		private void MiddleDescriptionTextChanged(object sender, EventArgs e)
		{
			FitMiddleDescription();
		}
		private void MiddleDescriptionFontChanged(object sender, EventArgs e)
		{
			FitMiddleDescription();
		}
		private void QueryKeyDown(object sender, KeyEventArgs e)
		{
			// Enter starts a search and is swallowed, so the key does not also reach the text box.
			if (e.KeyCode != Keys.Return) return;
			e.Handled = true;
			e.SuppressKeyPress = true;
			BeginSearch();
		}
		private void SearchButtonMouseDown(object sender, MouseEventArgs e)
		{
			// A second press of a double click is flagged, so its Click event is ignored instead
			// of cancelling the search just started.
			if (e.Button == MouseButtons.Left && e.Clicks >= 2)
				_searchSecondClick = true;
		}
		private void SearchButtonMouseUp(object sender, MouseEventArgs e)
		{
			if (_searchSecondClick && IsHandleCreated)
				BeginInvoke(new MethodInvoker(() => _searchSecondClick = false));
		}
		private void SearchButtonClick(object sender, EventArgs e)
		{
			bool secondClick = _searchSecondClick;
			_searchSecondClick = false;
			if (secondClick) return;
			// The button toggles: with no search running it starts one and returns focus to the
			// query; otherwise it cancels the current search.
			if (_currentSearch == null)
			{
				BeginSearch();
				if (_currentSearch != null && _query.CanFocus) _query.Focus();
				return;
			}
			CancelCurrentSearch();
		}
		private void SearchTipDisposed(object sender, EventArgs e)
		{
			_searchTip.Dispose();
		}
		private void SearchStatusTextChanged(object sender, EventArgs e)
		{
			_searchTip.SetToolTip(_searchStatus, _searchStatus.Text ?? "");
			// Padding is queued, not applied at once, because the text change can alter the
			// label's layout.
			QueueStatusPadding();
		}
		private void SearchStatusSizeChanged(object sender, EventArgs e)
		{
			QueueStatusPadding();
		}
		private void ResultsSizeChanged(object sender, EventArgs e)
		{
			FitNameColumn();
		}
		private void ResultsCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			if (e.RowIndex < 0) return;
			SearchCandidate candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
			if (candidate == null) return;
			// Column 0 is the provider badge: the provider's color is blended with white in the
			// dark theme or black otherwise, at amount 30, and drawn in the badge font.
			if (e.ColumnIndex == 0)
			{
				Color sourceColor = UiKit.SourceColor(candidate.Provider);
				e.CellStyle.ForeColor = Theme.IsDark
					? Theme.Blend(sourceColor, Color.White, 30)
					: Theme.Blend(sourceColor, Color.Black, 30);
				e.CellStyle.Font = Theme.BadgeFont;
				return;
			}
			if (candidate.Kind == SearchRowKind.Expander)
				e.CellStyle.ForeColor = Theme.Accent;
			else if (candidate.Kind == SearchRowKind.NoResult)
				e.CellStyle.ForeColor = Theme.Muted;
		}
		private void ResultsCellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
		{
			// Tooltips appear only on the name column, and only for candidates that have details.
			if (e.RowIndex < 0 || e.RowIndex >= _results.Rows.Count || e.ColumnIndex != 1) return;
			SearchCandidate candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
			if (candidate != null && candidate.Kind == SearchRowKind.Candidate && !string.IsNullOrEmpty(candidate.Details))
				e.ToolTipText = candidate.Name + "\r\n" + candidate.Details;
		}
		// Expander and no-result rows draw their text across the whole row
		// from the name column onwards.
		private void ResultsCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			if (e.RowIndex < 0 || e.ColumnIndex < 1) return;
			SearchCandidate candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
			if (candidate == null || candidate.Kind == SearchRowKind.Candidate) return;
			// Each cell from the name column on paints its own background. The text box spans from
			// the name cell to the row's right edge, and the cell clip shows only this cell's
			// slice, so the slices join into one line.
			bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
			e.PaintBackground(e.CellBounds, selected);
			Rectangle nameCell = _results.GetCellDisplayRectangle(1, e.RowIndex, false);
			Rectangle row = _results.GetRowDisplayRectangle(e.RowIndex, false);
			int pad = Theme.S(6);
			Rectangle textBounds = new Rectangle(nameCell.Left + pad, e.CellBounds.Top,
				Math.Max(0, row.Right - nameCell.Left - pad * 2), e.CellBounds.Height);
			Font font = e.CellStyle.Font ?? _results.Font;
			Color color = selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor;
			// The previous clip is restored and its Region disposed, so the grid's later painting
			// keeps its own clip.
			Region oldClip = e.Graphics.Clip;
			try
			{
				e.Graphics.SetClip(e.CellBounds);
				TextRenderer.DrawText(e.Graphics, candidate.DisplayName, font, textBounds, color,
					TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
					| TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
			}
			finally
			{
				e.Graphics.Clip = oldClip;
				oldClip.Dispose();
			}
			// Marks the cell as painted so the grid skips its default text for special rows.
			e.Handled = true;
		}
		private void ResultsCellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
			DataGridViewColumn column = _results.Columns[e.ColumnIndex];
			// Only clicks in the "SourceLink" column open a page; a null candidate falls through
			// and OpenCandidateSource ignores it.
			if (column == null || !string.Equals(column.Name, "SourceLink", StringComparison.Ordinal)) return;
			SearchCandidate candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
			if (candidate != null && candidate.Kind != SearchRowKind.Candidate) return;
			OpenCandidateSource(candidate);
		}
		private void ResultsCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
		{
			// Records that the user touched the results while a search is running.
			if (_currentSearch != null) _currentSearch.PickedRow = true;
		}
		private void ResultsKeyDown(object sender, KeyEventArgs e)
		{
			if (_currentSearch != null) _currentSearch.PickedRow = true;
		}
		private void ResultsCellClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= _results.Rows.Count) return;
			// Expander and no-result rows are handled by HandleSpecialRow; a non-candidate item
			// arrives as null.
			HandleSpecialRow(_results.Rows[e.RowIndex].DataBoundItem as SearchCandidate);
		}
		private void OpenBlockedProviderSiteClick(object sender, EventArgs e)
		{
			OpenProviderSite(_blockedScope, _query.Text);
		}
		private void UseWebsiteSourceClick(object sender, EventArgs e)
		{
			SelectSourceValue("Website");
		}
		private void SearchWinGetClick(object sender, EventArgs e)
		{
			SearchWinGetInstead((_query.Text ?? "").Trim());
		}
		private void FocusSourceListClick(object sender, EventArgs e)
		{
			FocusSourceList();
		}
		private void ManualModeClick(object sender, EventArgs e)
		{
			SourceOption option = SelectedSource;
			if (option != null && !option.IsSearch) ShowManualMode(option);
		}
		private void UnifiedTabChanged(object sender, EventArgs e)
		{
			OnUnifiedTabChanged();
		}
		private void FilterStripSizeChanged(object sender, EventArgs e)
		{
			QueueFitFilterStrip();
		}
		private void SearchAreaResized(object sender, EventArgs e)
		{
			QueueFitFilterStrip();
			QueueStatusPadding();
		}
		private void FilterStripLayoutChanged(object sender, EventArgs e)
		{
			// Status padding depends on the filter strip only while the strip is hosted inside the
			// status label.
			if (_filterStrip.Parent == _searchStatus) QueueStatusPadding();
		}
		private void ManualNameTextChanged(object sender, EventArgs e)
		{
			// Only user typing marks the name as edited; programmatic sets run with
			// _settingManualName on.
			if (!_settingManualName) _manualNameEdited = true;
			// The name is copied into the editor only for an app prepared from manual mode.
			// _syncingName stops the editor's name change from echoing back here.
			if (_settingManualName || _syncingName || !_preparedFromManual || _preparedApp == null) return;
			_syncingName = true;
			try
			{
				_editor.SetProgramName(_manualName.Text);
			}
			finally
			{
				_syncingName = false;
			}
			UpdatePreparedTitle();
		}
		private void SearchModeClick(object sender, EventArgs e)
		{
			SourceOption option = SelectedSource;
			if (option != null) ShowSearchMode(option);
		}
		private void EditorTitleResized(object sender, EventArgs e)
		{
			FitEditorTitle();
		}
		private void EditorTitleTextChanged(object sender, EventArgs e)
		{
			FitEditorTitle();
		}
		private void EditorTitleFontChanged(object sender, EventArgs e)
		{
			FitEditorTitle();
		}
		private void EditorNameChanged(object sender, EventArgs e)
		{
			OnEditorNameChanged();
		}
	}
}
