using System;
using System.Collections.Generic;
using System.Diagnostics;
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
		/// This returns the Id of a Chocolatey ".portable" candidate found in the same cached
		/// result scope as row, or "". The result is also "" for a null row, an empty id, or an id
		/// that is already ".portable".
		/// </summary>
		private string ChocolateyPortableAlternative(SearchCandidate row, string packageId)
		{
			string id = (packageId ?? "").Trim().ToLowerInvariant();
			if (row == null || id.Length == 0 || id.EndsWith(".portable", StringComparison.Ordinal))
				return "";
			// Only a trailing ".install" is replaced. "Foo.Install" becomes "foo.portable", and
			// "foo" also becomes "foo.portable".
			string baseName = id.EndsWith(".install", StringComparison.Ordinal)
				? id.Substring(0, id.Length - ".install".Length) : id;
			string portableId = baseName + ".portable";
			foreach (ScopeResults scope in _resultCache.Values)
			{
				// Only scopes whose rows include this exact row are searched, so candidates from
				// other searches are never matched.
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

		private async Task CreateManualAppAsync()
		{
			// An already prepared app is not created again; focus returns to the editor instead.
			if (_preparedApp != null)
			{
				_editor.Focus();
				return;
			}
			string name = _manualName.Text;
			string error;
			if (!_engine.IsValidProgramName(name, out error))
			{
				ShowInfo("프로그램 이름을 확인할 수 없습니다", "새 프로그램 이름을 확인하지 못했습니다. " + error);
				// Put the typed name back — it must never be erased (in the
				// editor or here) merely because validation failed.
				_settingManualName = true;
				_manualName.Text = name;
				_settingManualName = false;
				return;
			}
			// Captured before CreateSaveApp so BeginPreparedApp gets the dirty state from before
			// the save.
			bool wasDirty = _editor.IsDirty;
			string requestedCategory = "";
			IDictionary<string,object> app;
			try
			{
				OnBusy(true);
				_settingManualName = true;
				_manualName.Text = name;
				_settingManualName = false;
				app = await _editor.CreateSaveApp();
			}
			finally
			{
				// Both flags are reset even when CreateSaveApp throws; a flag left set would make
				// later typing be ignored.
				_settingManualName = false;
				if (_syncingName) _editor.SetProgramName(_manualName.Text);
				_syncingName = false;
				OnBusy(false);
			}
			// With no app created, the typed name stays in the box.
			if (app == null) return;
			_manualName.Text = "";
			BeginPreparedApp(app, wasDirty, requestedCategory);
			await SetEditorDefaultInstallPathAsync();
		}

		private void OpenWebsiteHelper()
		{
			// _operationCancellation also serves as the busy marker, so the helper does not start
			// while another operation runs. It is disposed and cleared once Run returns.
			if (_preparedApp == null || _operationCancellation != null) return;
			_operationCancellation = new CancellationTokenSource();
			try
			{
				WebsiteHelperAction.Run(_editor, _engine, _operationCancellation.Token);
			}
			finally
			{
				_operationCancellation.Dispose();
				_operationCancellation = null;
			}
		}

		internal Action AutoHelperOverride { get; set; }
		internal int AutoHelperOpened { get; private set; }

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
				// Surrounding slashes are trimmed so "/owner/repo/" splits into two parts. Any
				// further segments, such as "releases", are ignored.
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
				// The project is refused when extraction did not reduce the address to a bare id.
				if (project.Length == 0 || project.IndexOf('/') >= 0 || LooksLikeAddress(project)) return "";
				field = "SourceForgeProject";
				value = project;
				return project;
			}
			return "";
		}

		/// <summary>
		/// Unknown field names come back unchanged.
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
		/// A stored install path under ProgramsRoot is re-rooted onto the folder above
		/// ProgramsRoot. With ProgramsRoot "D:\PM\Programs\" and Path "D:\PM\Programs\Tool", the
		/// relative part is "Tool", projects is "D:\PM" and the result is "D:\PM\Tool". Relative
		/// paths and paths outside ProgramsRoot pass to PathResolver unchanged.
		/// </summary>
		private async Task SetEditorDefaultInstallPathAsync()
		{
			EngineResult result = await _editor.GetEffectiveOptions();
			if (result == null || !result.Ok || result.Data == null) return;
			string p = Convert.ToString(GetValue(result.Data, "Path"));
			if (string.IsNullOrWhiteSpace(p)) return;
			// The trailing separator is trimmed so GetDirectoryName returns the parent folder
			// rather than ProgramsRoot itself. When there is no parent, ProgramsRoot is used.
			string projects = Path.GetDirectoryName(_engine.ProgramsRoot.TrimEnd(Path.DirectorySeparatorChar)) ?? _engine.ProgramsRoot;
			string relative = p;
			if (Path.IsPathRooted(p) && PathContainment.TryGetRelative(_engine.ProgramsRoot, p, out relative))
				p = Path.GetFullPath(Path.Combine(projects, relative));
			string err;
			_editor.SetInstallPath(PathResolver.Resolve(projects, _engine.ProgramsRoot, p, out err, Resources.InvalidInstallPath));
		}
		/// <summary>
		/// Refused while another check holds _operationCancellation. The repo comes from
		/// Endpoints.GitHub, falling back to a top-level GitHub object, and Source must be GitHub.
		/// </summary>
		private async Task BrowseGitHubAssetsAsync()
		{
			if (_operationCancellation != null)
			{
				ShowInfo("파일 고르기", "GitHub 파일 목록이나 다운로드 링크 후보를 확인하는 중에는 파일 고르기를 사용할 수 없습니다. 현재 확인을 취소한 뒤 다시 시도하세요.");
				return;
			}
			OnBusy(true);
			string selectedAssetUrl = "";
			try
			{
				string appName = "GitHub";
				IDictionary<string,object> app;
				try
				{
					app = await _engine.PrepareProgram(_editor.CurrentApp(), false);
				}
				catch (Exception ex)
				{
					ShowError("GitHub 주소 분석 실패", ex.Message);
					return;
				}
				try
				{
					IDictionary<string,object> endpoints = Engine.MiniJson.Object(app, "Endpoints");
					IDictionary<string,object> github = Engine.MiniJson.Object(endpoints, "GitHub") ?? Engine.MiniJson.Object(app, "GitHub");
					string repo = Engine.MiniJson.Str(github, "Repo").Trim();
					if (repo.Length == 0)
					{
						ShowInfo("GitHub 파일 고르기", "먼저 GitHub 저장소 주소를 입력하고 분석하세요. 아래 '저장소' 칸에 'github.com/사용자명/저장소이름' 형식의 주소가 필요합니다.");
						return;
					}
					if (!string.Equals(Engine.MiniJson.Str(app, "Source"), "GitHub", StringComparison.OrdinalIgnoreCase))
					{
						ShowInfo("GitHub 파일 고르기", "현재 입력은 GitHub 저장소가 아닙니다. 내려받기 출처를 GitHub로 바꾸고 새로 분석한 뒤 파일 고르기를 누르세요.");
						return;
					}
					appName = Engine.MiniJson.Str(app, "Name");
					if (appName.Length == 0) appName = repo;
					OperationCancellationToken cancellation = BeginOperationBuilt("확인", null);
					_editor.SetWorking("GitHub 릴리스의 다운로드 파일 목록을 확인하는 중…", true);
					// The delay lets the working text paint before the long await.
					await Task.Delay(AddAppPage.WorkingPaintDelayMilliseconds);
					List<AssetChoice> choices;
					try
					{
						choices = await new GitHubClient(new ReleaseChannelGateway(_engine), app, repo).ListAssetsAsync(cancellation.Token);
					}
					finally
					{
						// The operation is ended right after the asset list returns or fails, so
						// the picker dialog does not run inside it.
						CancelOperation(cancellation);
					}
					using (AssetPickerForm picker = new AssetPickerForm(appName, choices))
					{
						IWin32Window owner = FindForm();
						// FindForm is null when the page is not on a form; the dialog then opens
						// without an owner.
						bool chose = (owner == null ? picker.ShowDialog() : picker.ShowDialog(owner)) == DialogResult.OK;
						if (!chose || picker.SelectedAssetUrl.Length == 0) return;
						selectedAssetUrl = picker.SelectedAssetUrl;
					}
				}
				catch (OperationCanceledException)
				{
					ShowInfo("파일 고르기", "GitHub 파일 목록을 확인하기 전에 취소했습니다.");
					return;
				}
				catch (Exception ex)
				{
					ShowError("GitHub 파일 목록 실패", ex.Message);
					return;
				}
			}
			finally
			{
				OnBusy(false);
			}
			// This is reached only with a chosen URL, because every other path returns inside the
			// try. It runs after OnBusy(false).
			_editor.SetWorking("선택한 GitHub 파일을 기존 프로그램 설정에 반영하는 중…", true);
			await Task.Delay(AddAppPage.WorkingPaintDelayMilliseconds);
			await _editor.ReplaceOriginUrl(selectedAssetUrl, "GitHub 릴리스 파일 목록에서 선택한 파일을 확인했습니다.");
		}
		private async Task VerifyPreparedAppAsync()
		{
			// A null or empty prepared app does nothing.
			if (_preparedApp == null || _preparedApp.Count == 0) return;
			RequestNavigation(OpenProgram(Engine.MiniJson.Str(_preparedApp, "Name")));
		}
		/// <summary>
		/// When the status begins with the download-link candidates text, the title asks for a file
		/// choice.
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
			StatusTone tone = _editor.StatusToneValue;
			// After a cancel, an error wins, then a warning. A null choiceText skips the
			// file-choice title.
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
		/// The prepared app is saved first, and a failed save ends the run. Each blocked or
		/// finished path below calls ended, apart from the extraction-prompt return, which leaves
		/// this method without calling it.
		/// </summary>
		private async Task VerifyPreparedAppCoreAsync(IDictionary<string,object> app, bool wasDirty, string requestedCategory, string purpose, Action ended)
		{
			if (!(await SavePreparedAppAsync()))
			{
				if (ended != null) ended();
				return;
			}
			string selectedSource = Engine.MiniJson.Str(app, "Source");
			// A verify run may download the installer to prove the parser; the
			// provider-page checks operate on the locally edited URL-only form.
			using (OperationCancellationToken ctx = BeginOperationBuilt(purpose))
			{
			string providerAddressFailure;
			if (selectedSource.Equals("GitHub", StringComparison.OrdinalIgnoreCase)
				&& RequiresProviderAddress(app, "Repo", "GitHub 저장소 주소", out providerAddressFailure))
			{
				_editor.SetNoProgramStatus(providerAddressFailure);
				if (ended != null) ended();
				return;
			}
			if (selectedSource.Equals("SourceForge", StringComparison.OrdinalIgnoreCase)
				&& RequiresProviderAddress(app, "SourceForgeProject", "SourceForge 프로젝트 주소", out providerAddressFailure))
			{
				_editor.SetNoProgramStatus(providerAddressFailure);
				if (ended != null) ended();
				return;
			}

			Dictionary<string,object> editorApp = _editor.CurrentApp();
			// This is a shallow copy of the editor state, or of app when the editor has none.
			// FailoverNoChannels is set only on this copy, never on the editor's own dictionary.
			Dictionary<string,object> verifyApp = new Dictionary<string,object>(editorApp ?? app);
			verifyApp["FailoverNoChannels"] = true;
			IDictionary<string,object> prepared;
			try
			{
				prepared = await _engine.PrepareProgram(verifyApp, false);
			}
			catch (Exception ex)
			{
				if (selectedSource.Equals("Portable.org", StringComparison.OrdinalIgnoreCase))
				{
					_editor.SetNoProgramStatus("Portable.org 페이지에서 내려받기 참조를 확인하지 못했습니다. 프로그램을 저장하지 않았습니다. " + ex.Message);
					if (ended != null) ended();
					return;
				}
				if (selectedSource.Equals("MSYS2", StringComparison.OrdinalIgnoreCase))
				{
					_editor.SetNoProgramStatus("MSYS2 중앙 저장소에서 최신 빌드를 확인하지 못했습니다. 프로그램을 저장하지 않았습니다. " + ex.Message);
					if (ended != null) ended();
					return;
				}
				string manual = "";
				if (selectedSource.Equals("GitHub", StringComparison.OrdinalIgnoreCase))
					manual = " 버전과 다운로드 주소 확인을 선택했다면 GitHub의 태그·에셋 이름과 최신 릴리스 첨부 파일 이름을 비교한 주소만 사용합니다. 실제 파일명이 버전이나 빌드 경로와 분리되어 있으면 미리 만들어진 주소를 사용할 수 없지만, 같은 최신 릴리스의 실제 첨부 파일 이름으로 주소를 만든 경우는 사용할 수 있습니다.";
				_editor.SetNoProgramStatus("입력한 프로그램 주소를 확인하지 못했습니다. 프로그램을 저장하지 않았습니다. 확인한 버전과 다운로드 주소를 적용하려면 원본 내려받기 방식을 내려받기 페이지나 다운로드 표시 GitHub 웹 파일로 두고 같은 주소로 검증하세요." + manual + " " + ex.Message);
				if (ended != null) ended();
				return;
			}
			if (prepared == null || prepared.Count == 0)
			{
				_editor.SetNoProgramStatus("확인할 프로그램을 찾지 못했습니다. 프로그램을 저장하지 않았습니다.");
				if (ended != null) ended();
				return;
			}
			IDictionary<string,object> verification = PortableManager.App.Engine.MiniJson.Object(prepared, "Verification");
			// A run that downloaded and parsed a file is accepted here. It skips the GitHub,
			// SourceForge and download-page checks that follow.
			if (verification != null && PortableManager.App.Engine.MiniJson.Bool(verification, "DownloadedAndParsed"))
			{
				string parsedVersion = MiniJson.Str(verification, "Version");
				string setupFile = MiniJson.Str(verification, "SetupFile");
				_editor.ShowOriginFile(MiniJson.Str(verification, "FileUrl"), setupFile, MiniJson.Long(verification, "FileSize"));
				if (PromptFileExtractionAfterDownload(verification))
					return;
				_editor.SetProgramStatus("다운로드 테스트가 완료됐습니다. 감지한 버전: " + parsedVersion, StatusTone.Muted);
				ProgramRecord appended = await AppendOrOpenPreparedProgram(app, prepared, wasDirty, requestedCategory, "다운로드 테스트가 확인했습니다. 프로그램을 자동으로 저장하지 않았습니다.");
				if (appended != null && appended.Author.Length > 0 && ended != null)
					ShowSetupAuthorNotice(FindForm(), appended.Author, appended.Name);
				if (ended != null) ended();
				return;
			}

			// GitHub actions: a "Find" address must resolve to a concrete
			// downloadable file, so a repository / releases page or a burst
			// that only yields a release NOTE is refused rather than saved as
			// a provider page to open.
			var version = Convert.ToString(PortableManager.App.Engine.MiniJson.GetPath(prepared, "Versions.Stable.Version")) ?? "";
			string fileUrl = Convert.ToString(PortableManager.App.Engine.MiniJson.GetPath(prepared, "Versions.Stable.Origin.Url")) ?? "";
			if (selectedSource.Equals("GitHub", StringComparison.OrdinalIgnoreCase) && fileUrl.Trim().Length == 0)
			{
				_editor.SetNoProgramStatus("GitHub 저장소 주소에서 다운로드할 파일을 확인하지 못했습니다. 파일이 포함된 릴리스의 다운로드 링크 후보를 분석해 저장소가 아닌 구체 파일 주소를 선택하거나, Portable.org 페이지에서 내려받기 참조를 분석할 수 있는 프로그램 주소를 입력하세요.");
				if (ended != null) ended();
				return;
			}
			if (selectedSource.Equals("SourceForge", StringComparison.OrdinalIgnoreCase) && fileUrl.Trim().Length == 0)
			{
				string exactFileRequest = SourceForgeExactPathRequest(Convert.ToString(app.ContainsKey("ExactPath") ? app["ExactPath"] : ""));
				_editor.SetNoProgramStatus(exactFileRequest.Length == 0
					? "SourceForge 프로젝트 주소에서 다운로드할 파일을 선택하지 못했습니다. 프로젝트 주소를 입력하면 release·latest 흐름으로 확인하고, MegaProgrammer와 CPU-Z는 다운로드 흐름에 지정된 정확한 파일 주소로 확인합니다."
					: exactFileRequest + " MegaProgrammer와 CPU-Z는 안정화된 주소 말고, release·latest 흐름에 지정된 정확한 파일 주소를 입력하세요.");
				if (ended != null) ended();
				return;
			}
			// There is no usable file when the URL is blank, when the engine asks for manual
			// selection, or, for Portable.org, when the resolution note is a benign origin note.
			bool noSpecificFile = fileUrl.Trim().Length == 0
				|| PortableManager.App.Engine.MiniJson.Bool(prepared, "ManualSelectionRequired")
				|| (selectedSource.Equals("Portable.org", StringComparison.OrdinalIgnoreCase)
					&& IsBenignOriginNote(MiniJson.Str(verification, "ResolutionNote")));
			bool downloadSource = selectedSource.Equals("Portable.org", StringComparison.OrdinalIgnoreCase)
				|| selectedSource.Equals("MSYS2", StringComparison.OrdinalIgnoreCase);
			if (downloadSource)
			{
				// A download-page scan (Only or Prefer mode against a provider
				// with no central channel, e.g. FileDig or PortableApps.com) may
				// land on an individual OTHER-program page of the same site, or
				// on no download at all. A successful result — a page of the
				// SAME program with a real version — is still saved; a miss is
				// BLOCKED (the editor reopens untouched) rather than saving a
				// provider page as if it were the program's own source, and
				// never scans deeper than edge-page depth.
				string concreteFileUrl = Convert.ToString(PortableManager.App.Engine.MiniJson.GetPath(prepared, "Versions.Stable.Origin.Url"));
				if (noSpecificFile
					|| !UpdaterDirectory.PageIsForProgram((string)app["Name"], concreteFileUrl, version))
				{
					string providerLabel = selectedSource.Equals("MSYS2", StringComparison.OrdinalIgnoreCase) ? "MSYS2" : "Portable.org";
					string firstResult;
					if (noSpecificFile)
						firstResult = "다운로드 페이지";
					else
						firstResult = "다른 프로그램의 " + providerLabel + " 페이지로 이동했습니다." + "\n"
							+ "  ⦁ 페이지 주소: " + concreteFileUrl;
					ShowSaveBlocked(firstResult);
					if (ended != null) ended();
					return;
				}
			}
			else if (noSpecificFile)
			{
				// A source with no central channel (Website, GitHub,
				// SourceForge) verified but resolved no concrete downloadable
				// file: it must be BLOCKED rather than saved as a provider
				// page the Update pages would open. A central-channel source
				// mentions its updater central channels, which are tried
				// automatically and omitted from the message below.
				bool fourChannel = selectedSource.Equals("Chocolatey", StringComparison.OrdinalIgnoreCase) || selectedSource.Equals("Scoop", StringComparison.OrdinalIgnoreCase) || selectedSource.Equals("Winget", StringComparison.OrdinalIgnoreCase) || selectedSource.Equals("Flathub", StringComparison.OrdinalIgnoreCase);
				// The four central-channel sources share one label. Any source not named here
				// falls back to "HTML 페이지 주소".
				string firstResult = fourChannel
					? "입력 주소와 업데이터 중앙 채널"
					: (selectedSource.Equals("Website", StringComparison.OrdinalIgnoreCase)
						? "웹사이트 주소"
						: (selectedSource.Equals("GitHub", StringComparison.OrdinalIgnoreCase)
							? "GitHub 주소"
							: (selectedSource.Equals("SourceForge", StringComparison.OrdinalIgnoreCase)
								? "SourceForge 주소"
								: (selectedSource.Equals("DotNet", StringComparison.OrdinalIgnoreCase)
									? ".NET 공식 주소"
									: (selectedSource.Equals("MicrosoftAutomatic", StringComparison.OrdinalIgnoreCase)
										? "Microsoft 공식 주소"
										: (selectedSource.Equals("WingetPkgs", StringComparison.OrdinalIgnoreCase)
											? "Winget manifest 주소"
											: (selectedSource.Equals("LibreOffice", StringComparison.OrdinalIgnoreCase) || selectedSource.Equals("MiKTeX", StringComparison.OrdinalIgnoreCase)
												? "웹 메타데이터 주소"
												: "HTML 페이지 주소")))))));
				ShowSaveBlocked(firstResult);
				if (ended != null) ended();
				return;
			}
			StringBuilder message = new StringBuilder();
			// The Chocolatey note is added only when the editor app has no OriginAlternatives and
			// the cached results holding the current row also contain a matching ".portable"
			// Chocolatey candidate.
			if ((editorApp == null || !editorApp.ContainsKey("OriginAlternatives"))
				&& ChocolateyPortableAlternative(_results.CurrentRow == null ? null : _results.CurrentRow.DataBoundItem as SearchCandidate, Convert.ToString(app["Id"])).Length > 0)
				message.Append("확인한 Chocolatey 설치본은 중앙 매니저가 관리하는 방식입니다. Portable 버전을 함께 만들려면 같은 프로그램의 Chocolatey Portable 후보를 선택하세요.");
			message.Append(downloadSource
				? "저장과 게시는 하지 않았습니다. 위 홈페이지에서 다운로드한 설치파일(" + version + ")을 AppX 파일 꺼내기로 포터블 설치해 확인했습니다. Version, Arch, Origin.Url, FileUrl, FileSchemaVersion 2가 다운로드 테스트 결과로 준비됐습니다."
				: "저장과 게시는 하지 않았습니다. Version, Arch, Origin.Url, FileUrl가 다운로드 테스트 결과로 준비됐습니다.");
			ProgramRecord preparedAppend = await AppendOrOpenPreparedProgram(app, prepared, wasDirty, requestedCategory, message.ToString());
			if (preparedAppend != null && preparedAppend.Author.Length > 0 && ended != null)
				ShowSetupAuthorNotice(FindForm(), preparedAppend.Author, preparedAppend.Name);
			if (ended != null) ended();
			}
		}
		/// <summary>
		/// The stored full document is loaded and merged with a clone of the prepared app before
		/// saving. _preparedApp is replaced only after SaveFullApp succeeds.
		/// </summary>
		private async Task<bool> SavePreparedAppAsync()
		{
			_editor.SetWorking("저장하는 중입니다. 프로그램문서 잠금을 기다리는 중…", true);
			await Task.Delay(AddAppPage.WorkingPaintDelayMilliseconds);
			IDictionary<string,object> full = await _engine.LoadFullApp(Engine.MiniJson.Str(_preparedApp, "Name"));
			IDictionary<string,object> updated;
			try
			{
				updated = _engine.CloneValue(_preparedApp) as IDictionary<string,object>;
				MergePreparedFields(full, updated);
				_editor.SetWorking("저장하는 중입니다. 프로그램문서 잠금을 해제하는 중…", true);
				await Task.Delay(AddAppPage.WorkingPaintDelayMilliseconds);
				await _engine.SaveFullApp(full);
				_preparedApp = updated;
			}
			catch (Exception ex)
			{
				ShowError("확인한 프로그램 저장 실패", ex.Message);
				_editor.ClearWorking();
				return false;
			}
			finally
			{
				_editor.ClearWorking();
			}
			return true;
		}
		private void AssignCategory(string appName, string engineId, string categoryName)
		{
			if (_categories == null) return;
			string name = (categoryName ?? "").Trim();
			// An empty category or "미분류" leaves the program unassigned.
			if (name.Length == 0 || string.Equals(name, "미분류", StringComparison.CurrentCultureIgnoreCase)) return;
			try
			{
				// A new category takes the next palette colour by count. With a 5-colour palette
				// and 7 categories, it gets index 2.
				CategoryInfo category = _categories.FindByName(name) ?? _categories.Add(name, Theme.CategoryPalette[_categories.Categories.Count % Theme.CategoryPalette.Length]);
				_categories.AssignName(appName, engineId, category.Id);
			}
			catch (ArgumentException ex)
			{
				_searchStatus.Text = ex.Message;
			}
		}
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
			// Recorded before the open attempt, so it is set even when opening fails.
			LastOpenedUrl = uri.AbsoluteUri;
			try
			{
				// BrowserOpener, when set, replaces the shell launch.
				if (BrowserOpener != null) BrowserOpener(uri.AbsoluteUri);
				else Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
				_searchStatus.Text = "원본 페이지 열기: " + candidate.Provider + " · " + candidate.Id;
			}
			catch (Exception ex)
			{
				_searchStatus.Text = "원본 페이지를 열지 못했습니다: " + ex.Message;
			}
		}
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
		private void CancelSearchOnDisposed(object sender, EventArgs e)
		{
			// The field is cleared first so a second dispose finds nothing. A token source that is
			// already disposed is ignored.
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
			// The tooltip is reset only when the hovered item changes. Index -1, meaning no item,
			// gives an empty tip.
			if (index == _sourceTipIndex) return;
			_sourceTipIndex = index;
			SourceOption option = index >= 0 && index < _sources.Items.Count ? _sources.Items[index] as SourceOption : null;
			_sourceTip.SetToolTip(_sources, option == null ? "" : option.Title + " · " + option.Description);
		}
		private void SourcesMouseLeave(object sender, EventArgs e)
		{
			// Resetting the index makes re-entering the same item set its tip again.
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
			// Enter is consumed so it starts a search and goes no further.
			if (e.KeyCode != Keys.Return) return;
			e.Handled = true;
			e.SuppressKeyPress = true;
			BeginSearch();
		}
		private void SearchButtonMouseDown(object sender, MouseEventArgs e)
		{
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
			// The button toggles between starting a search and cancelling the running one.
			bool secondClick = _searchSecondClick;
			_searchSecondClick = false;
			if (secondClick) return;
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
			// Header cells have RowIndex -1.
			if (e.RowIndex < 0) return;
			SearchCandidate candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
			if (candidate == null) return;
			// Column 0 is the provider badge. Its provider colour is blended 30 toward white on a
			// dark theme or toward black otherwise.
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
			bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
			e.PaintBackground(e.CellBounds, selected);
			// Each cell from column 1 on draws the whole row text clipped to its own bounds, so
			// the text reads as one span. With nameCell.Left 120, row.Right 620 and pad 6, the
			// text box starts at x 126 and is 488 wide.
			Rectangle nameCell = _results.GetCellDisplayRectangle(1, e.RowIndex, false);
			Rectangle row = _results.GetRowDisplayRectangle(e.RowIndex, false);
			int pad = Theme.S(6);
			Rectangle textBounds = new Rectangle(nameCell.Left + pad, e.CellBounds.Top,
				Math.Max(0, row.Right - nameCell.Left - pad * 2), e.CellBounds.Height);
			Font font = e.CellStyle.Font ?? _results.Font;
			Color color = selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor;
			// Graphics.Clip returns a new Region, which is restored and then disposed.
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
			e.Handled = true;
		}
		private void ResultsCellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
			DataGridViewColumn column = _results.Columns[e.ColumnIndex];
			// Only the SourceLink column opens a page. A null candidate reaches
			// OpenCandidateSource, which returns on null.
			if (column == null || !string.Equals(column.Name, "SourceLink", StringComparison.Ordinal)) return;
			SearchCandidate candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
			if (candidate != null && candidate.Kind != SearchRowKind.Candidate) return;
			OpenCandidateSource(candidate);
		}
		private void ResultsCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
		{
			if (_currentSearch != null) _currentSearch.PickedRow = true;
		}
		private void ResultsKeyDown(object sender, KeyEventArgs e)
		{
			if (_currentSearch != null) _currentSearch.PickedRow = true;
		}
		private void ResultsCellClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= _results.Rows.Count) return;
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
			// Padding is queued only while the filter strip sits inside the status label.
			if (_filterStrip.Parent == _searchStatus) QueueStatusPadding();
		}
		private void ManualNameTextChanged(object sender, EventArgs e)
		{
			// Changes made while _settingManualName is set do not count as user edits.
			if (!_settingManualName) _manualNameEdited = true;
			// The name is mirrored to the editor only for an app prepared from manual entry.
			// _syncingName blocks re-entry while the editor name is set.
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
