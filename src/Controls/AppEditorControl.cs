/*
 * Declares the text constants and the fields of a sealed partial Windows Forms user control that
 * edits one app entry; this file has no method bodies. The constants hold Korean captions, help
 * bodies and tooltips, plus a few fixed identifiers for install modes and the program patch. The
 * fields hold the controls of each editor section, such as basics, folder, install, download,
 * extra and version, with one group per source: _githubGroup, _wingetGroup, _scoopGroup,
 * _portableAppsGroup, _sourceForgeGroup, _websiteGroup, _fileHorseGroup and _chocolateyGroup.
 * Readonly fields must be assigned in a constructor and keep that object for the control's
 * lifetime. The other fields can be replaced later and are null, false or 0 until then.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    public sealed partial class AppEditorControl : UserControl {
        /// <summary>
        /// Caption for the option that lifts a chosen subfolder's contents up to the install
        /// folder. PromoteFolderNote adds that the other folders are left as they are.
        /// </summary>
        internal const string PromoteFolderCaption = "선택한 하위 폴더의 내용을 설치 폴더로 올리기";
        internal const string PromoteFolderNote = "고른 폴더 안의 내용을 설치 폴더 바로 아래에 놓습니다. 다른 폴더는 그대로 둡니다.";
        internal const string LessmsiHelp = "MSI 설치 파일을 실행하지 않고 내부 파일을 꺼낼 때 사용합니다. 파일을 풀어도 휴대용으로 실행된다는 보장은 없습니다.";
        /// <summary>
        /// These three values are identifiers, kept apart from the Korean display labels
        /// ArchiveLabel, InnounpLabel and LessmsiLabel. Both non-plain modes begin with the plain
        /// mode's text, so "ArchiveInnounp".StartsWith(InstallModeArchive) is true. Only an exact
        /// comparison tells the plain archive mode apart.
        /// </summary>
        internal const string InstallModeArchive = "Archive";
        internal const string InstallModeInnounp = "ArchiveInnounp";
        internal const string InstallModeLessmsi = "ArchiveLessmsi";
        internal const string ProgramPatchCaption = "일부 프로그램 전용 패치 적용";
        /// <summary>
        /// Identifier for the only program patch defined here, separate from its display label
        /// ProgramPatchAimpLabel.
        /// </summary>
        internal const string ProgramPatchAimp = "AimpSetup";
        internal const string ProgramPatchAimpLabel = "AIMP 전용 패치 적용";
        /// <summary>
        /// The help text tells the user that turning the patch on fixes the install mode to Auto.
        /// It also says the patch runs only during a test or an update, never when it is merely
        /// selected.
        /// </summary>
        internal const string ProgramPatchHelp = "특정 프로그램에만 쓰는 준비 과정입니다. 'AIMP 전용 패치 적용'은 받은 AIMP 공식 설치 파일을 확인한 뒤 격리된 임시 폴더에서 포터블로 실행해 만든 결과를 설치합니다(시험·업데이트 때만 실행, 고르기만 해서는 실행하지 않음). 켜면 설치 방식은 Auto로 고정됩니다.";
        /// <summary>
        /// The same wording, including the spaces inside the parentheses, appears as section titles
        /// in InstallModeHelpBody. A change to one of these labels therefore needs the matching
        /// change there to keep the help in line with the list.
        /// </summary>
        internal const string ArchiveLabel = "압축 해제 ( 반디집 / 7-Zip으로 해제 )";
        internal const string InnounpLabel = "압축 해제 ( Innounp로 해제 )";
        internal const string LessmsiLabel = "압축 해제 ( lessmsi로 해제 )";
        internal const string ExtractExtraCaption = "압축해제시 추가 동작";
        /// <summary>
        /// Two numbered points joined by \r\n, the Windows line ending a multiline TextBox needs to
        /// break a line. The first says a lone EXE inside an archive is examined and extracted
        /// again when possible. The second says the installer temp folders $PLUGINSDIR, $TEMP and
        /// {tmp} are removed.
        /// </summary>
        internal const string ExtractExtraHelp = "1, 압축 안의 전체 파일이 EXE 하나뿐인 경우, 해당 EXE를 분석해서 Inno Setup파일이나 7-Zip으로 해제가 가능하다면 해제를 시도합니다.\r\n2, 해제시 임시로 생성된 '$PLUGINSDIR, $TEMP, {tmp}' 폴더는 자동으로 삭제합니다.";
        /// <summary>
        /// Only the changing version digits become *. For example, program-1.2.3-x64.zip is entered
        /// as program-*-x64.zip, which still matches program-1.3.0-x64.zip.
        /// </summary>
        internal const string FilePatternHint = "※ 입력 방법: 파일명에서 매번 바뀌는 버전 숫자 부분만 *로 바꾸세요.\r\n예: brave-v*-win32-x64.zip";
        internal const string DownloadFileNameCaption = "다운로드 할때 사용할 이름 (선택)";
        internal const string DownloadFileNameAsk = "저장할 파일 이름을 입력해 주세요";
        /// <summary>
        /// The text asks for the field to stay empty in most cases. When it is filled, the
        /// extension must match the original file, so a .7z download is still named with .7z.
        /// </summary>
        internal const string DownloadFileNameHelp = "다운로드한 파일을 내 컴퓨터에 저장할 이름입니다.\r\n보통은 비워 두세요. 다른 이름으로 저장하거나, 파일 이름을 자동으로 찾지 못했을 때만 입력하세요.\r\n예: GPU_Caps_Viewer.7z\r\n.zip, .7z, .exe 같은 확장자는 원래 파일과 같게 적으세요.";
        internal const string RecognizeInstallText = "기존 프로그램 인식";
        internal const string PreparationCancelText = "작업 취소";
        /// <summary>
        /// Tooltip for the save button. It says input is checked first, that saving is refused with
        /// a stated reason when something is missing or wrong, and that Enter is the shortcut.
        /// </summary>
        private const string SaveToolTip = "입력한 설정이 올바른지 확인한 뒤 저장합니다. 빠진 항목이나 잘못된 값이 있으면 저장하지 않고 이유를 알려 줍니다. (Enter)";
        /// <summary>
        /// Ends with a colon and a space, so a reason can be appended directly after it.
        /// </summary>
        private const string NotYetSavedPrefix = "아직 저장할 수 없습니다: ";
        private const string PagePasswordLabel = "공식 페이지의 공개 암호 사용";
        /// <summary>
        /// The text gives the rule syntax: a regular expression that marks the version with the
        /// .NET named group (?&lt;version&gt;...). Its example reads 1.2.3 from
        /// program-1.2.3-x64.zip. The text also says the rule is for GitHub sources only and is not
        /// used when the version source is the release-notes line.
        /// </summary>
        internal const string VersionRuleHelp = "GitHub 릴리스에서 받을 파일의 이름으로 버전을 읽는 규칙입니다(GitHub 출처에서만 씁니다).\r\n\r\n비워 두면 릴리스 태그(예: v1.2.3)를 버전으로 쓰고, '여러 파일 중 파일명 버전이 가장 높은 항목 선택'을 켜면 파일 이름의 버전을 자동으로 읽습니다. 보통은 비워 두세요.\r\n'버전 근거'를 '고른 파일 이름'으로 고르면 이 규칙(비워 두면 이름에 적힌 버전 하나)으로 읽고, '릴리스 설명의 고른 파일 줄'을 고르면 이 규칙은 쓰지 않습니다.\r\n태그와 파일의 버전이 다르거나 잘못된 버전을 읽을 때만 입력하세요.\r\n\r\n예:\r\nprogram-1.2.3-x64.zip\r\n→ 1.2.3을 버전으로 읽음\r\n\r\n직접 규칙을 작성할 때는 버전 부분을 (?<version>...)으로 지정합니다.";
        /// <summary>
        /// The value is relative to the install folder. In this regular C# string, bin\\program.exe
        /// is shown to the user as bin\program.exe because \\ is a single backslash.
        /// </summary>
        internal const string VersionExeHelp = "현재 설치된 프로그램의 버전을 확인할 EXE 파일을 지정합니다.\r\n\r\n설치 폴더 안의 EXE 이름만 입력하면 됩니다.\r\n비워두면 프로그램이 자동으로 찾습니다.\r\n\r\n예:\r\nSumatraPDF.exe\r\nbin\\program.exe\r\n\r\n전체 경로(C:\\...)는 입력하지 않습니다.";
        /// <summary>
        /// The text sets a rule: the original pattern must match exactly one file installed in this
        /// run, and zero or two or more matches stop the update. For example, app-1.4.9-x86_64.exe
        /// matches app-*-x86_64.exe and is renamed to app.exe.
        /// </summary>
        internal const string RenameHelp = "설치 반영 단계에서, 새로 받은 파일 하나의 이름을 원하는 이름으로 고정하여 바꿉니다.\r\n단축 아이콘이나 Total Commander 툴바 등에 등록하여 사용할 때 유용합니다.\r\n\r\n원본 이름에서 버전업되며 바뀔 숫자 부분을 *로 지정합니다.\r\n\r\n예:\r\n받은 파일: rustdesk-1.4.9-x86_64.exe\r\n원본 규칙: rustdesk-*-x86_64.exe\r\n→ 바꿀 이름: rustdesk.exe\r\n\r\n* 규칙은 이번에 업데이트·설치되는 파일 중 1개와 일치해야 합니다.\r\n0개 또는 2개 이상 일치하면 업데이트를 중단합니다.";
        internal const string DowngradeHelp = "현재 버전보다 낮은 버전도 설치할 수 있게 합니다. 이전 버전으로 되돌리려는 경우에만 켜세요.";
        /// <summary>
        /// The text separates two kinds of password. A page password is read again from the page at
        /// extraction and can be chosen only for Website sources. A typed password is stored
        /// protected and left out of settings backups, so it must be entered again on another PC.
        /// </summary>
        internal const string ArchivePasswordHelp = "받은 압축 파일에 암호가 걸려 있을 때만 사용합니다. 암호가 없는 파일은 설정할 필요가 없습니다.\r\n다운로드 페이지에 공개된 암호를 사용하거나, 알고 있는 암호를 직접 입력할 수 있습니다.\r\n공개 암호는 해제할 때 페이지에서 다시 읽고, 직접 입력한 암호는 보호해서 저장합니다.\r\n공개 암호는 다운로드 페이지가 있는 Website 출처에서만 고를 수 있습니다.\r\n직접 입력한 암호는 설정 백업에 포함되지 않으므로 다른 PC에서는 다시 입력하세요.";
        /// <summary>
        /// Folder names are separated by semicolons, as in "profile; cache". Existing folders are
        /// reused, and keeping their contents across updates needs a separate preserve entry.
        /// </summary>
        internal const string CreateFoldersHelp = "프로그램 폴더 안에 필요한 빈 폴더를 만들어 줍니다.\r\n예를 들어 profile을 입력하면 프로그램 폴더 안에 profile 폴더를 만듭니다. 여러 폴더는 profile; cache처럼 ;로 구분하세요.\r\n이미 있는 폴더는 그대로 사용합니다.\r\n이 기능은 폴더 생성용이며, 안의 설정 파일을 업데이트 때 유지하려면 '보존 항목 관리'에도 따로 추가하세요.";
        internal const string InstallModeHelpTitle = "설치 방식 도움말";
        /// <summary>
        /// Long help body that marks section titles with "## " and items with "•", separated by
        /// blank lines (\r\n\r\n). It covers Auto, the three extraction modes, the extra extraction
        /// step and single-file copy. It also states the PortableApps rule that saving sets Auto
        /// and turns on moving up one folder level, and that Chocolatey allows only three choices.
        /// </summary>
        internal const string InstallModeHelpBody = "설치 방식은 다운로드 받은 파일을 어떻게 처리할지 설정합니다.\r\nAuto가 대부분의 경우에 사용되며, 필요한 경우에 다른 옵션을 사용합니다.\r\n\r\n## Auto - 기본값 / 권장\r\n• 파일 이름을 보고 자동으로 판단합니다.\r\n• ZIP, 7Z, RAR 같은 압축파일들은 7-Zip으로 내부 목록만 먼저 검사한 뒤 우선 반디집으로 압축 해제합니다.\r\n• 반디집을 사용할 수 없거나 해제 오류가 나면 7-Zip으로 다시 시도합니다.\r\n• 일반적인 압축파일 확장자가 아닌 exe 같은 파일들은 그대로 복사합니다.\r\n\r\n## 압축 해제 ( 반디집 / 7-Zip으로 해제 )\r\n• 확장자와 관계없이(.exe, .bin, .txt 등) 압축 해제를 시도합니다. 실제 내용이 지원하는 압축 형식이면 풉니다.\r\n• 7-Zip으로 내부 목록을 먼저 검사한 뒤 반디집으로, 안 되면 7-Zip으로 풉니다.\r\n• 압축 형식이 아니면 원본을 그대로 복사하지 않고 이유를 알린 뒤 멈춥니다(설치 폴더는 바뀌지 않음).\r\n\r\n## 압축 해제 ( Innounp로 해제 )\r\n• Inno Setup 설치 파일을 실행하지 않고 innounp로 내부 파일을 꺼냅니다. innounp.exe 위치는 [설정 → 압축 도구]에서 정합니다.\r\n• 프로그램에 따라 꺼낸 파일만으로는 실행되지 않을 수도 있습니다.\r\n\r\n## 압축 해제 ( lessmsi로 해제 )\r\n• MSI 설치 파일을 실행하지 않고 내부 파일을 꺼낼 때 사용합니다. 파일을 풀어도 휴대용으로 실행된다는 보장은 없습니다. msiexec는 실행하지 않습니다. lessmsi.exe 위치는 [설정 → 압축 도구]에서 정합니다.\r\n• 받은 파일이 MSI가 아니면 이유를 알린 뒤 멈춥니다. MSI를 원본 그대로 받기만 하려면 '설치판 다운로드' 목록을 쓰세요.\r\n\r\n## 압축해제시 추가 동작\r\n• 압축 안의 전체 파일(폴더 제외)이 EXE 하나뿐이면, 그 EXE가 Inno Setup 파일이거나 7-Zip으로 풀리는 설치 파일인지 확인해 한 번 더 풉니다(실행하지 않음). 일반 실행 파일은 그대로 둡니다.\r\n• 그렇게 설치 파일을 풀었을 때 설치 프로그램이 만든 임시 폴더($PLUGINSDIR, $TEMP, {tmp})는 배치하지 않습니다.\r\n• 단일 파일과 '압축 해제 ( lessmsi로 해제 )'에서는 쓰지 않고, Auto에서는 실제로 압축을 풀 때만 씁니다.\r\n\r\n## 단일 파일 (다운로드만 / 해제 안 함) - 파일 그대로 복사\r\n• 받은 파일을 압축 해제하지 않고 설치 폴더에 그대로 복사합니다.\r\n• 실행 파일 하나만 배포하는 프로그램에 사용하거나,\r\n• 설치 프로그램 그 자체로 보관하려는 파일에 사용합니다.\r\n• 파일 확장자가 zip이어도 이 옵션을 사용하면 zip 파일 그대로 다운로드만 합니다.\r\n• 설치 폴더 없이 설치 파일만 받아 두려면 '설치판 다운로드' 목록을 쓰세요(다운로드 저장 폴더에 저장).\r\n\r\n## PortableApps\r\n• PortableApps 패키지(.paf.exe)는 설치 방식과 관계없이 설치 프로그램을 실행하지 않고 7-Zip으로 풉니다. 저장하면 설치 방식은 Auto, '압축 해제 후 하위 폴더 1단 올리기'는 켜짐으로 맞춰집니다.\r\n\r\n## 왜 이 옵션이 있나요?\r\n같은 .exe 파일도 '그대로 사용할 단일 실행 파일', '실행형 압축 파일', 'Inno Setup 설치 파일' 등 형식과 용도가 달라질 수 있습니다.\r\n대부분의 용도에 맞는 자동 처리와 함께, 필요한 경우 압축 해제를 시도하거나 다운로드만 하도록 정확한 처리 방법을 지정할 수 있습니다.\r\n\r\n## Chocolatey\r\n• Chocolatey에서는 패키지(.nupkg)에서 선택한 내부 파일에 이 설정이 적용됩니다.\r\n• Auto는 내부 파일이 압축 파일이면 압축을 풀고, exe 같은 파일은 그대로 복사합니다. 패키지의 설치 스크립트는 실행하지 않습니다.\r\n• Chocolatey에서는 Auto / 압축 해제 ( 반디집 / 7-Zip으로 해제 ) / 단일 파일 가운데에서 고릅니다.";
        /// <summary>
        /// Same sentence as the first Chocolatey item in InstallModeHelpBody, so the two should be
        /// kept in step.
        /// </summary>
        internal const string ChocolateyInstallModeHelp = "Chocolatey에서는 패키지(.nupkg)에서 선택한 내부 파일에 이 설정이 적용됩니다.";
        /// <summary>
        /// Accepted forms in the text are 6, 6.4, 6.x and 6~7, and empty means no limit. With 6,
        /// the newest 6.x is chosen even when a 7.x exists. The range applies only to dotted
        /// versions, not to date-style versions.
        /// </summary>
        internal const string VersionRangeHelp = "이 프로그램이 따라갈 버전 계열입니다. 예: 6이면 7 계열이 나와도 6 계열 안에서 가장 최신 버전을 고릅니다. 6.4(6.4 계열만) · 6.x · 6~7(6 · 7 계열)처럼 쓰고, 비워 두면 제한하지 않습니다.\r\n등록 시험 · 저장 뒤 확인 · 업데이트 대상 선택 · 복원 뒤 확인에 함께 쓰입니다. Website 출처는 페이지에서 범위 안의 최신 버전을 고르고, 다른 출처는 최신 버전이 범위 밖이면 업데이트하지 않고 보류합니다.\r\n점으로 구분된 버전에만 쓰며, 날짜형 버전과 비교하는 근거가 되지는 않습니다.";
        /// <summary>
        /// The text lists three version sources: the release tag (the default), the chosen file's
        /// name, and the release-notes line that links the chosen file. A file name with no version
        /// or several versions stops. A notes-line version that differs from the file name stops as
        /// unverified.
        /// </summary>
        internal const string GitHubVersionSourceHelp = "GitHub 릴리스에서 버전을 어디에서 읽을지 고릅니다.\r\n• 릴리스 태그(기본): 릴리스의 태그를 버전으로 씁니다. '버전 읽기 규칙'이 있으면 고른 파일 이름에서 그 규칙으로 읽습니다.\r\n• 고른 파일 이름: 받을 파일 이름에 적힌 버전 하나를 읽습니다(여럿이거나 없으면 멈추고 알림).\r\n• 릴리스 설명의 고른 파일 줄: 한 릴리스에 판마다 버전이 따로 적힌 경우, 릴리스 설명에서 받을 파일을 링크한 줄의 버전을 읽습니다. 파일 이름의 버전과 다르면 확인 미완료로 멈춥니다.\r\n릴리스를 찾는 태그와는 따로 기록하며, 서로 다른 판의 버전 중 큰 숫자를 고르지 않습니다.";
        /// <summary>
        /// Forcing a WinGet scope can drop installers that carry no scope data, such as ZIP or
        /// portable ones. If nothing is left, there is nothing to download, which is why the text
        /// recommends automatic.
        /// </summary>
        internal const string WinGetScopeHelp = "WinGet에 같은 프로그램의 사용자용/컴퓨터 전체용 설치 파일이 따로 있을 때 선택합니다. Portable Manager의 설치 폴더와는 관계없습니다. 특별한 이유가 없으면 자동을 권장합니다.\r\n범위를 강제로 지정하면 범위 정보가 없는 설치 파일(ZIP · 휴대용 등)은 후보에서 빠질 수 있고, 맞는 파일이 없으면 다운로드하지 못합니다.";
        /// <summary>
        /// The layout containers are readonly, so the same panel objects stay for the control's
        /// lifetime.
        /// </summary>
        private readonly Panel _scroll;
        private readonly Panel _layout;
        private readonly FlowLayoutPanel _leftColumn;
        private readonly FlowLayoutPanel _rightColumn;
        private readonly Surface _footer;
        private readonly Label _providerSummary;
        private readonly ToolTip _toolTip;
        private readonly TextBox _name;
        private readonly ComboBox _category;
        private readonly TextBox _installPath;
        private readonly FlatButton _browseInstallPath;
        private readonly FlatButton _defaultInstallPath;
        private readonly FlatButton _recognizeInstall;
        private readonly HintLabel _recognizeHint;
        /// <summary>
        /// _pendingExternal and _pendingExternalPath are mutable and both null until assigned.
        /// </summary>
        private Dictionary<string, object> _pendingExternal;
        private string _pendingExternalPath;
        private readonly FlatButton _openSourcePage;
        private readonly FlatButton _wildcardBuilder;
        private readonly FlatButton _githubAssetPicker;
        private readonly ComboBox _installMode;
        private readonly TextBox _assetPattern;
        private readonly TextBox _processName;
        private readonly CheckBox _cleanInstall;
        private readonly CheckBox _moveDirUp;
        /* 고른 하위 폴더의 내용을 설치 폴더 바로 아래에 올리는 옵션. */
        private readonly CheckBox _promoteFolderCheck;
        private readonly TextBox _promoteFolder;
        private readonly FlatButton _choosePromoteFolder;
        private readonly HintLabel _promoteFolderExample;
        /// <summary>
        /// Only the list reference is readonly; rows can still be added to or removed from it. The
        /// same holds for every List&lt;Control&gt; field here.
        /// </summary>
        private readonly List<Control> _promoteFolderRows;
        /// <summary>
        /// _promoteTree and its string key _promoteTreeKey are mutable and null until assigned.
        /// </summary>
        private PromoteFolderTree _promoteTree;
        private string _promoteTreeKey;
        /// <summary>
        /// AggregatorAutoFillRequested is internal and carries AggregatorAutoFillEventArgs, while
        /// PromoteFolderTreeRequested is public and uses plain EventArgs. Both are null with no
        /// subscribers, so raising them needs a null check such as ?.Invoke.
        /// </summary>
        internal event EventHandler<AggregatorAutoFillEventArgs> AggregatorAutoFillRequested;
        public event EventHandler PromoteFolderTreeRequested;
        private readonly FlatButton _preserveManager;
        private readonly FlatButton _deleteManager;
        /* 업데이트 뒤 한 파일의 이름을 고정하여 바꾸는 규칙 (단일 항목). */
        private readonly FlatButton _renameSettings;
        private readonly Label _renameSummary;
        private readonly FlatButton _optionHelp;
        /// <summary>
        /// Not readonly, so these lists can be replaced as a whole rather than only edited.
        /// </summary>
        private List<string> _preserveItems;
        private List<string> _deleteItems;
        /// <summary>
        /// Unlike _preserveManager and _deleteManager, this button is not readonly, so it can be
        /// created or replaced after construction.
        /// </summary>
        private FlatButton _duplicateManager;
        /// <summary>
        /// Plain strings, null until set. RenameHelp describes the pair as a *-pattern and the
        /// fixed new name.
        /// </summary>
        private string _renameOriginal;
        private string _renameTarget;
        private readonly ComboBox _assetPatternMode;
        private readonly TextBox _excludeRegex;
        private readonly TextBox _versionRegex;
        private readonly CheckBox _includePreRelease;
        /// <summary>
        /// The dictionary is readonly, so only its entries change. Reading a missing key through
        /// the indexer throws KeyNotFoundException, while TryGetValue returns false.
        /// </summary>
        private readonly Dictionary<string, bool> _preReleaseByPurpose;
        private readonly CheckBox _selectHighestAssetVersion;
        private readonly CheckBox _allowDowngrade;
        private readonly CheckBox _useExeVersion;
        private readonly TextBox _versionExePath;
        private readonly HintLabel _versionExeHint;
        private readonly EditorSection _filesGroup;
        private readonly HintLabel _filePatternHint;
        private readonly Control _installModeHelp;
        private Control _lastCaptionMarker;
        private string _baselineSettings;
        private string _baselineCategory;
        private bool _categoryBaselinePending;
        /// <summary>
        /// Int counter, like _chocolateyAnalysisGeneration. Incrementing past int.MaxValue wraps to
        /// int.MinValue in the default unchecked context, so only equality comparisons between two
        /// values stay meaningful.
        /// </summary>
        private int _loadGeneration;
        private readonly EditorSection _githubGroup;
        private readonly TextBox _githubRepo;
        private readonly EditorSection _wingetGroup;
        private readonly TextBox _wingetPackageId;
        private readonly ComboBox _wingetArchitecture;
        private readonly ComboBox _wingetInstallerType;
        private readonly ComboBox _wingetScope;
        private readonly TextBox _wingetLocale;
        private readonly EditorSection _scoopGroup;
        private readonly TextBox _scoopBucket;
        private readonly TextBox _scoopBucketRepo;
        private readonly TextBox _scoopManifest;
        private readonly ComboBox _scoopArchitecture;
        private readonly ScoopInfoCard _scoopInfo;
        private readonly FlatButton _scoopAdvancedToggle;
        private readonly List<Control> _scoopAdvancedRows;
        private bool _scoopAdvancedOpen;
        private readonly EditorSection _portableAppsGroup;
        private readonly TextBox _portableAppsFolder;
        private readonly TextBox _portableAppsFilePrefix;
        private readonly CheckBox _portableAppsAllowOnlineInstaller;
        private readonly EditorSection _sourceForgeGroup;
        private readonly TextBox _sourceForgeProject;
        private readonly TextBox _sourceForgePath;
        private readonly TextBox _sourceForgeFileRegex;
        private readonly TextBox _sourceForgeFolderVersionRegex;
        private readonly AutoConfigCard _sourceForgeAutoCard;
        private readonly FlatButton _sourceForgeChooseFile;
        private readonly EditorSection _websiteGroup;
        private readonly TextBox _websitePageUrl;
        private readonly TextBox _websiteFileRegex;
        private readonly TextBox _websiteAllowedHosts;
        private readonly ComboBox _websiteVersionSource;
        private readonly TextBox _websiteVersionRegex;
        private readonly TextBox _websiteLinkText;
        private readonly TextBox _websiteLinkQueryName;
        private readonly TextBox _websiteLinkQueryValue;
        private readonly TextBox _websiteHrefRegex;
        private readonly TextBox _websiteDownloadFileName;
        private readonly HintLabel _websiteFileRegexHint;
        private readonly HintLabel _websitePreview;
        private readonly FlatButton _websitePicker;
        /// <summary>
        /// Plain int, 0 until assigned, like _websiteFoldStart.
        /// </summary>
        private int _scoopAdvancedStart;
        private readonly List<Control> _websiteVersionRegexRows;
        private bool _websiteVersionRegexShown;
        private readonly HintLabel _websiteSummary;
        private readonly FlatButton _websiteFoldToggle;
        private readonly List<Control> _websiteFoldRows;
        private int _websiteFoldStart;
        private readonly List<Control> _websiteDownloadRows;
        private bool _websiteDetailsOpen;
        private string _websiteDetectionPage;
        private string _websiteState;
        private string _websiteFailureField;
        private CaptionRow _lastCaptionRow;
        private CaptionRow _versionRegexCaption;
        private readonly TextBox _versionRange;
        private readonly ComboBox _githubVersionSource;
        private CaptionRow _githubVersionSourceCaption;
        private CaptionRow _downloadNameRow;
        private StatusToneLabel _downloadNameNote;
        private string _websiteFailureText;
        private bool _reloadingApp;
        private string _websiteDetectedVersion;
        private string _websiteDetectedFile;
        private readonly HintLabel _websiteVersionPreview;
        /// <summary>
        /// Of the namespaces that define Timer, only System.Windows.Forms is imported, so this is
        /// the Windows Forms timer. Its Tick runs on the UI thread, so a handler can touch controls
        /// directly.
        /// </summary>
        private readonly Timer _websiteRuleTimer;
        /// <summary>
        /// The page text and the URL it came from are held as a pair, and both start as null.
        /// </summary>
        private string _websitePageText;
        private string _websitePageTextUrl;
        private VersionRulePreview _websiteRulePreview;
        private readonly TextBox _websiteVersionPageUrl;
        private readonly EditorSection _folderSection;
        private readonly EditorSection _installSection;
        private readonly EditorSection _downloadSection;
        private readonly EditorSection _extraSection;
        /// <summary>
        /// Readonly lists and single controls that belong to the extra-options section. The fields
        /// cannot be reassigned, but the lists can still change.
        /// </summary>
        private readonly List<Control> _extraPasswordRows;
        private readonly List<Control> _extraFolderRows;
        private readonly List<Control> _extraDowngradeRows;
        private readonly Control _extraLineAfterPassword;
        private readonly Control _extraLineAfterFolders;
        private readonly Control _extraLineAfterDowngrade;
        private readonly List<Control> _extraPatchRows;
        private readonly List<Control> _extraBuiltOrder;
        private EditorSection _versionSection;
        private readonly List<Control> _versionBuiltOrder;
        private readonly ComboBox _programPatch;
        private bool _extraOptionsOpen;
        private readonly Label _downloadFileSummary;
        private readonly ComboBox _archivePasswordMode;
        private readonly TextBox _archivePasswordInput;
        private readonly CheckBox _installerExtract;
        private readonly TextBox _createFolders;
        private readonly TextBox _downloadFolder;
        private readonly CheckBox _installerNoVersion;
        private string _purpose;
        private string[] _helperExpectedFiles;
        private string _helperDuplicateChoice;
        private readonly FlatButton _fileHorseAutoFill;
        private readonly AutoConfigCard _fileHorseAutoCard;
        private AggregatorAutoSummary _aggregatorSummary;
        private readonly FlatButton _fileHorseChooseFile;
        private bool _sourceForgeProjectGiven;
        private readonly EditorSection _fileHorseGroup;
        private readonly TextBox _fileHorsePageUrl;
        private readonly TextBox _fileHorseVersionRegex;
        private readonly TextBox _fileHorseOfficialPageUrl;
        private readonly TextBox _fileHorseOfficialHrefRegex;
        private readonly TextBox _fileHorseOfficialAllowedHosts;
        private readonly TextBox _fileHorseDownloadFileName;
        private readonly EditorSection _chocolateyGroup;
        private readonly TextBox _chocolateyPackageId;
        private readonly TextBox _chocolateyPayloadPath;
        private readonly CheckBox _chocolateyPreferCliQuery;
        /// <summary>
        /// Mutable Chocolatey strings, all null until set. The stored and shown install modes are
        /// kept in separate fields.
        /// </summary>
        private string _payloadModeCarried;
        private string _chocolateyStoredInstallMode;
        private string _chocolateyStoredPayloadMode;
        private string _chocolateyStoredPayloadPath;
        private string _chocolateyShownInstallMode;
        private readonly FlatButton _chocolateyChooseFile;
        private ChocolateyAnalysis _chocolateyAnalysis;
        private int _chocolateyAnalysisGeneration;
        private readonly FlatButton _verify;
        private readonly FlatButton _save;
        private readonly FlatButton _cancel;
        private readonly StatusToneLabel _status;
        private readonly Label _saveHint;
        private bool _saveHintShown;
        /* 사용자가 확장 설정 적용을 거절하면 같은 세션에서는 다시 묻지 않습니다. */
        private bool _websiteHelperDeclined;
        private readonly Label _emptyState;
        private readonly EditorSection _websiteHelperGroup;
        private readonly FlatButton _websiteHelperButton;
        /// <summary>
        /// This is a delegate field, not an event, so it can be assigned and invoked directly from
        /// this class. It is null until set.
        /// </summary>
        private EventHandler _websiteHelperOpening;
        /// <summary>
        /// Typed as IDictionary&lt;string, object&gt;, so values read from it need a cast or a type
        /// check.
        /// </summary>
        private IDictionary<string, object> _sourceApp;
        private string _runtimeRoot;
        private bool _layingOut;
        private bool _twoColumns;
        private bool _loadingValues;
        private readonly EditorSection _basicsSection;
        private readonly FlatButton _memoButton;
        private bool _memoEnabled;
        /// <summary>
        /// An Action that is null until assigned, so calling it needs a null check.
        /// </summary>
        private Action _preparationCancel;
        private bool _verifyEnabledBefore;
        private string _cancelToolTipBefore;
        private string _installModeLoadedChoice;
        private string _programPatchUnknown;
        private bool _extractExtraHeld;
        private bool _extractExtraHolding;
        private bool _promoteRowsShown;
        /// <summary>
        /// A mutable string-to-string dictionary, null until created.
        /// </summary>
        private Dictionary<string, string> _websiteExtraFields;
        private bool _websiteHelperShown;
    }
}
