/*
 * Drives the editor's auto-configuration features: picking a file inside a Chocolatey package and
 * auto-filling FileHorse or SourceForge settings from a results summary, plus helpers that build
 * the option rows of the settings panel. For Chocolatey, ChooseChocolateyFile either offers a
 * choice from a still-valid stored analysis or raises ChocolateyAnalyzeRequested. Results come
 * back through SetChocolateyAnalysis, and OfferChocolateyChoice then applies the picked file to
 * the form. For aggregators, RaiseAggregatorAutoFill raises AggregatorAutoFillRequested with the
 * page URL, and ApplyAggregatorAutoConfig copies the returned fields into the text boxes.
 * RestoreAggregatorCard then decides whether the stored summary still matches the current inputs
 * and shows or hides the summary cards and choose-file buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
  public sealed partial class AppEditorControl : UserControl {
    /// <summary>
    /// When set, OfferChocolateyChoice calls this instead of showing the picker dialog, and a null
    /// return is treated like a cancelled dialog.
    /// </summary>
    internal Func<ChocolateyAnalysis, ChocolateyPayloadChoice> ChocolateyPickerOverride { get; set; }

    /// <summary>
    /// Returns the stored analysis only while it still fits the form: an app is loaded, the
    /// analysis was stored under the current _loadGeneration, and its PackageId equals the trimmed
    /// package ID box, ignoring case. For example, an analysis for "git" is returned while the box
    /// holds " GIT ". It becomes null once _loadGeneration changes or the ID is edited.
    /// </summary>
    internal ChocolateyAnalysis CurrentChocolateyAnalysis {
      get {
        var result = _chocolateyAnalysis;
        if (result == null || _sourceApp == null || _chocolateyAnalysisGeneration != _loadGeneration) return null;
        if (!string.Equals(result.PackageId, (_chocolateyPackageId.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return null;
        return result;
      }
    }

    /// <summary>
    /// Stamping the current load generation ties the analysis to this load, so
    /// CurrentChocolateyAnalysis ignores it after the generation changes; a null analysis clears
    /// the stored one without touching the status.
    /// </summary>
    internal void SetChocolateyAnalysis(ChocolateyAnalysis analysis) {
      _chocolateyAnalysis = analysis;
      _chocolateyAnalysisGeneration = _loadGeneration;
      if (analysis != null) SetStatus(analysis.StatusLine());
    }

    /// <summary>
    /// An empty package ID only sets a status and focuses the box. A valid stored analysis is
    /// offered straight away. Otherwise the trimmed ID is handed to ChocolateyAnalyzeRequested, and
    /// nothing happens if no handler is attached.
    /// </summary>
    internal void ChooseChocolateyFile() {
      if (_sourceApp == null) return;
      var packageId = (_chocolateyPackageId.Text ?? "").Trim();
      if (packageId.Length == 0) {
        SetStatus("Chocolatey 프로그램 ID를 먼저 입력하세요.");
        if (_chocolateyPackageId.CanFocus) _chocolateyPackageId.Focus();
        return;
      }
      if (CurrentChocolateyAnalysis != null) {
        OfferChocolateyChoice();
        return;
      }
      var handler = ChocolateyAnalyzeRequested;
      if (handler != null) handler(this, new ChocolateyAnalyzeEventArgs { PackageId = packageId });
    }

    /// <summary>
    /// Returns true only when a usable choice was applied. It returns false without any message
    /// when there is no valid analysis. With zero usable candidates it shows the status and a
    /// notice. On a cancelled or unusable choice the status depends on whether the payload path box
    /// is empty, and the box keeps its value.
    /// </summary>
    internal bool OfferChocolateyChoice() {
      var analysis = CurrentChocolateyAnalysis;
      if (analysis == null) return false;
      if (analysis.UsableCandidates.Count == 0) {
        SetStatus(analysis.StatusLine());
        ChocolateyNotice.Show(FindForm(), analysis, "");
        return false;
      }
      ChocolateyPayloadChoice choice;
      if (ChocolateyPickerOverride != null) {
        choice = ChocolateyPickerOverride(analysis);
      } else {
        // Selection is read only when the dialog closes with OK, and the dialog is disposed right
        // after.
        using (var dialog = new ChocolateyPayloadPickerDialog(analysis, _chocolateyPayloadPath.Text)) {
          choice = dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.Selection : null;
        }
      }
      if (choice == null || !choice.Usable) {
        SetStatus(string.IsNullOrWhiteSpace(_chocolateyPayloadPath.Text)
          ? "받을 파일을 아직 고르지 않았습니다 · '후보에서 파일 선택'으로 고르거나 패키지 내부 파일 경로를 직접 입력하세요."
          : "파일 선택을 취소했습니다 · 입력한 값은 그대로입니다.");
        return false;
      }
      ApplyChocolateyChoice(choice);
      return true;
    }

    /// <summary>
    /// Only fills the form (path box and install mode); nothing is saved here, which the status
    /// text also tells the user. It does nothing when no app is loaded.
    /// </summary>
    internal void ApplyChocolateyChoice(ChocolateyPayloadChoice choice) {
      if (choice == null || _sourceApp == null) return;
      _chocolateyPayloadPath.Text = choice.Path;
      SelectChoice(_installMode, choice.InstallMode);
      SetStatus("패키지 내부 파일을 골랐습니다 (저장 전) · " + choice.Path + " · " + choice.KindLabel + " · " + choice.ArchitectureLabel + " · '파일 찾기 테스트'로 확인한 뒤 저장하세요.");
    }

    /// <summary>
    /// True only when the button's parent row and the Chocolatey group are both visible.
    /// </summary>
    internal bool ChocolateyChooseFileVisible {
      get { return _chocolateyChooseFile.Parent != null && _chocolateyChooseFile.Parent.Visible && _chocolateyGroup.Visible; }
    }

    internal string ChocolateyPayloadPathText { get { return (_chocolateyPayloadPath.Text ?? "").Trim(); } }

    /// <summary>
    /// The page URL is always read from the _fileHorsePageUrl box, whatever the provider. Without a
    /// handler or a loaded app nothing happens; an empty URL only sets a status and focuses the
    /// box.
    /// </summary>
    private void RaiseAggregatorAutoFill(string provider) {
      var handler = AggregatorAutoFillRequested;
      if (handler == null || _sourceApp == null) return;
      var pageInput = _fileHorsePageUrl;
      var pageUrl = (pageInput.Text ?? "").Trim();
      if (pageUrl.Length == 0) {
        SetStatus(provider + " 페이지 주소를 먼저 입력하세요.");
        if (pageInput.CanFocus) pageInput.Focus();
        return;
      }
      handler(this, new AggregatorAutoFillEventArgs { Provider = provider, PageUrl = pageUrl, Name = ProgramNameText });
    }

    /// <summary>
    /// Stores the summary, then re-checks it against the app's current SourceType, which can
    /// discard it at once if it no longer matches, before re-laying out the columns.
    /// </summary>
    internal void SetAggregatorAutoConfig(AggregatorAutoSummary summary) {
      _aggregatorSummary = summary;
      RestoreAggregatorCard(EngineData.String(_sourceApp, "SourceType", ""));
      LayoutColumns();
    }

    /// <summary>
    /// Applies nothing when the summary's provider differs from the app's SourceType, ignoring
    /// case. Each listed field is copied trimmed into its text box only when the summary holds a
    /// non-blank value, so missing fields leave existing input alone. The name is filled only when
    /// the name box is empty.
    /// </summary>
    internal void ApplyAggregatorAutoConfig(AggregatorAutoSummary summary) {
      if (summary == null || _sourceApp == null) return;
      var source = EngineData.String(_sourceApp, "SourceType", "");
      if (!string.Equals(source, summary.Provider, StringComparison.OrdinalIgnoreCase)) {
        SetStatus("다운로드 출처가 달라 자동 설정 결과를 적용하지 않았습니다: " + summary.Provider);
        return;
      }
      var targets = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase) {
        { "FileHorsePageUrl", _fileHorsePageUrl },
        { "FileHorseVersionRegex", _fileHorseVersionRegex },
        { "FileHorseOfficialPageUrl", _fileHorseOfficialPageUrl },
        { "FileHorseOfficialHrefRegex", _fileHorseOfficialHrefRegex },
        { "FileHorseOfficialAllowedHosts", _fileHorseOfficialAllowedHosts },
        { "FileHorseDownloadFileName", _fileHorseDownloadFileName },
      };
      string value;
      foreach (var target in targets) {
        if (summary.Fields.TryGetValue(target.Key, out value) && !string.IsNullOrWhiteSpace(value)) target.Value.Text = value.Trim();
      }
      if ((_name.Text ?? "").Trim().Length == 0 && summary.Name.Length > 0) _name.Text = summary.Name;
      if (summary.InstallMode.Length > 0) SelectChoice(_installMode, summary.InstallMode);
      SetAggregatorAutoConfig(summary);
      SetStatus(summary.StatusText(VerifyButtonText));
    }

    /// <summary>
    /// The flag fileHorse holds the match result for either provider. For FileHorse, the summary's
    /// provider must equal the source and its PageUrl must equal the trimmed page box. For
    /// SourceForge, it needs a non-empty SourceForgeProject equal to the ID parsed from the project
    /// box. Any mismatch drops _aggregatorSummary, so a stale summary is not shown again later.
    /// </summary>
    private void RestoreAggregatorCard(string source) {
      var summary = _aggregatorSummary;
      var isFileHorse = string.Equals(source, "FileHorse", StringComparison.OrdinalIgnoreCase);
      var page = isFileHorse ? _fileHorsePageUrl : null;
      var fileHorse = summary != null && page != null && string.Equals(summary.Provider, source, StringComparison.OrdinalIgnoreCase)
        && string.Equals((summary.PageUrl ?? "").Trim(), (page.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
      var isSourceForge = string.Equals(source, "SourceForge", StringComparison.OrdinalIgnoreCase);
      if (isSourceForge) fileHorse = summary != null && summary.IsSourceForge && summary.SourceForgeProject.Length > 0
        && string.Equals(summary.SourceForgeProject, SourceForgeProjectId(_sourceForgeProject.Text), StringComparison.OrdinalIgnoreCase);
      if (!fileHorse) _aggregatorSummary = null;
      _fileHorseAutoCard.SetSummary(fileHorse && isFileHorse ? summary : null);
      _sourceForgeAutoCard.SetSummary(fileHorse && isSourceForge ? summary : null);
      // The FileHorse choose-file row is shown only for a matching summary with candidates. The
      // SourceForge row also shows when the project box yields an ID without any summary: for
      // example, source SourceForge with the box "sourceforge.net/projects/foo" gives "foo", so
      // the row is visible.
      var few = fileHorse && summary.Candidates.Count > 0;
      _fileHorseChooseFile.Parent.Visible = few && isFileHorse;
      _sourceForgeProjectGiven = SourceForgeProjectId(_sourceForgeProject.Text).Length > 0;
      _sourceForgeChooseFile.Parent.Visible = isSourceForge && (few || _sourceForgeProjectGiven);
    }
    internal static string SourceForgeProjectId(string text) {
      var value = (text ?? "").Trim();
      var link = Regex.Match(value, @"sourceforge\.net/(?:projects|p)/([^/?#\s]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
      return (link.Success ? link.Groups[1].Value : value).Trim('/').Trim();
    }
    internal string FileHorseAutoCardText { get { return _fileHorseAutoCard.SummaryText; } }
    internal bool FileHorseAutoCardShown { get { return _fileHorseAutoCard.HasSummary; } }
    internal string SourceForgeAutoCardText { get { return _sourceForgeAutoCard.SummaryText; } }
    internal bool SourceForgeAutoCardShown { get { return _sourceForgeAutoCard.HasSummary; } }
    /// <summary>
    /// Joins the four SourceForge inputs with '|', using an empty string for any null text.
    /// </summary>
    internal string SourceForgeFieldsText {
      get { return (_sourceForgeProject.Text ?? "") + "|" + (_sourceForgePath.Text ?? "") + "|" + (_sourceForgeFolderVersionRegex.Text ?? "") + "|" + (_sourceForgeFileRegex.Text ?? ""); }
    }
    internal void ClickAggregatorAutoFill(string provider) { RaiseAggregatorAutoFill(provider); }

    /// <summary>
    /// Help text is looked up by the caption, and when present it adds a marker and a tooltip on
    /// the button; ApplyWidth runs after the row is added to the parent.
    /// </summary>
    private FlatButton AddManageButton(FlowLayoutPanel parent, string caption, Glyph glyph) {
      var row = new ManageRow {
        Width = Theme.S(430), Height = Theme.S(42), Margin = Theme.P(0, 2, 0, 6), BackColor = Theme.Card
      };
      var button = new FlatButton(caption, ButtonVariant.Secondary, glyph) {
        Height = Theme.S(36), Location = new Point(0, Theme.S(3))
      };
      row.Button = button;
      row.Controls.Add(button);
      var helpText = GetOptionHelpText(caption);
      if (!string.IsNullOrWhiteSpace(helpText)) {
        var marker = CreateHelpLabel(helpText);
        row.Marker = marker; row.Controls.Add(marker);
        _toolTip.SetToolTip(button, helpText);
      }
      parent.Controls.Add(row); row.ApplyWidth(row.Width);
      return button;
    }

    /// <summary>
    /// The help marker sits at x=404, just right of the 396-wide checkbox inside the 430-wide row.
    /// </summary>
    private CheckBox AddCheck(FlowLayoutPanel parent, string caption) {
      var row = new CheckRow {
        Width = Theme.S(430), Height = Theme.S(30), Margin = Theme.P(0, 0, 0, 4), BackColor = Theme.Card
      };
      var check = new CheckBox {
        Text = caption, Location = new Point(Theme.S(0), Theme.S(1)), Width = Theme.S(396), Height = Theme.S(28),
        ForeColor = Theme.Text, Font = Theme.BodyFont, AutoEllipsis = true
      };
      row.Check = check;
      row.Controls.Add(check);
      var helpText = GetOptionHelpText(caption);
      if (!string.IsNullOrWhiteSpace(helpText)) {
        var marker = CreateHelpLabel(helpText);
        marker.Location = new Point(Theme.S(404), Theme.S(3));
        row.Marker = marker; row.Controls.Add(marker);
        _toolTip.SetToolTip(check, helpText);
      }
      parent.Controls.Add(row);
      return check;
    }

    /// <summary>
    /// Adds a caption row above a full-width drop-down list and selects the first item when there
    /// is one.
    /// </summary>
    private ComboBox AddChoice(FlowLayoutPanel parent, string caption, params EditorChoice[] choices) {
      AddCaption(parent, caption);
      var combo = new EditorComboBox { Width = Theme.S(430), DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Font(10.5f), Margin = Theme.P(0, 0, 0, 8) };
      combo.Items.AddRange(choices);
      if (combo.Items.Count > 0) combo.SelectedIndex = 0;
      parent.Controls.Add(combo);
      return combo;
    }

    /// <summary>
    /// Puts the caption, combo and optional marker on one ChoiceRow. The SizeChanged handler
    /// re-applies the row layout whenever the combo resizes, as long as the host has a positive
    /// width.
    /// </summary>
    private ComboBox AddInlineChoice(FlowLayoutPanel parent, string caption, params EditorChoice[] choices) {
      var host = new ChoiceRow {
        Width = Theme.S(430), Margin = Theme.P(0, 4, 0, 8), BackColor = Theme.Card
      };
      var label = new Label {
        Text = caption,
        Location = new Point(0, 0), Font = Theme.Font(9.5f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.Transparent,
        UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft
      };
      var combo = new EditorComboBox {
        DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Font(10.5f), Margin = Padding.Empty
      };
      combo.Items.AddRange(choices);
      if (combo.Items.Count > 0) combo.SelectedIndex = 0;
      host.Caption = label; host.Combo = combo;
      host.Controls.Add(label); host.Controls.Add(combo);
      var helpText = GetOptionHelpText(caption);
      if (!string.IsNullOrWhiteSpace(helpText)) {
        var marker = CreateHelpLabel(helpText);
        host.Marker = marker; host.Controls.Add(marker);
        _toolTip.SetToolTip(label, helpText); _toolTip.SetToolTip(combo, helpText);
      }
      combo.SizeChanged += delegate { if (host.Width > 0) host.ApplyWidth(host.Width); };
      parent.Controls.Add(host); host.ApplyWidth(host.Width);
      return combo;
    }

    /// <summary>
    /// Records the new row in _lastCaptionRow and its marker in _lastCaptionMarker, which is reset
    /// to null when the caption has no help text. helpKey, when given, replaces the caption as the
    /// help lookup key.
    /// </summary>
    private void AddCaption(FlowLayoutPanel parent, string caption, string helpKey = null) {
      var row = new CaptionRow {
        Width = Theme.S(430), Height = Theme.S(26), Margin = Theme.P(0, 2, 0, 0), BackColor = Theme.Card
      };
      _lastCaptionRow = row;
      var label = new Label {
        Text = caption, Location = new Point(Theme.S(0), Theme.S(2)), Width = Theme.S(396), Height = Theme.S(22),
        Font = Theme.Font(9.5f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.Transparent, UseMnemonic = false,
        AutoEllipsis = true
      };
      row.Caption = label;
      row.Controls.Add(label);
      _lastCaptionMarker = null;
      var helpText = GetOptionHelpText(helpKey ?? caption);
      if (!string.IsNullOrWhiteSpace(helpText)) {
        var marker = CreateHelpLabel(helpText);
        marker.Location = new Point(Theme.S(404), Theme.S(1));
        row.Marker = marker; row.Controls.Add(marker);
        _toolTip.SetToolTip(label, helpText);
        _lastCaptionMarker = marker;
      }
      parent.Controls.Add(row);
    }

    private Control CreateHelpLabel(string helpText) {
      return new HelpMarker(_toolTip, helpText) { Size = Theme.S(24, 23) };
    }

    private static ToolTip CreateToolTip() { return UiKit.CreateToolTip(); }

    public string CategoryText { get { return (_category.Text ?? "").Trim(); } }

    /// <summary>
    /// The item list is rebuilt only when it differs, inside BeginUpdate/EndUpdate. The baseline
    /// category is captured once, on the first call after _categoryBaselinePending is set.
    /// </summary>
    public void SetCategoryChoices(IList<string> names, string selected) {
      if (!SameChoices(_category, names)) {
        _category.BeginUpdate();
        _category.Items.Clear();
        if (names != null) foreach (var name in names) _category.Items.Add(new EditorChoice(name, name));
        _category.EndUpdate();
      }
      SelectEditableChoice(_category, selected ?? "");
      if (_categoryBaselinePending) { _baselineCategory = CategoryText; _categoryBaselinePending = false; }
    }

    /// <summary>
    /// Counts a null list as empty. Lists match only when the counts are equal and each item is an
    /// EditorChoice whose Value and display text both equal the name at the same index, compared
    /// case-sensitively.
    /// </summary>
    private static bool SameChoices(ComboBox combo, IList<string> names) {
      var expected = names == null ? 0 : names.Count;
      if (combo.Items.Count != expected) return false;
      for (var i = 0; i < expected; i++) {
        var item = combo.Items[i] as EditorChoice;
        if (item == null || !string.Equals(item.Value, names[i], StringComparison.Ordinal)
          || !string.Equals(item.ToString(), names[i], StringComparison.Ordinal)) return false;
      }
      return true;
    }

    internal Action<string, string> HelpWindowOverride { get; set; }
    internal Control InstallModeHelpMarker { get { return _installModeHelp; } }
    internal string FilePatternHintText { get { return _filePatternHint.Text; } }
    internal string InstallModeChoice { get { return ChoiceValue(_installMode, "Auto"); } }
    internal void ChooseInstallMode(string value) { SelectChoice(_installMode, value); }
    /// <summary>
    /// Looks only two levels deep, at the group's rows and their direct children, and collects the
    /// non-empty Label texts in control order.
    /// </summary>
    internal List<string> ChocolateySectionCaptions() {
      var captions = new List<string>();
      foreach (Control row in _chocolateyGroup.Controls) {
        foreach (Control child in row.Controls) {
          if (child is Label && !string.IsNullOrEmpty(child.Text)) captions.Add(child.Text);
        }
      }
      return captions;
    }

    private void ShowInstallModeHelp() { ShowSharedHelpTopics("install-mode"); }
  }
}
