/*
 * Shows every candidate file from a Chocolatey package analysis in a list, labels each one, and
 * preselects one of them. The caller gets a result through Selection, which is set only when Apply
 * accepts a usable row and closes the dialog with OK. The constructor builds the layout and then
 * calls Populate once. Each selection change runs UpdateStatusForSelection, which enables the
 * apply button only for a usable row. Double-click and the apply button (also the AcceptButton)
 * both go through Apply. ChocolateyNotice builds a separate message box from the same analysis,
 * listing the unusable candidates and an optional alternative package.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Themed choice of which file inside a Chocolatey package to use. Selection is set only after
    /// a successful Apply.
    /// </summary>
    internal sealed class ChocolateyPayloadPickerDialog : ThemedDialog
    {
        private readonly ChocolateyAnalysis _analysis;
        private readonly string _currentPath;
        private readonly ListView _list;
        private readonly Label _status;
        private readonly FlatButton _apply;
        private readonly FlatButton _close;

        public ChocolateyPayloadPickerDialog(ChocolateyAnalysis analysis, string currentPath)
        {
            // A null analysis is replaced with a fresh one, so the rest of the dialog can read
            // PackageId, Candidates and ChosenPath without checking the analysis for null.
            _analysis = analysis ?? new ChocolateyAnalysis();
            // Trimmed so IsCurrent compares without surrounding whitespace; an empty result means
            // no file is current.
            _currentPath = (currentPath ?? "").Trim();
            Text = "받을 파일 선택 · Chocolatey 패키지 " + _analysis.PackageId;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(900, 480);
            MinimumSize = Theme.S(640, 360);

            Panel header = new Panel
            {
                Dock = DockStyle.Top, Height = Theme.S(76), Padding = Theme.P(16, 12, 16, 6),
                BackColor = Theme.Background
            };
            Label package = NewLine("패키지: " + _analysis.PackageId +
                (_analysis.Version.Length > 0 ? " " + _analysis.Version : "") +
                (_analysis.Title.Length > 0 ? " · " + _analysis.Title : ""), Theme.Text, Theme.BodyBoldFont);
            Label note = NewLine("패키지 안에 들어 있는 파일만 씁니다 · 설치 스크립트는 실행하지 않음 · 저장 안 함",
                Theme.Muted, Theme.MetaFont);
            package.Top = Theme.S(10); note.Top = Theme.S(38);
            header.Controls.AddRange(new Control[] { package, note });
            header.Resize += delegate
            {
                // Keeps each header label S(16) in from both sides, matching the Left that NewLine
                // gives it.
                foreach (Control ctl in header.Controls) ctl.Width = header.ClientSize.Width - Theme.S(32);
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, BorderStyle = BorderStyle.None, BackColor = Theme.Card,
                ForeColor = Theme.Text, Font = Theme.BodyFont
            };
            Theme.ApplyNativeTheme(_list);
            _list.Columns.Add("판단", Theme.S(96));
            _list.Columns.Add("패키지 안 파일", Theme.S(300));
            _list.Columns.Add("종류", Theme.S(120));
            _list.Columns.Add("아키텍처", Theme.S(88));
            _list.Columns.Add("이유", Theme.S(250));
            _list.SelectedIndexChanged += delegate { UpdateStatusForSelection(); };
            _list.DoubleClick += delegate { Apply(); };

            Surface listSurface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            listSurface.Controls.Add(_list);
            Panel listFrame = new Panel
            {
                Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background
            };
            listFrame.Controls.Add(listSurface);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            _apply = new FlatButton("이 파일로 설정", ButtonVariant.Primary, Glyph.Check);
            _close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _status = new Label
            {
                AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent, UseMnemonic = false
            };
            _apply.Click += delegate { Apply(); };
            footer.Controls.AddRange(new Control[] { _status, _apply, _close });
            footer.Resize += delegate
            {
                int pad = Theme.S(16);
                // Lays out the footer from the right. At scale 1 in a 900 px footer with an 80 px
                // close and a 120 px apply button, close sits at 804 and apply at 676. The status
                // label takes 16 to 660, which is 644 px. Math.Max stops the status width going
                // negative when the footer is very narrow.
                int buttonY = (footer.Height - _apply.Height) / 2;
                _close.Location = new Point(footer.Width - pad - _close.Width, buttonY);
                _apply.Location = new Point(_close.Left - Theme.S(8) - _apply.Width, buttonY);
                _status.SetBounds(pad, 0, Math.Max(0, _apply.Left - pad * 2), footer.Height);
            };

            // WinForms docks the last-added controls first, so header and footer claim the top and
            // bottom before listFrame fills what is left.
            Controls.Add(listFrame);
            Controls.Add(header);
            Controls.Add(footer);
            AcceptButton = _apply; CancelButton = _close;

            // Must run after _list, _status and _apply exist, because it ends with
            // UpdateStatusForSelection, which writes to them.
            Populate();
        }

        public ChocolateyPayloadChoice Selection { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitToWorkingArea();
        }

        private static Label NewLine(string text, Color color, Font font)
        {
            return new Label
            {
                Text = text ?? "", AutoSize = false, AutoEllipsis = true, Left = Theme.S(16),
                Height = Theme.S(24), Width = Theme.S(860), ForeColor = color, Font = font,
                BackColor = Color.Transparent, UseMnemonic = false
            };
        }

        private bool IsCurrent(ChocolateyPayloadChoice c)
        {
            // An empty current path never matches, so no row is labelled current when the caller
            // gave none.
            return _currentPath.Length > 0 && string.Equals(c.Path, _currentPath, StringComparison.OrdinalIgnoreCase);
        }

        private void Populate()
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                // Unusable files are listed too, greyed, so the user sees why they are not offered.
                foreach (ChocolateyPayloadChoice c in _analysis.Candidates)
                {
                    // The label checks current before usable, then recommended. A current file
                    // that is unusable still reads "현재 선택" but is greyed by the next lines.
                    ListViewItem item = new ListViewItem(IsCurrent(c) ? "현재 선택" : !c.Usable ? "쓸 수 없음" : c.Recommended ? "권장" : "가능");
                    item.SubItems.Add(c.Path);
                    item.SubItems.Add(c.KindLabel);
                    item.SubItems.Add(c.ArchitectureLabel);
                    item.SubItems.Add(c.ReasonText);
                    item.Tag = c;
                    if (!c.Usable) item.ForeColor = Theme.DisabledText;
                    else if (c.Recommended) item.Font = Theme.BodyBoldFont;
                    _list.Items.Add(item);
                }
            }
            finally { _list.EndUpdate(); }

            // Preselects the current file, else the engine's chosen path, else the first
            // recommended usable file, else the first usable one.
            ListViewItem pick = Find(c => c.Usable && IsCurrent(c))
                ?? Find(c => c.Usable && string.Equals(c.Path, _analysis.ChosenPath, StringComparison.OrdinalIgnoreCase))
                ?? Find(c => c.Usable && c.Recommended)
                ?? Find(c => c.Usable);
            // When no row is usable nothing is selected. The status then shows only the file
            // count, and apply stays disabled.
            if (pick != null) { pick.Selected = true; pick.Focused = true; pick.EnsureVisible(); }
            UpdateStatusForSelection();
        }

        private ListViewItem Find(Predicate<ChocolateyPayloadChoice> match)
        {
            foreach (ListViewItem item in _list.Items)
            {
                // The cast relies on Populate having set every item's Tag to its choice.
                if (match((ChocolateyPayloadChoice)item.Tag)) return item;
            }
            return null;
        }

        private ChocolateyPayloadChoice SelectedChoice()
        {
            // MultiSelect is off, so at most one item can be selected and the first is the only
            // one.
            return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as ChocolateyPayloadChoice;
        }

        private void UpdateStatusForSelection()
        {
            ChocolateyPayloadChoice c = SelectedChoice();
            if (c == null)
            {
                _status.Text = "파일 " + _list.Items.Count + "개 · 받을 파일을 선택하세요.";
                _apply.Enabled = false;
                return;
            }
            // An unusable row can still be selected to read its reason, but it cannot be applied.
            _apply.Enabled = c.Usable;
            _status.Text = (c.Usable ? "선택: " : "쓸 수 없음: ") + c.Path + (c.ReasonText.Length > 0 ? " · " + c.ReasonText : "");
        }

        private bool Apply()
        {
            ChocolateyPayloadChoice c = SelectedChoice();
            // Checked again because double-click reaches here even when the button is disabled.
            if (c == null || !c.Usable)
            {
                UpdateStatusForSelection();
                return false;
            }
            // Selection is assigned before the dialog closes, so a caller that sees OK always
            // finds a usable choice there.
            Selection = c;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }
    }

    /// <summary>
    /// Tells the user why a Chocolatey package cannot be used as it is (its install script fetches
    /// the real file, or nothing usable is inside), and names a portable package from the same
    /// search when there is one.
    /// </summary>
    internal static class ChocolateyNotice
    {
        public static void Show(IWin32Window owner, ChocolateyAnalysis analysis, string portableAlternative)
        {
            // A null analysis shows no message at all.
            if (analysis == null) return;
            List<string> lines = new List<string>();
            lines.Add(analysis.StatusLine());
            lines.Add("");
            lines.Add("이 프로그램은 Chocolatey 패키지의 설치 스크립트를 실행하지 않고, 패키지(.nupkg) 안에 들어 있는 파일만 씁니다.");
            List<string> blockers = new List<string>();
            foreach (ChocolateyPayloadChoice c in analysis.Candidates)
            {
                // Only unusable candidates are listed; the reason follows a colon only when it is
                // non-empty.
                if (!c.Usable) blockers.Add("· " + c.Path + (c.ReasonText.Length > 0 ? ": " + c.ReasonText : ""));
            }
            if (blockers.Count > 0)
            {
                lines.Add("");
                lines.Add("패키지 안 파일:");
                lines.AddRange(blockers);
            }
            if (!string.IsNullOrEmpty(portableAlternative))
            {
                lines.Add("");
                lines.Add("같은 검색 결과의 '" + portableAlternative + "' 패키지를 확인해 보세요.");
            }
            // Lines are joined with CRLF so the blank separator lines show as empty lines in the
            // message box.
            string text = string.Join("\r\n", lines.ToArray());
            MessageBox.Show(owner, text, "Chocolatey 패키지 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
