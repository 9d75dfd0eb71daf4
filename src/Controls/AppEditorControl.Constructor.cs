/*
 * Builds the whole app-settings editor in one constructor: a scrolling two-column body of titled
 * sections, a footer with test, save and cancel buttons, and an empty-state label laid on top
 * until an app is shown. Sections are filled through shared helpers such as AddSection, AddText,
 * AddChoice, AddCheck, AddHint and AddButtonRow. Rows whose visibility is switched later are
 * captured by noting the section's Controls.Count before adding them and copying that index range
 * into a list afterwards. Most input handlers check _loadingValues first, so values filled in by
 * code do not trigger summaries, previews, save-gate checks or change events. The constructor ends
 * by applying the initial no-provider visibility and laying out the footer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using IoPath = System.IO.Path;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Field setup order matters here. Every handler and layout pass wired below may run as
        /// soon as controls gain handles or resize, so the state they read has to be assigned
        /// before those hookups.
        /// </summary>
        public AppEditorControl()
        {
            // The tooltip is created first because every later SetToolTip call uses it. A ToolTip
            // is a component and not a child control, so it is disposed through this control's
            // Disposed event.
            _toolTip = CreateToolTip();
            Disposed += delegate { _toolTip.Dispose(); };
            // Nothing is loaded yet: the empty state LoadValues starts each app from, so the
            // layout passes below can read it.
            _purpose = "";
            _websiteDetectedVersion = ""; _websiteDetectedFile = ""; _websitePageText = ""; _websitePageTextUrl = "";
            _websiteDetectionPage = ""; _websiteState = ""; _websiteFailureField = ""; _websiteFailureText = "";
            // These are the same list instances that the preserve and delete manager buttons pass
            // to ShowRelativeItemEditor, so they must exist before any click.
            _preserveItems = new List<string>(); _deleteItems = new List<string>(); _renameOriginal = ""; _renameTarget = "";
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            BorderStyle = BorderStyle.None;
            Padding = Padding.Empty;
            // Both panels start hidden and only the empty-state label shows. _layout has no Dock.
            // It sits at 0,0 inside the AutoScroll panel, so its size, not the viewport, sets the
            // scroll range.
            _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background, Visible = false };
            _layout = new Panel { Location = new Point(0, 0), BackColor = Theme.Background, Visible = false };
            _leftColumn = CreateColumn();
            _rightColumn = CreateColumn();
            _layout.Controls.Add(_leftColumn);
            _layout.Controls.Add(_rightColumn);
            _scroll.Controls.Add(_layout);
            // LayoutColumns re-runs when the viewport changes (resize, handle creation,
            // visibility) and when either column's height changes, for example when a section is
            // shown or hidden.
            _scroll.Resize += delegate { LayoutColumns(); };
            _scroll.HandleCreated += delegate { LayoutColumns(); };
            _scroll.VisibleChanged += delegate { LayoutColumns(); };
            _leftColumn.SizeChanged += delegate { LayoutColumns(); };
            _rightColumn.SizeChanged += delegate { LayoutColumns(); };

            // The footer height is a fixed scaled value, S(62). It has only a top border and stays
            // hidden like the body until editing starts.
            _footer = new Surface { Dock = DockStyle.Bottom, Height = Theme.S(62), BorderSides = AnchorStyles.Top, UseAltBackground = true, Visible = false };
            _footer.BackColor = Theme.SurfaceAlt;
            _verify = new FlatButton("파일 찾기 테스트", ButtonVariant.Secondary, Glyph.Search)
            {
                // 저장 전 편집 중 설정으로 온라인 확인 — 강조(primary)해 파일 찾기 단계임이 한눈에 보이게 한다
                Highlighted = true
            };
            // MinTextWidth must be set before FitWidth, because FitWidth sizes the button from it.
            // The width is the bold-font text measured without padding, plus S(2), so the label is
            // not clipped.
            _verify.MinTextWidth = TextRenderer.MeasureText(_verify.Text, Theme.BodyBoldFont, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(2);
            _verify.FitWidth();
            _toolTip.SetToolTip(_verify, "저장하지 않고 다운로드 출처에서 최신 버전과 지금 설정에 맞는 받을 파일을 찾아봅니다. Website는 이어서 다운로드 링크 후보를 보여 주고, 하나를 고르면 링크 선택 규칙을 그 링크로 바꿉니다. (온라인 확인 · 설치·저장 안 함)");
            // The website section's picker button raises this same VerifyRequested event, so both
            // buttons start one shared test.
            _verify.Click += delegate { Raise(VerifyRequested); };
            _save = new FlatButton("저장", ButtonVariant.Primary, Glyph.Check) { MinTextWidth = Theme.S(56) };
            _save.FitWidth();
            _toolTip.SetToolTip(_save, SaveToolTip);
            // Save goes through RequestSave instead of raising an event directly.
            _save.Click += delegate { RequestSave(); };
            _cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { MinTextWidth = Theme.S(40) };
            _cancel.FitWidth();
            _toolTip.SetToolTip(_cancel, "편집을 닫습니다. 바꾼 내용이 있으면 닫기 전에 저장할지 묻습니다. (Esc)");
            _cancel.Click += delegate
            {
                // CancelPreparation returning true means a running preparation was stopped. The
                // click ends there, and CancelRequested is raised only when nothing was being
                // prepared.
                if (CancelPreparation())
                {
                    // 준비 중 취소는 준비만 멈추고 이번 단계는 되묻지 않는다.
                    return;
                }
                Raise(CancelRequested);
            };
            _status = new StatusToneLabel { ForeColor = Theme.Muted, Font = Theme.MetaFont };
            _saveHint = new Label
            {
                AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
                ForeColor = Theme.Warning, Font = Theme.MetaFont, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft, Visible = false
            };
            // No positions are set here. LayoutFooter places these five controls on every footer
            // resize, and once at the end of the constructor.
            _footer.Controls.AddRange(new Control[] { _verify, _status, _saveHint, _save, _cancel });
            _footer.Resize += delegate { LayoutFooter(); };

            _emptyState = new Label
            {
                Dock = DockStyle.Fill,
                Text = "프로그램을 선택한 뒤 '설정 편집'을 눌러주세요.",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Muted,
                Font = Theme.Font(10.75f),
                BackColor = Theme.Card
            };
            // Add scroll/footer before exposing the combined empty-state control.
            // Otherwise the complete Card-colored editor body can flash while layout is settling.
            Controls.Add(_scroll);
            // All three controls are docked. BringToFront keeps _emptyState above the body and
            // footer until the editor is shown.
            Controls.Add(_footer);
            Controls.Add(_emptyState);
            _emptyState.BringToFront();

            // 이름·분류는 왼쪽 열의 첫 구역에 두고, 플랫폼별 세부값은 실제 사용 여부에 따라 숨긴다.
            EditorSection basics = AddSection(_leftColumn, "기본 정보", Glyph.App);
            _basicsSection = basics;
            _memoButton = new FlatButton("메모", ButtonVariant.Secondary, Glyph.Edit)
            {
                Height = Theme.S(30), Visible = false, TabStop = false
            };
            _memoButton.FitWidth();
            _toolTip.SetToolTip(_memoButton, "마우스 휠 클릭시 작성한 메모 표시");
            _memoButton.Click += delegate
            {
                // Middle-click/Enter can also reach the button; Visible is only a mouse gate.
                if (_sourceApp != null) Raise(MemoRequested);
            };
            // The memo button is added straight to _layout and not to a section, so it sits
            // outside the column flow. Nothing in this constructor gives it a position.
            _layout.Controls.Add(_memoButton);
            _providerSummary = AddReadOnlyValue(basics, "다운로드 출처");
            _downloadFileSummary = new Label
            {
                Width = Theme.S(430), Height = Theme.S(24), ForeColor = Theme.Text,
                Font = Theme.BodyFont, TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, UseMnemonic = false, Margin = Theme.P(0, 0, 0, 6),
                Text = "다운로드 할 파일 : 버전 확인 시 결정"
            };
            basics.Controls.Add(_downloadFileSummary);
            // 기본정보 출처 바로 아래 — 다운로드 출처 페이지(Github Release 등)를 브라우저로 연다.
            _openSourcePage = new FlatButton("원본 페이지 열기", ButtonVariant.Secondary, Glyph.External);
            _toolTip.SetToolTip(_openSourcePage, "이 프로그램의 다운로드 출처 페이지(Github Release 등)를 브라우저에서 엽니다.");
            _openSourcePage.Click += delegate { OpenCurrentSourcePage(); };
            AddButtonRow(basics, _openSourcePage);
            _name = AddText(basics, "표시 이름", null);
            // ProgramNameChanged fires only for user edits. Names written while values load are
            // ignored.
            _name.TextChanged += delegate { if (!_loadingValues) Raise(ProgramNameChanged); };
            _category = AddChoice(basics, "분류", new[]
            {
                new EditorChoice("기타", "기타"), new EditorChoice("브라우저", "브라우저"),
                new EditorChoice("멀티미디어", "멀티미디어"), new EditorChoice("문서", "문서"),
                new EditorChoice("유틸리티", "유틸리티"), new EditorChoice("압축", "압축"),
                new EditorChoice("개발", "개발"), new EditorChoice("원격", "원격")
            });
            // DropDown style lets the user type a category that is not one of the eight presets.
            // With DropDownList, only the listed values could be chosen.
            _category.DropDownStyle = ComboBoxStyle.DropDown;
            // '입력 상자에 표시할 때 선택 내역을 자동으로 추가' OFF라 드롭다운을 누르기 전엔
            // 목록이 보이지 않는다 — 파일 형식 칸과 같이 '글자 클릭해도 펼치게'.
            { var editorCategory = _category as EditorComboBox;
              // The as-cast means the open-on-click behaviour is set only when AddChoice returned
              // an EditorComboBox. Any other combo box keeps its default behaviour.
              if (editorCategory != null) editorCategory.OpenOnTextClick = true; }
            _processName = AddText(basics, "종료할 프로세스 이름", null);

            _websiteHelperGroup = AddSection(_leftColumn, "Website 설정 도우미", Glyph.Search);
            AddHint(_websiteHelperGroup, "공식 페이지를 분석해 받을 파일과 그 버전(버전 확인 전용은 페이지의 버전 문구)을 고르면, 다음 버전에도 맞는 규칙을 만들어 시험한 뒤 아래 'Website 세부 설정'에 넣습니다. (온라인 확인 · 저장 안 함)");
            _websiteHelperButton = new FlatButton("Website 설정 도우미 열기", ButtonVariant.Secondary, Glyph.Search);
            _toolTip.SetToolTip(_websiteHelperButton, "공식 페이지를 분석해 받을 파일(휴대용 / 설치판, 32 / 64비트, 안정판 / 베타)과 그 버전을 고르고 규칙을 시험합니다. 버전 확인 전용은 파일 대신 페이지의 버전 문구를 고릅니다. 시험을 통과해야 아래 세부 설정에 넣습니다(저장 안 함).");
            _websiteHelperButton.Click += delegate { if (_sourceApp != null) Raise(WebsiteHelperRequested); };
            AddButtonRow(_websiteHelperGroup, _websiteHelperButton);

            _githubGroup = AddSection(_leftColumn, "GitHub 세부 설정", Glyph.Engine);
            _githubRepo = AddText(_githubGroup, "GitHub 저장소", null);
            _includePreRelease = AddCheck(_githubGroup, "프리릴리스 포함");
            // Remember the user's prerelease choice per purpose during this editing session.
            _preReleaseByPurpose = new Dictionary<string, bool>();
            _includePreRelease.CheckedChanged += delegate
            {
                // The key is _purpose ?? "", so a null purpose shares its entry with an empty
                // purpose. Changes made while loading are not recorded, so only user choices are
                // remembered.
                if (!_loadingValues)
                    _preReleaseByPurpose[_purpose ?? ""] = _includePreRelease.Checked;
            };

            _wingetGroup = AddSection(_leftColumn, "WinGet 세부 설정", Glyph.Engine);
            _wingetPackageId = AddText(_wingetGroup, "프로그램 ID", null);
            _wingetArchitecture = AddChoice(_wingetGroup, "아키텍처", new[]
            {
                new EditorChoice("", "자동"), new EditorChoice("x64", "x64"),
                new EditorChoice("x86", "x86"), new EditorChoice("arm64", "arm64"),
                new EditorChoice("arm", "arm")
            });
            _wingetInstallerType = AddChoice(_wingetGroup, "설치 파일 형식", new[]
            {
                new EditorChoice("", "자동"), new EditorChoice("zip", "ZIP"),
                new EditorChoice("inno", "Inno Setup"), new EditorChoice("wix", "WiX"),
                new EditorChoice("msi", "MSI"), new EditorChoice("nullsoft", "NSIS"),
                new EditorChoice("exe", "EXE"), new EditorChoice("burn", "Burn"),
                new EditorChoice("msix", "MSIX"), new EditorChoice("portable", "Portable")
            });
            _wingetScope = AddChoice(_wingetGroup, "설치 범위", new[]
            {
                new EditorChoice("", "자동"), new EditorChoice("user", "사용자"),
                new EditorChoice("machine", "컴퓨터")
            });
            _wingetLocale = AddText(_wingetGroup, "언어/로캘", null);

            // The card shows the recognized app, repository and architecture;
            // the text fields below stay for correcting a guess and are hidden by default.
            _scoopGroup = AddSection(_leftColumn, "Scoop 정보", Glyph.Engine);
            _scoopInfo = new ScoopInfoCard
            {
                Width = Theme.S(430),
                Margin = Theme.P(0, 2, 0, 8),
                BackColor = Theme.Card
            };
            _scoopGroup.Controls.Add(_scoopInfo);
            _scoopAdvancedToggle = new FlatButton("고급 설정 편집", ButtonVariant.Secondary, Glyph.Edit);
            _toolTip.SetToolTip(_scoopAdvancedToggle, "자동 검색으로 결정된 Scoop 정보(Bucket · 저장소 · manifest · 아키텍처)를 직접 수정합니다.");
            _scoopAdvancedToggle.Click += delegate { SetScoopAdvancedOpen(!_scoopAdvancedOpen); };
            AddButtonRow(_scoopGroup, _scoopAdvancedToggle);
            // The row count is recorded after the card and the toggle row are added. Those two
            // stay visible, and every row added from the warning hint through the architecture
            // choice falls into the hidden advanced range.
            int scoopRowsStart = _scoopGroup.Controls.Count;
            var scoopCorrectionNote = AddHint(_scoopGroup, "자동 검색으로 결정된 Scoop 정보를 직접 수정합니다. 잘못된 Bucket/저장소 조합은 검색/업데이트 실패를 일으킬 수 있습니다.");
            scoopCorrectionNote.ForeColor = Theme.Warning;
            _scoopBucket = AddText(_scoopGroup, "Bucket", null);
            _scoopBucketRepo = AddText(_scoopGroup, "Bucket 저장소", null);
            UiKit.SetCue(_scoopBucketRepo, "비워두면 Bucket 기본 저장소 사용 (예: ScoopInstaller/Extras)");
            _scoopManifest = AddText(_scoopGroup, "Scoop 패키지 이름 (manifest)", null);
            _scoopArchitecture = AddChoice(_scoopGroup, "아키텍처", new[]
            {
                new EditorChoice("x64", "x64"), new EditorChoice("x86", "x86"),
                new EditorChoice("arm64", "arm64")
            });
            // Everything the card does not show is advanced by default.
            _scoopAdvancedStart = scoopRowsStart;
            _scoopAdvancedRows = new List<Control>();
            // The loop hides each advanced row and keeps it in _scoopAdvancedRows, which
            // SetScoopAdvancedOpen works from. If a row is added to the Scoop group after this
            // loop, it is not part of the toggle.
            for (int scoopInput = scoopRowsStart; scoopInput < _scoopGroup.Controls.Count; scoopInput++)
            {
                Control scoopRow = _scoopGroup.Controls[scoopInput];
                scoopRow.Visible = false;
                _scoopAdvancedRows.Add(scoopRow);
            }
            // Manual corrections refresh the info card right away. The _loadingValues guard keeps
            // loaded values from rebuilding it once per field.
            _scoopBucket.TextChanged += delegate { if (!_loadingValues) UpdateScoopInfo(); };
            _scoopBucketRepo.TextChanged += delegate { if (!_loadingValues) UpdateScoopInfo(); };
            _scoopManifest.TextChanged += delegate { if (!_loadingValues) UpdateScoopInfo(); };
            _scoopArchitecture.SelectedIndexChanged += delegate { if (!_loadingValues) UpdateScoopInfo(); };

            _portableAppsGroup = AddSection(_leftColumn, "PortableApps 세부 설정", Glyph.Engine);
            _portableAppsFolder = AddText(_portableAppsGroup, "프로그램 폴더 이름", null);
            _portableAppsFilePrefix = AddText(_portableAppsGroup, "파일 이름 접두어", null);
            _portableAppsAllowOnlineInstaller = AddCheck(_portableAppsGroup, "온라인 설치형 패키지 허용");

            _sourceForgeGroup = AddSection(_leftColumn, "SourceForge 세부 설정", Glyph.Engine);
            _sourceForgeProject = AddText(_sourceForgeGroup, "프로젝트 주소 또는 ID", null);
            _sourceForgeAutoCard = AddAutoConfigCard(_sourceForgeGroup);
            _sourceForgeChooseFile = AddChooseFileButton(_sourceForgeGroup);
            _toolTip.SetToolTip(_sourceForgeChooseFile, "SourceForge 프로젝트의 권장 릴리스 폴더에서 파일 후보(설치 파일 · 휴대용 · 압축 · 다른 OS용 · 소스 등)를 판단 이유와 함께 보여 줍니다. 고른 파일로 '다운로드 파일 규칙'과 '프로젝트 하위 경로' · '폴더 버전 읽기 규칙'을 채우며, 프로그램 관리 목록에서 설치 파일을 고르면 처리 방법(파일만 다운로드 · EXE 추출 시도)을 묻습니다. (온라인 확인 · 저장 안 함)");
            _sourceForgeProject.TextChanged += delegate
            {
                // Edits are ignored while loading or when no app is open, because
                // RestoreAggregatorCard reads the source app's SourceType.
                if (_loadingValues || _sourceApp == null)
                {
                    return;
                }
                // The given-project flag is compared before and after the card refresh.
                // LayoutColumns runs only when the flag flips, for example when the field goes
                // from empty to filled, not on every keystroke.
                bool givenBefore = _sourceForgeProjectGiven;
                RestoreAggregatorCard(EngineData.String(_sourceApp, "SourceType", ""));
                if (givenBefore != _sourceForgeProjectGiven)
                {
                    LayoutColumns();
                }
            };
            _sourceForgePath = AddText(_sourceForgeGroup, "프로젝트 하위 경로", null);
            _sourceForgeFileRegex = AddText(_sourceForgeGroup, "다운로드 파일 규칙", null);
            _sourceForgeFolderVersionRegex = AddText(_sourceForgeGroup, "폴더 버전 읽기 규칙", null);

            _websiteGroup = AddSection(_leftColumn, "Website 세부 설정", Glyph.Engine);
            // The foldable header and the fold button below both call ToggleWebsiteDetails, so
            // either one switches the same rows.
            _websiteGroup.Foldable = true;
            _websiteGroup.HeaderClicked += delegate { ToggleWebsiteDetails(); };
            _websiteSummary = AddHint(_websiteGroup, "");
            _websiteSummary.ForeColor = Theme.Text;
            _websiteFoldToggle = new FlatButton("세부 설정 펼치기 ▸", ButtonVariant.Ghost, Glyph.None);
            _toolTip.SetToolTip(_websiteFoldToggle, "도우미가 넣은 세부 규칙을 보거나 직접 고칩니다. 시험이 실패한 뒤 펼치면 관련 칸으로 이동합니다. 접고 펼쳐도 입력값 · 시험 결과는 그대로이고 저장하지 않습니다.");
            _websiteFoldToggle.Click += delegate { ToggleWebsiteDetails(); };
            AddButtonRow(_websiteGroup, _websiteFoldToggle);
            // 접기 단추 앞줄까지는 항상 보인다 — 접어도 요약과 펼치기 줄이 남아야 한다.
            // 이후 모든 줄은 접기 대상(세부 설정 펼치기)
            int foldRowsFrom = _websiteGroup.Controls.Count;
            _websiteFoldStart = foldRowsFrom;
            _websitePageUrl = AddText(_websiteGroup, "다운로드 페이지 주소", null);
            UiKit.SetCue(_websitePageUrl, "https://로 시작하는 다운로드 페이지 주소 (HTTPS가 없는 사이트는 http://)");
            _websiteVersionPageUrl = AddText(_websiteGroup, "버전 확인 페이지 주소 (선택)", null);
            UiKit.SetCue(_websiteVersionPageUrl, "버전이 다른 공식 페이지에만 있을 때 (예: 소식 · 변경 기록)");
            _websiteVersionSource = AddInlineChoice(_websiteGroup, "버전 찾기 방식", new[]
            {
                new EditorChoice("FileName", "파일명에서 추출 (기존 방식)"),
                new EditorChoice("PageText", "페이지 본문에서 추출")
            });
            // 이 줄부터 버전 찾기 방식이 '페이지 본문에서 추출'일 때만 보인다.
            int versionRegexRowsFrom = _websiteGroup.Controls.Count;
            _websiteVersionRegex = AddText(_websiteGroup, "버전 찾기 규칙", null);
            UiKit.SetCue(_websiteVersionRegex, "예: Version\\s*[:\\-]?\\s*v?(?<version>[0-9.]+)");
            _websiteVersionPreview = AddHint(_websiteGroup, "");
            _websiteVersionRegexRows = new List<Control>();
            for (int i = versionRegexRowsFrom; i < _websiteGroup.Controls.Count; i++)
            {
                _websiteVersionRegexRows.Add(_websiteGroup.Controls[i]);
            }
            // 입력 중에는 미루고, 잠시 멈추면 한 번만 규칙을 시험한다. 편집 화면이 없어지면 멈춘다
            _websiteRuleTimer = new Timer { Interval = 350 };
            // Stopping inside Tick makes the timer fire once per pause. Example: keystrokes 200 ms
            // apart keep restarting it, so the preview runs once, 350 ms after the last keystroke.
            _websiteRuleTimer.Tick += delegate
            {
                _websiteRuleTimer.Stop();
                UpdateWebsiteVersionRulePreview();
            };
            // Timer is a component that is not held in Controls, so it is disposed explicitly
            // along with this control.
            Disposed += delegate { _websiteRuleTimer.Dispose(); };
            int versionRowsEnd = _websiteGroup.Controls.Count;
            // The download-row range starts where the version rows end and runs to the end of the
            // group. It therefore includes the picker button and the final preview hint.
            int fileRowsFrom = versionRowsEnd;
            _websiteFileRegex = AddText(_websiteGroup, "다운로드 파일 규칙", null);
            _websiteFileRegexHint = AddHint(_websiteGroup, "");
            _websiteLinkText = AddText(_websiteGroup, "다운로드 링크의 글자", null);
            UiKit.SetCue(_websiteLinkText, "예: Download Windows 64-bit ZIP");
            _websiteLinkQueryName = AddText(_websiteGroup, "주소의 항목 이름", null);
            UiKit.SetCue(_websiteLinkQueryName, "예: ?file=tool.zip 의 file (보통 도우미가 채움)");
            _websiteLinkQueryValue = AddText(_websiteGroup, "주소 항목의 값 조건", null);
            UiKit.SetCue(_websiteLinkQueryValue, "예: tool*-x64.zip (* 여러 글자 · ? 한 글자)");
            _websiteHrefRegex = AddText(_websiteGroup, "다운로드 주소 조건 (고급)", null);
            _websiteDownloadFileName = AddText(_websiteGroup, DownloadFileNameCaption, null);
            UiKit.SetCue(_websiteDownloadFileName, "보통은 비워 두세요 · 예: GPU_Caps_Viewer.7z");
            // 이 칸만 이름표 줄을 보존 — 점 3개 주석(필요할 때만)을 달려면 줄이 따로 필요하다
            _downloadNameRow = _lastCaptionRow;
            _downloadNameNote = new StatusToneLabel
            {
                Text = DownloadFileNameAsk, Tone = StatusTone.Warning,
                Visible = false, Height = Theme.S(22), Top = Theme.S(2), Font = Theme.Font(9f)
            };
            // The warning note is always created, but it is attached only when a caption row
            // exists. Without one, the note stays unparented.
            if (_downloadNameRow != null)
            {
                _downloadNameRow.Note = _downloadNameNote;
                _downloadNameRow.Controls.Add(_downloadNameNote);
            }
            // 파일 이름 칸에 글자가 생기면(다운로드 도우미가 채운 등) 안내는 물러난다
            _websiteDownloadFileName.TextChanged += delegate
            {
                // Null or whitespace-only text counts as empty. This handler only hides the note.
                // It never shows it, and it also runs while values load.
                if ((_websiteDownloadFileName.Text ?? "").Trim().Length > 0) ShowDownloadNameNote(false);
            };
            _websiteAllowedHosts = AddText(_websiteGroup, "다운로드를 허용할 서버", null);
            UiKit.SetCue(_websiteAllowedHosts, "예: files.example.org · 여러 개는 ; 로 구분");
            _websitePicker = new FlatButton("다운로드 후보에서 선택", ButtonVariant.Secondary, Glyph.Search);
            _toolTip.SetToolTip(_websitePicker, "화면 아래 '파일 찾기 테스트'와 같은 동작입니다. 지금 설정을 시험한 뒤 페이지의 다운로드 링크 후보를 보여 주고, 하나를 고르면 링크 선택 규칙을 자동으로 만듭니다. (온라인 확인 · 저장 안 함)");
            _websitePicker.Click += delegate { Raise(VerifyRequested); };
            AddButtonRow(_websiteGroup, _websitePicker);
            // 시험 안내를 버튼과 붙인다 — 떨어지면 확인을 누를 결과인 줄 모른다
            _websitePreview = AddHint(_websiteGroup, "");
            _websiteFoldRows = new List<Control>();
            _websiteDownloadRows = new List<Control>();
            for (int i = foldRowsFrom; i < _websiteGroup.Controls.Count; i++)
            {
                _websiteFoldRows.Add(_websiteGroup.Controls[i]);
            }
            // The two ranges overlap. The download rows are a tail of the fold rows, so folding
            // hides them too, and a row can appear in both lists.
            for (int i = fileRowsFrom; i < _websiteGroup.Controls.Count; i++)
            {
                _websiteDownloadRows.Add(_websiteGroup.Controls[i]);
            }

            // The page URL box gets several TextChanged handlers across this constructor: summary,
            // version rule preview, save gate and source page button. They run in the order they
            // were subscribed.
            _websitePageUrl.TextChanged += delegate { if (!_loadingValues) UpdateWebsiteSummary(); };
            _websiteVersionPageUrl.TextChanged += delegate { if (!_loadingValues) UpdateWebsiteSummary(); };
            _websiteVersionSource.SelectedIndexChanged += delegate
            {
                // Switching the version source updates mode-dependent UI such as the version rule
                // rows. A second handler further down also re-checks the save gate.
                if (!_loadingValues) UpdateWebsiteModeUi();
            };
            foreach (var t in new[] { _websiteLinkText, _websiteLinkQueryName, _websiteLinkQueryValue,
                                      _websiteHrefRegex, _websiteFileRegex, _websiteVersionRegex,
                                      _websiteDownloadFileName })
            {
                // Each link or file rule edit refreshes the preview immediately. The version rule
                // box is in this list too, so it also gets the debounced rule test below.
                t.TextChanged += delegate { if (!_loadingValues) UpdateWebsitePreview(); };
            }
            _websiteVersionRegex.TextChanged += delegate
            {
                if (_loadingValues) return;
                // Stop followed by Start restarts the 350 ms countdown on every keystroke.
                _websiteRuleTimer.Stop();
                _websiteRuleTimer.Start();
            };
            // A page URL change re-runs the version rule preview at once, without the debounce
            // used for typing in the rule box.
            _websitePageUrl.TextChanged += delegate { if (!_loadingValues) UpdateWebsiteVersionRulePreview(); };
            // '시험 저장' 단추의 gate — 값이 바뀌면 지금 값으로 다시 본다(저장 확인 · 실제 시험)
            foreach (var t in new[] { _websitePageUrl, _websiteVersionRegex, _websiteFileRegex, _websiteHrefRegex })
                t.TextChanged += delegate { if (!_loadingValues) UpdateSaveGate(); };
            _websiteVersionSource.SelectedIndexChanged += delegate
            {
                if (!_loadingValues) UpdateSaveGate();
            };
            _fileHorseGroup = AddSection(_leftColumn, "FileHorse 세부 설정", Glyph.Engine);
            _fileHorsePageUrl = AddText(_fileHorseGroup, "FileHorse 페이지 주소", null);
            UiKit.SetCue(_fileHorsePageUrl, "예: https://www.filehorse.com/download-프로그램/");
            _fileHorseAutoFill = AddAutoFillButton(_fileHorseGroup, "FileHorse");
            _fileHorseAutoCard = AddAutoConfigCard(_fileHorseGroup);
            _fileHorseChooseFile = AddChooseFileButton(_fileHorseGroup);
            // The second argument is passed only here and is null for every other AddText call in
            // this constructor.
            _fileHorseVersionRegex = AddText(_fileHorseGroup, "버전 읽기 규칙", "FileHorse 버전 읽기 규칙");
            _fileHorseOfficialPageUrl = AddText(_fileHorseGroup, "공식 다운로드 페이지", null);
            _fileHorseOfficialHrefRegex = AddText(_fileHorseGroup, "공식 다운로드 링크 규칙", null);
            _fileHorseOfficialAllowedHosts = AddText(_fileHorseGroup, "공식 다운로드 허용 호스트", null);
            _fileHorseDownloadFileName = AddText(_fileHorseGroup, "저장할 파일 이름", null);

            _chocolateyGroup = AddSection(_leftColumn, "Chocolatey 세부 설정", Glyph.Engine);
            _chocolateyPackageId = AddText(_chocolateyGroup, "프로그램 ID", null);
            _chocolateyPayloadPath = AddText(_chocolateyGroup, "패키지 내부 파일 경로", null);
            _chocolateyChooseFile = AddChocolateyChooseButton(_chocolateyGroup);
            _chocolateyPreferCliQuery = AddCheck(_chocolateyGroup, "설치된 Chocolatey CLI가 있으면 메타데이터 조회에 우선 사용");

            _filesGroup = AddSection(_leftColumn, "파일 선택", Glyph.Filter);
            EditorSection fg = _filesGroup;
            _assetPatternMode = AddChoice(fg, "파일 선택 규칙 방식", new[]
            {
                new EditorChoice("Wildcard", "와일드카드 (쉬운 방식 · 권장)"),
                new EditorChoice("Regex", "정규식")
            });
            _assetPattern = AddMultiline(fg, "파일 선택 규칙 (여러 개는 한 줄씩)");
            _filePatternHint = AddHint(fg, FilePatternHint);
            _wildcardBuilder = new FlatButton("파일명으로 쉬운 Wildcard 규칙 만들기", ButtonVariant.Secondary, Glyph.Edit);
            _toolTip.SetToolTip(_wildcardBuilder, "현재 Github 파일명에서 버전 부분을 *로 바꿔 쉬운 규칙을 만듭니다.");
            _wildcardBuilder.Click += delegate { ShowWildcardBuilder(); };
            _githubAssetPicker = new FlatButton("GitHub 최신 릴리스 파일에서 선택", ButtonVariant.Ghost, Glyph.Download)
            {
                Visible = false
            };
            _toolTip.SetToolTip(_githubAssetPicker, "최신 릴리스의 실제 파일 목록에서 받을 파일을 고르면 '파일 선택 규칙'을 그 파일 이름으로 바꿉니다. 이름에 버전이 들어 있으면 다음 버전에서 맞지 않으니 '파일명으로 쉬운 Wildcard 규칙 만들기'로 버전 부분을 *로 바꾸세요.");
            _githubAssetPicker.Click += delegate { Raise(GitHubAssetsRequested); };
            AddButtonRow(fg, _wildcardBuilder, _githubAssetPicker);
            _excludeRegex = AddText(fg, "제외할 파일 규칙", null);
            _selectHighestAssetVersion = AddCheck(fg, "여러 파일 중 파일명 버전이 가장 높은 항목 선택");

            _folderSection = AddSection(_rightColumn, "설치 폴더", Glyph.Folder);
            EditorSection fol = _folderSection;
            _installPath = AddText(fol, "설치 경로", null);
            _browseInstallPath = new FlatButton("찾아보기", ButtonVariant.Secondary, Glyph.Folder);
            _browseInstallPath.Click += delegate { BrowseInstallPath(); };
            _defaultInstallPath = new FlatButton("기본 폴더로", ButtonVariant.Secondary, Glyph.Refresh);
            _toolTip.SetToolTip(_defaultInstallPath, "설정의 기본 설치 폴더 아래 프로그램 이름 폴더로 되돌립니다.");
            _defaultInstallPath.Click += delegate { Raise(DefaultInstallPathRequested); };
            _recognizeInstall = new FlatButton(RecognizeInstallText, ButtonVariant.Secondary, Glyph.Search);
            _toolTip.SetToolTip(_recognizeInstall, "이 설치 폴더에 이미 있는 프로그램을 찾아 실행 파일의 버전을 읽습니다(실행 · 다운로드 · 파일 변경 없음). 고른 파일과 버전을 확인한 뒤에만 기록합니다.");
            _recognizeInstall.Click += delegate
            {
                if (_sourceApp == null) return;
                // Recognition is requested only when _purpose is empty. When a purpose is set, the
                // click does nothing.
                if (_purpose.Length == 0) Raise(RecognizeInstallRequested);
            };
            var folActions = new[] { _browseInstallPath, _defaultInstallPath, _recognizeInstall };
            AddButtonRow(fol, folActions);
            // 단추줄 아래 바로 안내
            _recognizeHint = AddHint(fol, "");
            _installPath.TextChanged += delegate
            {
                // The recognize hint refreshes on path edits only while _pendingExternal is set
                // and values are not loading.
                if (!_loadingValues && _pendingExternal != null) UpdateRecognizeHint();
            };

            _installSection = AddSection(_rightColumn, "설치 동작", Glyph.Download);
            EditorSection ins = _installSection;
            // The choice is created with no items, and SetInstallModeChoices(false) fills it.
            _installMode = AddChoice(ins, "설치 방식", new EditorChoice[0]);
            SetInstallModeChoices(false);
            _installModeHelp = _lastCaptionMarker;   // 설치 방식 글자 뒤의 (?) — 클릭해 설명을 연다
            // _lastCaptionMarker may be null, and then the caption has no clickable help.
            if (_installModeHelp != null)
            {
                _installModeHelp.Cursor = Cursors.Hand;
                _installModeHelp.Click += delegate { ShowInstallModeHelp(); };
            }
            _installerExtract = AddCheck(ins, ExtractExtraCaption);
            // This handler has no _loadingValues guard, so the extract checkbox state also follows
            // install modes set during loading.
            _installMode.SelectedIndexChanged += delegate { UpdateExtractExtraState(); };
            _cleanInstall = AddCheck(ins, "클린 설치");
            _preserveManager = AddManageButton(ins, "보존 항목 관리", Glyph.Backup);
            _preserveManager.Click += delegate
            {
                ShowRelativeItemEditor(
                    _preserveItems, "보존할 폴더/파일 관리",
                    "업데이트할 때 남겨 둘 파일이나 폴더를 지정합니다. 새 버전에 같은 이름이 있어도 덮어쓰지 않고, 클린 설치 때도 지우지 않습니다.",
                    "보존");
            };
            _deleteManager = AddManageButton(ins, "삭제 항목 관리", Glyph.Trash);
            _deleteManager.Click += delegate
            {
                ShowRelativeItemEditor(
                    _deleteItems, "삭제할 폴더/파일 관리",
                    "업데이트 반영 뒤 설치 폴더에서 제거할 항목을 지정합니다.",
                    "삭제");
            };
            _duplicateManager = AddManageButton(ins, "중복 파일 처리 설정", Glyph.List);
            _duplicateManager.Click += delegate { ShowDuplicateChoiceSettings(); };
            _moveDirUp = AddCheck(ins, "압축 해제 후 하위 폴더 1단 올리기");
            _promoteFolderCheck = AddCheck(ins, PromoteFolderCaption);
            _promoteFolderCheck.CheckedChanged += delegate
            {
                // Row visibility is applied even while loading, so the loaded checkbox value shows
                // or hides the folder rows. Only the save-gate check is skipped.
                ApplyPromoteFolderRows();
                if (!_loadingValues) UpdateSaveGate();  // 압축 진단 다시 판단 — 저장이 풀리는 쪽
            };
            // 켜져 있을 때만 보이는 줄
            int promoteRowsFrom = ins.Controls.Count;
            _promoteFolder = AddText(ins, "올릴 폴더", null);
            UiKit.SetCue(_promoteFolder, "예: bin (압축을 푼 폴더 기준 · 1단 올리기 뒤)");
            _promoteFolder.TextChanged += delegate
            {
                // The example is updated even while loading, so it matches a loaded folder value.
                UpdatePromoteFolderExample();
                if (!_loadingValues) UpdateSaveGate();  // 폴더를 채우면 진단도 바뀐다(저장이 풀리는 쪽)
            };
            _choosePromoteFolder = new FlatButton("폴더 선택", ButtonVariant.Secondary, Glyph.Folder);
            _toolTip.SetToolTip(_choosePromoteFolder, "이번 배포 파일을 작업 폴더에 받아 풀어 본 뒤 폴더 목록에서 고릅니다(설치 · 저장 안 함).");
            _choosePromoteFolder.Click += delegate { Raise(PromoteFolderTreeRequested); };
            AddButtonRow(ins, _choosePromoteFolder);
            AddHint(ins, PromoteFolderNote);
            _promoteFolderExample = AddHint(ins, "");
            _promoteFolderRows = new List<Control>();
            CollectRows(ins, promoteRowsFrom, _promoteFolderRows);
            _renameSettings = AddManageButton(ins, "파일 이름 자동 변경 설정", Glyph.Edit);
            _renameSettings.Click += delegate { ShowRenameSettings(); };
            _renameSummary = AddHint(ins, "");
            _optionHelp = new FlatButton("설치/보존/삭제/이름 변경 옵션 도움말", ButtonVariant.Ghost, Glyph.Help);
            _optionHelp.Click += delegate { ShowOptionHelp(); };
            AddButtonRow(ins, _optionHelp);

            _downloadSection = AddSection(_rightColumn, "설치판 다운로드", Glyph.Download);
            _downloadFolder = AddText(_downloadSection, "다운로드 저장 폴더", null);
            UiKit.SetCue(_downloadFolder, "예: Installers (Portable Manager 폴더 기준) 또는 D:\\Installers");
            var ddBrowse = new FlatButton("찾아보기", ButtonVariant.Secondary, Glyph.Folder);
            ddBrowse.Click += delegate { BrowseDownloadFolder(); };
            AddButtonRow(_downloadSection, ddBrowse);
            _installerNoVersion = AddCheck(_downloadSection, "버전 없이 파일만 받기");
            _installerNoVersion.CheckedChanged += delegate { if (!_loadingValues) UpdateSaveGate(); };
            _downloadSection.Visible = false;   // 휴대용(기본)일 땐 칸을 비운다

            // The version section gets no dedicated field until later, because the same local is
            // also used for the caption rows captured below.
            EditorSection ver = AddSection(_rightColumn, "버전 규칙", Glyph.Sort);
            _versionRange = AddText(ver, "버전 범위", null);
            UiKit.SetCue(_versionRange, "예: 6 (6 계열만) · 6.4 · 6~7 · 비우면 제한 없음");
            _versionRange.TextChanged += delegate { if (!_loadingValues) UpdateSaveGate(); };
            _githubVersionSource = AddChoice(ver, "버전 근거", new[]
            {
                new EditorChoice("", "릴리스 태그 (기본)"),
                new EditorChoice("FileName", "고른 파일 이름"),
                new EditorChoice("ReleaseNotes", "릴리스 설명의 고른 파일 줄")
            });
            // Each caption row is captured right after its own AddChoice or AddText call, for the
            // same reason as the download-name row above.
            _githubVersionSourceCaption = _lastCaptionRow;
            _versionRegex = AddText(ver, "버전 읽기 규칙", null);
            _versionRegexCaption = _lastCaptionRow;
            _useExeVersion = AddCheck(ver, "exe 내부 버전 사용");
            _versionExePath = AddText(ver, "버전 확인 EXE 상대경로", null);
            UiKit.SetCue(_versionExePath, "예: SumatraPDF.exe 또는 bin\\program.exe");
            _versionExeHint = AddHint(ver, "설치 폴더 기준 상대경로입니다(절대경로 아님). 'exe 내부 버전 사용'과 함께 쓰며, 비워두면 자동으로 찾습니다.");
            _versionSection = ver;
            _versionBuiltOrder = new List<Control>();
            // Starting at index 0 records every row of the version section in the order it was
            // built.
            CollectRows(ver, 0, _versionBuiltOrder);

            // 추가 옵션 구역은 접을 수 있으며 — 접을 때 숨는 건 갈무리된 줄(본문 말고)
            _extraSection = AddSection(_rightColumn, "추가 옵션", Glyph.Settings);
            _extraSection.Foldable = true;
            _extraSection.HeaderOnlyWhenFolded = true;
            _extraSection.HeaderClicked += delegate { SetExtraOptionsOpen(!_extraOptionsOpen); };
            // The section starts folded. HeaderOnlyWhenFolded and the header click toggle between
            // the header alone and the full option list.
            _extraSection.Folded = true;
            // extraRows marks where each option group begins. It is re-read after every separator
            // so that each CollectRows call takes only that group's rows.
            int extraRows = _extraSection.Controls.Count;
            EditorSection extra = _extraSection;
            _archivePasswordMode = AddChoice(extra, "압축 파일 암호", new[]
            {
                new EditorChoice("", "없음 (암호 없는 압축 파일)"),
                new EditorChoice("Page", PagePasswordLabel),
                new EditorChoice("Stored", "직접 입력한 암호 (이 PC에 보호 저장)")
            });
            _archivePasswordInput = AddText(_extraSection, "암호 입력", null);
            _archivePasswordInput.UseSystemPasswordChar = true;
            UiKit.SetCue(_archivePasswordInput, "새로 정하거나 바꿀 때만 입력 (비워 두면 저장된 암호 유지)");
            _archivePasswordMode.SelectedIndexChanged += delegate
            {
                // The password box is enabled only for the Stored mode. This also runs while
                // loading, so a loaded mode enables or disables the box correctly.
                _archivePasswordInput.Enabled = ChoiceValue(_archivePasswordMode, "") == "Stored";
                UpdateExtraOptionsTitle();
            };
            _extraPasswordRows = new List<Control>();
            CollectRows(_extraSection, extraRows, _extraPasswordRows);
            // The separators are kept in their own fields and not in the row lists, so they can be
            // handled apart from the groups they divide.
            _extraLineAfterPassword = AddSeparator(_extraSection);
            extraRows = _extraSection.Controls.Count;
            _createFolders = AddText(_extraSection, "필요 폴더 생성", null);
            UiKit.SetCue(_createFolders, "예: profile; cache");
            _createFolders.TextChanged += delegate { UpdateExtraOptionsTitle(); };
            _extraFolderRows = new List<Control>();
            CollectRows(_extraSection, extraRows, _extraFolderRows);
            _extraLineAfterFolders = AddSeparator(_extraSection);
            extraRows = _extraSection.Controls.Count;
            _allowDowngrade = AddCheck(_extraSection, "낮은 버전 설치 허용");
            _allowDowngrade.CheckedChanged += delegate { UpdateExtraOptionsTitle(); };
            _extraDowngradeRows = new List<Control>();
            CollectRows(_extraSection, extraRows, _extraDowngradeRows);
            _extraLineAfterDowngrade = AddSeparator(_extraSection);
            extraRows = _extraSection.Controls.Count;
            _programPatch = AddChoice(_extraSection, ProgramPatchCaption, new[]
            {
                new EditorChoice("", "없음"),
                new EditorChoice(ProgramPatchAimp, ProgramPatchAimpLabel)
            });
            _programPatch.SelectedIndexChanged += delegate { ApplyProgramPatchState(); UpdateExtraOptionsTitle(); };
            _extraPatchRows = new List<Control>();
            CollectRows(_extraSection, extraRows, _extraPatchRows);
            _extraBuiltOrder = new List<Control>();
            // Collecting from 0 gathers every row of the section in build order, separators
            // included. ApplyExtraOptionsVisibility then works from these lists.
            CollectRows(_extraSection, 0, _extraBuiltOrder);
            ApplyExtraOptionsVisibility();

            // The initial state is no provider, no website mode and no management data, so the
            // first visible layout matches an empty editor before any app loads.
            UpdateProviderGroupVisibility("");
            UpdateWebsiteModeUi();
            UpdateManageButtons();
            LayoutFooter();

            // Re-evaluate the source page button whenever a value it reads may have changed.
            foreach (var t in new[] { _githubRepo, _wingetPackageId, _scoopBucket, _scoopBucketRepo,
                                      _scoopManifest, _portableAppsFolder, _sourceForgeProject, _websitePageUrl,
                                      _fileHorsePageUrl, _chocolateyPackageId })
            {
                t.TextChanged += delegate { if (!_loadingValues) RefreshSourcePageButton(); };
            }
            // Any field that changes which file is downloaded refreshes the summary line in the
            // basics section, as long as values are not loading.
            foreach (var t in new[] { _assetPattern, _excludeRegex, _sourceForgeFileRegex, _websiteFileRegex,
                                      _websiteLinkText, _websiteLinkQueryName, _websiteLinkQueryValue,
                                      _websiteHrefRegex, _websiteDownloadFileName, _fileHorseOfficialHrefRegex,
                                      _fileHorseDownloadFileName, _chocolateyPayloadPath, _portableAppsFilePrefix })
            {
                t.TextChanged += delegate { if (!_loadingValues) UpdateDownloadFileSummary(); };
            }
            // The pattern mode changes how _assetPattern is read, so switching between wildcard
            // and regex also refreshes the download file summary.
            _assetPatternMode.SelectedIndexChanged += delegate
            {
                if (!_loadingValues) UpdateDownloadFileSummary();
            };
        }
    }
}
