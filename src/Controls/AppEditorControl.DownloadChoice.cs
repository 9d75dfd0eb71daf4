/*
 * Checks and normalizes item paths typed or picked under an install folder, formats byte sizes,
 * shows the provider-specific editor groups and builds the editor's labelled rows and button rows.
 * It also runs the download-candidate flow. OfferDownloadChoice picks a candidate from the current
 * aggregator summary through a dialog or a test override. For SourceForge it may first raise a
 * file-listing request, whose result comes back through ApplySourceForgeFiles and can reopen the
 * picker. Installer-like picks can branch to an extraction trial (finished in
 * ApplyExtractionTrial) or to moving the program to the installer list. ApplyDownloadChoice writes
 * the final choice into the summary and the text boxes. These paths share _sourceApp,
 * _aggregatorSummary and _purpose.
 */
namespace PortableManager.App.Controls;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

public sealed partial class AppEditorControl : UserControl
{
    /// <summary>
    /// Turns a picked absolute path (fullPath true) or a typed relative path into a path relative
    /// to root. Example: root "C:\Apps\X\" and value "config/settings.ini" give candidate
    /// "C:\Apps\X\config\settings.ini" and return "config\settings.ini". A value such as "..\Y"
    /// resolves to "C:\Apps\Y" and fails the prefix check.
    /// </summary>
    private static string NormalizeRelativeItem(string root, string value, bool fullPath)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0)
            throw new InvalidOperationException("추가할 파일명이나 하위 경로를 입력해주세요. (예: settings.ini, config\\settings.ini)");

        // Trailing separators are removed so the prefix built below ends in exactly one separator;
        // "C:\Apps\X\" plus another separator would never match a resolved path.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string candidate;
        if (fullPath)
            candidate = Path.GetFullPath(text);
        else
        {
            if (Path.IsPathRooted(text))
                throw new InvalidOperationException("직접 입력할 때는 설치 폴더를 기준으로 한 파일명이나 하위 경로를 입력해주세요. (예: settings.ini, config\\settings.ini)");
            candidate = Path.GetFullPath(Path.Combine(normalizedRoot, text.Replace('/', Path.DirectorySeparatorChar)));
        }

        string prefix = normalizedRoot + Path.DirectorySeparatorChar;
        // The comparison ignores case, matching Windows path rules. The separator at the end of
        // the prefix keeps a sibling such as "C:\Apps\X2" from passing as inside "C:\Apps\X".
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("설치 폴더 밖의 항목은 선택할 수 없습니다.");
        string relative = candidate.Substring(prefix.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // An empty remainder means the input resolved to the root itself, for example "." or
        // "sub\..".
        if (relative.Length == 0)
            throw new InvalidOperationException("설치 폴더 자체는 항목으로 지정할 수 없습니다.");
        return relative.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
    }

    // Windows 이름 규칙을 검사하고,
    // 마지막에 실제 Windows 경로 해석 결과가 입력한 이름과 일치하는지 다시 확인한다.
    internal static string NormalizeRelativePathItem(string root, string value, bool fullPath)
    {
        // Stricter than NormalizeRelativeItem. It rejects control characters and checks every name
        // segment against Windows naming rules. It then requires GetFullPath to read back exactly
        // the requested path, so an input that Windows would silently change is refused rather
        // than rewritten. The returned path comes from the resolved path and uses backslash
        // separators.
        var raw = value ?? "";
        if (raw.Trim().Length == 0)
            throw new InvalidOperationException("추가할 파일명이나 하위 경로를 입력해주세요. (예: settings.ini, config\\settings.ini)");
        // The c < ' ' test covers every character below space, including the three listed.
        if (raw.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0 || raw.Any(c => c < ' '))
            throw new InvalidOperationException("이름에 줄바꿈 · 탭 같은 제어 문자가 있어 등록할 수 없습니다.");

        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string candidate;
        if (fullPath)
            candidate = raw;
        else
        {
            // The regex runs after leading spaces are trimmed, so it also catches inputs such as "
            // \foo" or " C:foo" that start with a drive or separator after spaces.
            if (Path.IsPathRooted(raw) || System.Text.RegularExpressions.Regex.IsMatch(raw.TrimStart(' '), @"^(?:[A-Za-z]:|[\\/])"))
                throw new InvalidOperationException("직접 입력할 때는 설치 폴더를 기준으로 한 파일명이나 하위 경로를 입력해주세요. (예: settings.ini, config\\settings.ini)");
            // Plain concatenation rather than Path.Combine: nothing is collapsed before
            // GetFullPath, so the read-back check at the end sees any change Windows makes.
            candidate = normalizedRoot + Path.DirectorySeparatorChar
                      + raw.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        // GetFullPath는 빈 이름을 접고, .. 은 상위 폴더로 움직이며,
        // 점 · 공백 끝 이름은 Windows가 다르게 읽는다.
        // 예외는 내부 표현이 아니라 한국어 원인 메시지로 전달한다.
        string full;
        // A too-long path and every other failure are reported as separate messages, each quoting
        // the raw input.
        try { full = Path.GetFullPath(candidate); }
        catch (PathTooLongException) { throw new InvalidOperationException("경로가 너무 길어 등록할 수 없습니다(Windows 경로 길이 한도): '" + raw + "'"); }
        catch (Exception) { throw new InvalidOperationException("Windows에서 쓸 수 없는 문자가 있어 등록할 수 없습니다: '" + raw + "'"); }

        var prefix = normalizedRoot + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("설치 폴더 밖의 항목은 선택할 수 없습니다.");
        // Only the primary separator is trimmed, because GetFullPath has already turned alternate
        // separators into it.
        var relative = full.Substring(prefix.Length).TrimEnd(Path.DirectorySeparatorChar);
        if (relative.Length == 0)
            throw new InvalidOperationException("설치 폴더 자체는 항목으로 지정할 수 없습니다.");

        // 이름 구간(폴더 · 파일 이름)마다 검사한다 — 전체 경로 선택은 해석된 결과를,
        // 직접 입력은 입력한 그대로를 기준으로 본다.
        var entry = fullPath ? relative : raw.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
        // Example: "config/ settings.ini" becomes entry "config\ settings.ini" with segments
        // "config" and " settings.ini". The leading space is kept. "logs." would fail on its
        // trailing dot.
        foreach (var segment in entry.Split(Path.DirectorySeparatorChar))
        {
            var shown = segment.Trim();                      // 앞뒤 공백을 뺀 표시 형태(검사용)
            // Trimming first also catches padded forms such as " .. " or a segment made only of
            // spaces.
            if (shown.Length == 0 || shown == "." || shown == "..")
                throw new InvalidOperationException("빈 이름이나 '.', '..'(앞뒤 공백 포함)는 등록할 수 없습니다: '" + raw + "'");
            // Windows는 끝이 점 · 공백인 이름을 지원하지 않으므로 거부한다(앞쪽 공백은 의도된 값).
            if (char.IsWhiteSpace(segment[segment.Length - 1]) || segment.EndsWith(".", StringComparison.Ordinal))
                throw new InvalidOperationException("이름 끝의 공백이나 점은 Windows에서 지원하지 않아 등록할 수 없습니다(앞 공백은 그대로 등록됩니다): '" + segment + "'");
            // Windows 파일 이름에 쓸 수 없는 문자를 거부한다.
            if (segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("Windows에서 쓸 수 없는 문자가 있어 등록할 수 없습니다: '" + segment + "'");
            // Device names are matched case-insensitively, with or without an extension.
            // "nul.txt", "COM1" and "lpt³" are rejected. "CONFIG" and "console.log" pass, because
            // the whole stem must be exactly the reserved name.
            if (System.Text.RegularExpressions.Regex.IsMatch(segment, @"^(?i:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[1-9¹²³]|LPT[1-9¹²³])(?:\..*)?$"))
                throw new InvalidOperationException("Windows 예약 이름은 등록할 수 없습니다: '" + segment + "'");
            if (segment.Length > 255)
                throw new InvalidOperationException("이름이 너무 깁니다(한 구간 최대 255자): '" + segment + "'");
            // 환경 변수 이름은 확장되어 실행 시 다른 이름을 본다.
            if (!string.Equals(Environment.ExpandEnvironmentVariables(segment), segment, StringComparison.Ordinal))
                throw new InvalidOperationException("환경 변수(%이름%)로 읽히는 이름은 등록할 수 없습니다(업데이트 때 다른 이름으로 바뀜): '" + segment + "'");
        }

        // 맨 앞 공백은 일반 공백(스페이스)만 허용한다.
        int lead = 0;
        while (lead < entry.Length && entry[lead] == ' ') lead++;
        // The loop skips ordinary spaces. If the next character is still whitespace, such as a
        // no-break space or an ideographic space, the name is refused.
        if (lead < entry.Length && char.IsWhiteSpace(entry[lead]))
            throw new InvalidOperationException("이름 맨 앞에는 일반 공백(스페이스)만 쓸 수 있습니다: '" + raw + "'");
        // 통과시킨 이름이 Windows에서 다른 이름으로 읽히지 않는지 마지막에 확인한다.
        var requested = candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var readBack = full.TrimEnd(Path.DirectorySeparatorChar);
        // Typed input is compared ordinally. Picked full paths ignore case, because the root came
        // from GetFullPath and may differ in case from the picked text. Any difference left here
        // means Windows would read a different name.
        if (!string.Equals(readBack, requested, fullPath ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("Windows가 이 이름을 다른 이름으로 읽기 때문에 등록할 수 없습니다(빈 구간 · '.' · '..' · 이름 끝의 공백이나 점). 정확한 이름을 입력하세요: '" + raw + "'");
        // The result is taken from the resolved path, not from raw.
        return relative;
    }

    /// <summary>
    /// Returns 0 for a null dictionary, a missing key, a null value or text that does not parse as
    /// a whole long. The value goes through Convert.ToString, so a boxed int, a long or a numeric
    /// string all work, while "1.5" gives 0.
    /// </summary>
    private static long ReadInt64(IDictionary<string, object> data, string key)
    {
        if (data == null || !data.TryGetValue(key, out var value) || value == null)
            return 0;
        if (!long.TryParse(Convert.ToString(value), out long number))
            return 0;
        return number;
    }

    /// <summary>
    /// Uses 1024-based units with at most two decimals and no trailing zeros. Examples: 1536 gives
    /// "1.5 KB", 1073741824 gives "1 GB", 1023 gives "1023 B", and 0 or any negative value gives
    /// "-".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "-";
        if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB";
        if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0.##") + " MB";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.##") + " KB";
        return bytes + " B";
    }

    /// <summary>
    /// A blank source counts as GitHub. GitHub shows its own group, the files group, the asset
    /// picker and the version-rule controls. Each other provider shows only its own groups, and an
    /// unknown name hides all of them. The version-rule controls are checked for null before use.
    /// _websiteHelperShown records whether the Website helper is visible.
    /// </summary>
    private void UpdateProviderGroupVisibility(string source)
    {
        var provider = (source ?? "").Trim();
        bool isGitHub = provider.Length == 0 || provider.Equals("GitHub", StringComparison.OrdinalIgnoreCase);
        _githubGroup.Visible = isGitHub;
        _filesGroup.Visible = isGitHub;
        _wingetGroup.Visible = provider.Equals("WinGet", StringComparison.OrdinalIgnoreCase);
        _scoopGroup.Visible = provider.Equals("Scoop", StringComparison.OrdinalIgnoreCase);
        _portableAppsGroup.Visible = provider.Equals("PortableApps", StringComparison.OrdinalIgnoreCase);
        _sourceForgeGroup.Visible = provider.Equals("SourceForge", StringComparison.OrdinalIgnoreCase);
        bool isWebsiteProvider = provider.Equals("Website", StringComparison.OrdinalIgnoreCase);
        _websiteGroup.Visible = isWebsiteProvider;
        _websiteHelperGroup.Visible = isWebsiteProvider;
        _websiteHelperShown = isWebsiteProvider;
        _fileHorseGroup.Visible = provider.Equals("FileHorse", StringComparison.OrdinalIgnoreCase);
        _chocolateyGroup.Visible = provider.Equals("Chocolatey", StringComparison.OrdinalIgnoreCase);
        _githubAssetPicker.Visible = isGitHub;
        if (_versionRegex != null) _versionRegex.Visible = isGitHub;
        if (_versionRegexCaption != null) _versionRegexCaption.Visible = isGitHub;
        if (_githubVersionSource != null) _githubVersionSource.Visible = isGitHub;
        if (_githubVersionSourceCaption != null) _githubVersionSourceCaption.Visible = isGitHub;
        // 버전 칸들을 만들 때의 순서로 되돌린다(이미 그 자리면 건드리지 않음).
        if (_versionSection != null)
            for (int i = 0; i < _versionBuiltOrder.Count; i++)
                if (_versionSection.Controls.GetChildIndex(_versionBuiltOrder[i]) != i)
                    _versionSection.Controls.SetChildIndex(_versionBuiltOrder[i], i);
    }

    /// <summary>
    /// Reads the source type from _sourceApp, not from the UI, and uses the same blank-or-GitHub
    /// rule as UpdateProviderGroupVisibility.
    /// </summary>
    internal bool VersionRegexRowWanted
    {
        get
        {
            // GitHub 출처(또는 출처 미지정)에서만 버전 읽기 규칙 칸을 보여 준다.
            var provider = EngineData.String(_sourceApp, "SourceType", "").Trim();
            return provider.Length == 0 || provider.Equals("GitHub", StringComparison.OrdinalIgnoreCase);
        }
    }

    // 공식 페이지의 공개 암호는 Website 출처에서만 쓸 수 있으므로 그 출처에서만 선택지로 보여 준다.
    // 이미 저장된 값이 "Page"이면 다른 출처에서도 선택지를 남겨 값을 보존한다.
    private void SelectArchivePasswordChoice(string value)
    {
        if (_archivePasswordMode == null) return;
        var isWebsite = string.Equals(EngineData.String(_sourceApp, "SourceType", "").Trim(), "Website", StringComparison.OrdinalIgnoreCase);
        // Removing from the end keeps RemoveAt from skipping items. Removing every "Page" entry
        // before adding at most one means repeated calls never add a duplicate.
        for (int i = _archivePasswordMode.Items.Count - 1; i >= 0; i--)
        {
            var c = _archivePasswordMode.Items[i] as EditorChoice;
            if (c != null && c.Value == "Page") _archivePasswordMode.Items.RemoveAt(i);
        }
        // The entry goes at index 1, or at 0 when the list is empty. Outside Website it gets a
        // label warning that the value cannot be read there.
        if (isWebsite || string.Equals(value ?? "", "Page", StringComparison.Ordinal))
            _archivePasswordMode.Items.Insert(Math.Min(1, _archivePasswordMode.Items.Count), new EditorChoice("Page", isWebsite ? PagePasswordLabel : "공식 페이지의 공개 암호 사용 (Website 출처에서만 · 이 출처에서는 읽지 못함)"));
        SelectChoice(_archivePasswordMode, value ?? "");
    }

    internal System.Collections.Generic.List<string> ArchivePasswordChoiceLabels
    {
        // Builds a new list of each item's string conversion, in list order.
        get { var list = new System.Collections.Generic.List<string>(); foreach (var item in _archivePasswordMode.Items) list.Add(Convert.ToString(item)); return list; }
    }


    /// <summary>
    /// Returns the field that identifies the package or page for each provider; the source name is
    /// matched without regard to case. Scoop joins bucket and manifest with '/', so two empty
    /// fields give "/" rather than "". A null or unknown source gives "".
    /// </summary>
    private static string ProviderId(IDictionary<string, object> app, string source)
    {
        switch ((source ?? "").ToLowerInvariant())
        {
            case "github": return EngineData.String(app, "Repo", "");
            case "winget": return EngineData.String(app, "WinGetPackageId", "");
            case "scoop": return EngineData.String(app, "ScoopBucket", "") + "/" + EngineData.String(app, "ScoopManifest", "");
            case "portableapps": return EngineData.String(app, "PortableAppsFolder", "");
            case "sourceforge": return EngineData.String(app, "SourceForgeProject", "");
            case "website": return EngineData.String(app, "WebsitePageUrl", "");
            case "filehorse": return EngineData.String(app, "FileHorsePageUrl", "");
            case "chocolatey": return EngineData.String(app, "ChocolateyPackageId", "");
            default: return "";
        }
    }

    private static EditorSection AddSection(FlowLayoutPanel column, string title, Glyph glyph)
    {
        var section = new EditorSection(title, glyph);
        column.Controls.Add(section);
        return section;
    }

    /// <summary>
    /// Adds a caption and then a muted label; AutoEllipsis cuts off long values visibly instead of
    /// wrapping them.
    /// </summary>
    private Label AddReadOnlyValue(FlowLayoutPanel parent, string caption)
    {
        AddCaption(parent, caption);
        var label = new Label
        {
            Width = Theme.S(430),
            Height = Theme.S(26),
            ForeColor = Theme.Muted,
            Font = Theme.BodyFont,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Margin = Theme.P(0, 0, 0, 6)
        };
        parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// The caption is added first, so it appears directly above the box in the flow panel. helpKey
    /// is passed on to AddCaption.
    /// </summary>
    private TextBox AddText(FlowLayoutPanel parent, string caption, string helpKey = null)
    {
        AddCaption(parent, caption, helpKey);
        var box = new TextBox { Width = Theme.S(430), Font = Theme.Font(10.5f), BorderStyle = BorderStyle.FixedSingle, Margin = Theme.P(0, 0, 0, 8) };
        parent.Controls.Add(box);
        return box;
    }

    private TextBox AddMultiline(FlowLayoutPanel parent, string caption)
    {
        AddCaption(parent, caption);
        // 높이는 약 세 줄에 맞춘다.
        var box = new TextBox { Width = Theme.S(430), Height = Theme.S(66), Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Font = Theme.Font(10.5f), BorderStyle = BorderStyle.FixedSingle, Margin = Theme.P(0, 0, 0, 6) };
        parent.Controls.Add(box);
        return box;
    }

    private HintLabel AddHint(FlowLayoutPanel parent, string text)
    {
        // 참고 글이 아래 칸과 겹치지 않도록 글의 실제 높이만큼 칸 높이를 맞춘다.
        var hint = new HintLabel
        {
            Text = text ?? "",
            Width = Theme.S(430),
            ForeColor = Theme.Muted,
            Font = Theme.MetaFont,
            BackColor = Color.Transparent,
            UseMnemonic = false,       // '&'는 Alt 표시자가 아니라 글자 그대로
            Margin = Theme.P(0, 0, 0, 6)
        };
        parent.Controls.Add(hint);
        // FitHeight is called after the hint has joined its parent.
        hint.FitHeight();
        return hint;
    }

    /// <summary>
    /// Every button gets the same height and right and bottom margins, overriding any margin the
    /// caller set. The row wraps and sizes itself to its buttons.
    /// </summary>
    private void AddButtonRow(FlowLayoutPanel parent, params FlatButton[] buttons)
    {
        var row = new ButtonRow
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Card,
            Margin = Theme.P(0, 0, 0, 8),
            Padding = Padding.Empty
        };
        foreach (var button in buttons)
        {
            button.Height = Theme.S(34);
            button.Margin = new Padding(0, 0, Theme.S(8), Theme.S(4));
            row.Controls.Add(button);
        }
        parent.Controls.Add(row);
    }

    /// <summary>
    /// The provider name is inserted into the tooltip and passed to RaiseAggregatorAutoFill when
    /// the button is clicked.
    /// </summary>
    private FlatButton AddAutoFillButton(EditorSection section, string provider)
    {
        var button = new FlatButton("페이지 주소로 자동 설정", ButtonVariant.Secondary, Glyph.Search);
        _toolTip.SetToolTip(button, provider + " 페이지와 공식 사이트를 분석해 '버전 읽기 규칙' · '공식 다운로드 페이지' · '공식 다운로드 링크 규칙' · '공식 다운로드 허용 호스트'를 채우고, 필요하면 '저장할 파일 이름'과 설치 방식도 바꿉니다. (온라인 확인 · 저장 안 함 · 사이트가 자동 조회를 막으면 우회하지 않음)");
        button.Click += (s, e) => RaiseAggregatorAutoFill(provider);
        AddButtonRow(section, button);
        return button;
    }

    private AutoConfigCard AddAutoConfigCard(EditorSection section)
    {
        var card = new AutoConfigCard { Width = Theme.S(430), Margin = Theme.P(0, 2, 0, 8), BackColor = Theme.Card };
        section.Controls.Add(card);
        return card;
    }

    private FlatButton AddChooseFileButton(EditorSection section)
    {
        // 처음 만들 때는 버튼 줄을 숨긴다.
        var choose = new FlatButton("후보에서 파일 선택", ButtonVariant.Secondary, Glyph.Download);
        _toolTip.SetToolTip(choose, "공식 다운로드 페이지의 파일 후보(설치 파일 · 휴대용 · 다른 버전 · 모바일용 등)를 판단 이유와 함께 보여 줍니다. 고른 파일로 '공식 다운로드 링크 규칙'과 '공식 다운로드 허용 호스트'(필요하면 '공식 다운로드 페이지')를 채웁니다. (저장 안 함)");
        choose.Click += (s, e) => OfferDownloadChoice();
        AddButtonRow(section, choose);
        // choose.Parent is the ButtonRow made by AddButtonRow, so this hides the whole row.
        // ChooseFileButtonVisible reads the same parent flag.
        choose.Parent.Visible = false;
        return choose;
    }

    // 테스트에서 후보 선택 대화창 대신 선택을 돌려줄 자리 — 비어 있으면 대화창을 연다.
    internal Func<AggregatorAutoSummary, DownloadChoice> DownloadPickerOverride { get; set; }

    /// <summary>
    /// Returns true only when a choice has been applied. For SourceForge, if the summary is missing
    /// or belongs to a project other than the one typed now, it asks for the file list instead and
    /// returns false. ApplySourceForgeFiles can call back into this method.
    /// </summary>
    internal bool OfferDownloadChoice()
    {
        if (_sourceApp == null) return false;
        var summary = _aggregatorSummary;
        if (IsSourceForgeSource)
        {
            if (summary == null || !summary.IsSourceForge || !string.Equals(summary.SourceForgeProject, SourceForgeProjectId(_sourceForgeProject.Text), StringComparison.OrdinalIgnoreCase))
                return RequestSourceForgeFiles();
        }
        if (summary == null || summary.Candidates.Count == 0) return false;

        DownloadChoice choice;
        // The loop runs again only when the installer question answers "Other", which reopens the
        // picker so a different candidate can be chosen.
        do
        {
            if (DownloadPickerOverride != null)
                choice = DownloadPickerOverride(summary);
            else
            using (var picker = new DownloadCandidatePickerDialog(summary))
                choice = picker.ShowDialog(FindForm()) == DialogResult.OK ? picker.Selection : null;
            if (choice == null)
            {
                // A warning appears only when the summary still needs a choice and has no file
                // name; otherwise cancelling is silent.
                if (summary.NeedsChoice && summary.FileName.Length == 0)
                    SetStatus(summary.IsSourceForge
                        ? "받을 파일을 아직 고르지 않았습니다 · '후보에서 파일 선택'으로 고르거나 다운로드 파일 규칙을 직접 입력하세요."
                        : "받을 파일을 아직 고르지 않았습니다 · '후보에서 파일 선택'으로 고르거나 '공식 다운로드 링크 규칙'을 직접 입력하세요.");
                return false;
            }
            // Asked only for SourceForge summaries with no purpose set. "Extract" hands off to the
            // extraction trial and returns false. A successful "DownloadOnly" falls through to
            // apply the choice. Any other answer, including a null from the override (read as ""),
            // stops with nothing changed.
            if (summary.IsSourceForge && _purpose.Length == 0 && IsInstallerLike(choice))
            {
                var installerChoice = InstallerChoiceOverride != null
                    ? (InstallerChoiceOverride(choice) ?? "")
                    : InstallerChoiceDialog.Ask(FindForm(), choice.FileName, choice.KindLabel, AllowPurposeChange);
                if (installerChoice == "Other") continue;
                if (installerChoice == "Extract") return RaiseExtractionTrial(choice);
                if (installerChoice != "DownloadOnly" || !MoveToInstallerList())
                {
                    if (installerChoice != "DownloadOnly")
                        SetStatus("설치 파일 처리 방법을 고르지 않았습니다 · 바꾼 설정이 없습니다.");
                    return false;
                }
            }
            break;
        } while (true);
        ApplyDownloadChoice(choice);
        return true;
    }

    private bool IsSourceForgeSource
    {
        get { return _sourceApp != null && string.Equals(EngineData.String(_sourceApp, "SourceType", ""), "SourceForge", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Compares Kind, ignoring case, against three values. A null choice is never installer-like.
    /// </summary>
    internal static bool IsInstallerLike(DownloadChoice choice)
    {
        if (choice == null) return false;
        return string.Equals(choice.Kind, "Installer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(choice.Kind, "Msi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(choice.Kind, "Paf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false in every branch: even when the event is raised, nothing has been applied yet.
    /// The handler is copied to a local before the null test and the call.
    /// </summary>
    private bool RequestSourceForgeFiles()
    {
        var project = SourceForgeProjectId(_sourceForgeProject.Text);
        if (project.Length == 0)
        {
            SetStatus("SourceForge 프로젝트 주소 또는 ID를 먼저 입력하세요.");
            if (_sourceForgeProject.CanFocus) _sourceForgeProject.Focus();
            return false;
        }
        var handler = SourceForgeFilesRequested;
        if (handler == null)
        {
            SetStatus("이 화면에서는 SourceForge 파일 목록을 읽을 수 없습니다 · 다운로드 파일 규칙을 직접 입력하세요.");
            return false;
        }
        handler(this, new SourceForgeFilesEventArgs { Project = project, Name = ProgramNameText });
        return false;
    }

    /// <summary>
    /// Ignores results that do not fit the current state. A project mismatch only sets a status. If
    /// the chosen file is installer-like and no purpose is set, the summary's chosen file is
    /// cleared so the user must decide, which also forces the picker at the end.
    /// </summary>
    internal void ApplySourceForgeFiles(AggregatorAutoSummary summary)
    {
        if (summary == null || _sourceApp == null || !IsSourceForgeSource || !summary.IsSourceForge) return;
        if (!string.Equals(summary.SourceForgeProject, SourceForgeProjectId(_sourceForgeProject.Text), StringComparison.OrdinalIgnoreCase))
        { SetStatus("SourceForge 프로젝트가 바뀌어 이전 파일 분석 결과를 적용하지 않았습니다: " + summary.SourceForgeProject); return; }
        var choice = summary.Chosen;
        var openInstaller = choice != null && _purpose.Length == 0 && IsInstallerLike(choice);
        if (openInstaller)
        {
            summary.FileName = "";
            summary.DownloadUrl = "";
            summary.Decision = "Choose";
            summary.Complete = false;
            summary.Fields["SourceForgeFileRegex"] = "";
        }

        string value;
        if (summary.Fields.TryGetValue("SourceForgePath", out value))
            _sourceForgePath.Text = value ?? "";
        if (summary.Fields.TryGetValue("SourceForgeFolderVersionRegex", out value))
            _sourceForgeFolderVersionRegex.Text = value ?? "";
        // The file-rule box is overwritten only by a non-blank value, so a rule already typed
        // survives when the analysis gives none.
        if (summary.Fields.TryGetValue("SourceForgeFileRegex", out value) && !string.IsNullOrWhiteSpace(value))
            _sourceForgeFileRegex.Text = value.Trim();
        SetAggregatorAutoConfig(summary);
        SetStatus(summary.StatusText(VerifyButtonText));
        if (summary.Candidates.Count == 0)
        {
            // Overrides the status set just above when there are no candidates, and skips the
            // picker.
            SetStatus("SourceForge 프로젝트에서 받을 파일 후보를 찾지 못했습니다 · " + (summary.Reason.Length > 0 ? summary.Reason : "하위 경로와 다운로드 파일 규칙을 입력하세요."));
            return;
        }
        // Reopens the picker when the summary needs a choice, when an installer pick was cleared
        // above, or when the file-rule box is still empty.
        if (summary.NeedsChoice || openInstaller || (_sourceForgeFileRegex.Text ?? "").Trim().Length == 0)
            OfferDownloadChoice();
    }

    /// <summary>
    /// Returns true only after the user confirms, the purpose is set to "Installer" and
    /// PurposeChanged has been raised. When purpose changes are not allowed, it refuses before
    /// asking.
    /// </summary>
    private bool MoveToInstallerList()
    {
        if (!AllowPurposeChange)
        {
            SetStatus("이미 등록된 프로그램의 목록은 바꾸지 않습니다 · 설치 파일만 받으려면 '프로그램 추가'에서 설치판 다운로드로 새로 등록하세요.");
            return false;
        }
        var confirmed = InstallerListConfirmOverride != null
            ? InstallerListConfirmOverride()
            : MessageBox.Show(FindForm(), "이 프로그램을 '설치판 다운로드' 목록으로 옮겨 등록할까요?\r\n\r\n설치판 다운로드는 버전을 확인하고 설치 파일을 '다운로드 저장 폴더'에 저장만 합니다. 받은 설치 파일은 실행하거나 풀지 않으며 설치 폴더도 쓰지 않습니다. '프로그램 추가'를 누르기 전까지는 저장되지 않습니다.",
                "파일만 다운로드", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        if (!confirmed)
        {
            SetStatus("목록을 바꾸지 않았습니다 · 바꾼 설정이 없습니다.");
            return false;
        }
        SetPurpose("Installer");
        var handler = PurposeChanged;
        if (handler != null) handler(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// When set, replaces the yes/no message box in MoveToInstallerList; its result is the answer.
    /// </summary>
    internal Func<bool> InstallerListConfirmOverride { get; set; }

    /// <summary>
    /// The event arguments capture the source type and program name now. The handler is re-read
    /// inside the callback passed to ContinueAfterSwitch, so it uses whatever is subscribed when
    /// the callback runs. Returns false because no setting has changed yet.
    /// </summary>
    private bool RaiseExtractionTrial(DownloadChoice choice)
    {
        if (ExtractionTrialRequested == null)
        {
            SetStatus("이 화면에서는 EXE 추출 시도를 할 수 없습니다.");
            return false;
        }
        var args = new ExtractionTrialEventArgs
        {
            Choice = choice,
            SourceType = EngineData.String(_sourceApp, "SourceType", ""),
            ProductName = ProgramNameText
        };
        SetStatus("EXE 추출 시도를 준비합니다: " + choice.FileName);
        ContinueAfterSwitch(() => { var handler = ExtractionTrialRequested; if (handler != null) handler(this, args); });
        return false;
    }

    internal bool ApplyExtractionTrial(DownloadChoice choice, ExtractionTrialResult trial)
    {
        if (_sourceApp == null || choice == null) return false;
        if (trial == null)
        {
            SetStatus("EXE 추출 시험 결과가 없습니다 · 바꾼 설정이 없습니다.");
            return false;
        }
        var notes = trial.Notes.Count > 0 ? " · " + string.Join(" ", trial.Notes.ToArray()) : "";
        // An unusable trial only reports its label, detail and notes; no setting changes.
        if (!trial.Usable)
        {
            SetStatus("EXE 추출 시험 결과: " + trial.Label + " - " + trial.Detail + " 휴대용으로 설정하지 않았습니다 (바꾼 설정 없음) · 다른 파일을 고르거나 '파일만 다운로드'를 고르세요." + notes);
            return false;
        }
        ApplyDownloadChoice(choice);
        // lessmsi takes precedence over innounp, and the archive mode is used when neither is set.
        SelectChoice(_installMode, trial.UseLessmsi ? InstallModeLessmsi : trial.UseInnounp ? InstallModeInnounp : InstallModeArchive);
        _installerExtract.Checked = true;
        // This only ever turns the option on; a trial without MoveDirUp leaves the current state.
        if (trial.MoveDirUp) _moveDirUp.Checked = true;
        var expected = trial.ExpectedFile.Length > 0 ? trial.ExpectedFile : "";
        // Holds one expected file name, or null when the trial names none.
        _helperExpectedFiles = expected.Length > 0 ? new[] { expected } : null;
        SetStatus("EXE 추출 시험: " + trial.Label + " · " + trial.Detail
            + " 설치 방식을 '" + InstallModeLabelOf(ChoiceValue(_installMode, "Auto"))
            + "'(으)로 정하고 '압축해제시 추가 동작'을 켰습니다 (저장 전 · 설치 프로그램은 실행하지 않음) · '파일 찾기 테스트'로 확인한 뒤 저장하세요." + notes);
        return true;
    }

    /// <summary>
    /// Both branches call summary.ApplyChoice first. SourceForge copies the path and folder-version
    /// fields when present and always sets the file rule. Every other provider writes into the
    /// FileHorse official-page boxes. The page URL changes only when the choice has one, while the
    /// link rule and allowed hosts are always overwritten.
    /// </summary>
    internal void ApplyDownloadChoice(DownloadChoice choice)
    {
        var summary = _aggregatorSummary;
        if (summary == null || choice == null || _sourceApp == null) return;
        if (summary.IsSourceForge)
        {
            summary.ApplyChoice(choice);
            string sourceValue;
            if (summary.Fields.TryGetValue("SourceForgePath", out sourceValue))
                _sourceForgePath.Text = sourceValue ?? "";
            if (summary.Fields.TryGetValue("SourceForgeFolderVersionRegex", out sourceValue))
                _sourceForgeFolderVersionRegex.Text = sourceValue ?? "";
            // 다운로드 파일 규칙 칸을 선택한 파일의 규칙으로 맞춘다.
            _sourceForgeFileRegex.Text = choice.SourceForgeFileRegex;
            SetAggregatorAutoConfig(summary);
            SetStatus("선택한 파일로 설정했습니다 (저장 전) · " + choice.FileName + " · '파일 찾기 테스트'로 확인한 뒤 저장하세요.");
            return;
        }

        summary.ApplyChoice(choice);
        if (choice.OfficialPageUrl.Length > 0) _fileHorseOfficialPageUrl.Text = choice.OfficialPageUrl;
        _fileHorseOfficialHrefRegex.Text = choice.HrefRule;
        _fileHorseOfficialAllowedHosts.Text = choice.AllowedHosts;
        SetAggregatorAutoConfig(summary);
        SetStatus("선택한 파일로 설정했습니다 (저장 전) · " + choice.FileName + " · '파일 찾기 테스트'로 확인한 뒤 저장하세요.");
    }

    internal bool ChooseFileButtonVisible(string provider)
    {
        // "SourceForge" selects its own button; any other provider name selects the FileHorse
        // button. Visibility is the parent row's flag.
        FlatButton button = string.Equals(provider, "SourceForge", StringComparison.OrdinalIgnoreCase) ? _sourceForgeChooseFile : _fileHorseChooseFile;
        return button.Parent != null && button.Parent.Visible;
    }

    internal AggregatorAutoSummary CurrentAggregatorSummary { get { return _aggregatorSummary; } }

    /// <summary>
    /// Unlike AddChooseFileButton, this row is left visible when created. A click runs
    /// ChooseChocolateyFile.
    /// </summary>
    private FlatButton AddChocolateyChooseButton(EditorSection section)
    {
        var choose = new FlatButton("후보에서 파일 선택", ButtonVariant.Secondary, Glyph.Download);
        _toolTip.SetToolTip(choose, "Chocolatey 패키지(.nupkg)를 한 번 받아 안의 프로그램 파일을 경로 · 종류 · 아키텍처 · 이유와 함께 보여줍니다. 고른 파일로 '패키지 내부 파일 경로'와 설치 방식을 채웁니다. 설치 스크립트는 실행하지 않습니다. (저장 안 함)");
        choose.Click += (s, e) => ChooseChocolateyFile();
        AddButtonRow(section, choose);
        return choose;
    }
}
