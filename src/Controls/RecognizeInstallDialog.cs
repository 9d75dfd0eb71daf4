/*
 * Turns the engine's folder scan into a confirmation dialog in which the user picks a program's
 * executable and version. RecognizeScan.From copies the engine's loosely typed dictionary into
 * typed rows, using defaults for missing keys, and Refusal decides whether the scan may be saved
 * at all. The dialog lists every candidate and preselects one only when exactly one readable
 * non-tool file exists and nothing is refused. It copies the selected file's read version into an
 * editable box and enables confirm only for a readable selection with a usable version. Accept
 * records whether the version came from the file or was typed, while LayoutTexts resizes the
 * header and bottom band to their wrapped text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Scan result returned by the Engine's RecognizeFolder action. The Engine reads every file; the
    /// form only shows what was read (no file is ever opened or executed by the UI process).
    /// </summary>
    internal sealed class RecognizeCandidate
    {
        public string RelativePath = "";
        public string FileDescription = "";
        public string ProductName = "";
        public string FileVersion = "";
        public string ProductVersion = "";
        /// <summary>
        /// Version is the value the dialog offers for this file; Field names the version field it
        /// came from, and the dialog labels any value other than FileVersion as the product
        /// version.
        /// </summary>
        public string Version = "";
        public string Field = "";
        public bool Readable;
        public string Error = "";
        /// <summary>
        /// Set by From only when the engine's Kind is exactly "Tool" (ordinal comparison).
        /// </summary>
        public bool IsTool;
        public string Hint = "";
        public long Length;
    }

    internal sealed class RecognizeScan
    {
        public string Root = "";
        /// <summary>Missing, Empty or Unreadable when the folder cannot be used.</summary>
        public string FolderState = "";
        public int FileCount;
        public bool Truncated;
        public List<string> Unreadable = new List<string>();
        public List<RecognizeCandidate> Candidates = new List<RecognizeCandidate>();
        public string CurrentVersion = "";
        public bool ManagerRecord;

        /// <summary>
        /// Null input yields an empty scan, whose Refusal reports that no executable was found.
        /// Null entries in Unreadable and non-dictionary entries in Candidates are skipped.
        /// </summary>
        public static RecognizeScan From(IDictionary<string, object> data)
        {
            var scan = new RecognizeScan();
            if (data == null) return scan;
            scan.Root = EngineData.String(data, "Root", "");
            scan.FolderState = EngineData.String(data, "FolderState", "");
            scan.FileCount = EngineData.Int32(data, "FileCount", 0);
            scan.Truncated = EngineData.Boolean(data, "Truncated", false);
            scan.CurrentVersion = EngineData.String(data, "CurrentVersion", "");
            scan.ManagerRecord = EngineData.Boolean(data, "ManagerRecord", false);
            var unreadable = EngineData.List(data, "Unreadable");
            if (unreadable != null)
                foreach (object item in unreadable) if (item != null) scan.Unreadable.Add(Convert.ToString(item));
            var candidates = EngineData.List(data, "Candidates");
            if (candidates != null)
                foreach (object item in candidates)
                {
                    var r = item as IDictionary<string, object>;
                    if (r == null) continue;
                    scan.Candidates.Add(new RecognizeCandidate
                    {
                        RelativePath = EngineData.String(r, "RelativePath", ""),
                        FileDescription = EngineData.String(r, "FileDescription", ""),
                        ProductName = EngineData.String(r, "ProductName", ""),
                        FileVersion = EngineData.String(r, "FileVersion", ""),
                        ProductVersion = EngineData.String(r, "ProductVersion", ""),
                        Version = EngineData.String(r, "Version", ""),
                        Field = EngineData.String(r, "Field", ""),
                        Readable = EngineData.Boolean(r, "Readable", false),
                        Error = EngineData.String(r, "Error", ""),
                        IsTool = string.Equals(EngineData.String(r, "Kind", ""), "Tool", StringComparison.Ordinal),
                        Hint = EngineData.String(r, "Hint", ""),
                        Length = EngineData.Int64(r, "Length", 0L)
                    });
                }
            return scan;
        }

        /// <summary>Empty string means the scan may be saved as a normal recognized install.</summary>
        public string Refusal()
        {
            // Checks run in a fixed order: an existing manager record, then the folder state, then
            // whether at least one candidate is readable. Readable tool files count here, so a
            // folder holding only a readable tool passes even though nothing is preselected.
            // Example: two candidates that are both unreadable give the "could not read any
            // executable" message, and zero candidates give the "no .exe" message.
            if (ManagerRecord)
                return "이 프로그램은 이 관리자가 설치한 기록이 있어 기존 폴더 인식으로 바꾸지 않습니다(설치 기록과 파일은 그대로).";
            if (FolderState == "Missing") return "설치 폴더가 없습니다. 정상 설치로 보지 않습니다.";
            if (FolderState == "Empty") return "설치 폴더가 비어 있습니다. 정상 설치로 보지 않습니다.";
            if (FolderState == "Unreadable") return "설치 폴더를 읽지 못했습니다. 정상 설치로 보지 않습니다.";
            bool anyReadable = false;
            foreach (RecognizeCandidate candidate in Candidates)
                if (candidate.Readable) { anyReadable = true; break; }
            if (!anyReadable)
                return Candidates.Count > 0
                    ? "설치 폴더의 실행 파일을 하나도 읽지 못했습니다. 정상 설치로 보지 않습니다."
                    : "설치 폴더에 실행 파일(.exe)이 없습니다. 정상 설치로 보지 않습니다.";
            return "";
        }
    }

    /// <summary>The install detail the user confirmed.</summary>
    internal sealed class RecognizeChoice
    {
        public string ExePath = "";
        public string Version = "";
        public string Source = "";
        public string Field = "";                    // FileVersion or ProductVersion when Source=Exe

        /// <summary>
        /// Keys are matched case-insensitively by whoever looks them up in the returned dictionary.
        /// </summary>
        public IDictionary<string, object> ToRecord()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "ExePath", ExePath }, { "Version", Version }, { "Source", Source }, { "Field", Field }
            };
        }
    }

    internal sealed class RecognizeInstallDialog : ThemedDialog
    {
        private readonly RecognizeScan _scan;
        private readonly ListView _list;
        private readonly TextBox _version;
        private readonly ThemedLabel _versionNote;
        private readonly FlatButton _ok;
        private readonly FlatButton _cancel;
        private readonly ThemedLabel _head;
        private readonly ThemedLabel _integrity;
        private readonly Panel _bottom;
        /// <summary>
        /// True while LayoutTexts runs; the resize events it triggers then return at once instead
        /// of nesting.
        /// </summary>
        private bool _laying;

        public RecognizeChoice Choice { get; private set; }
        /// <summary>
        /// Snapshot of the selected candidate's read version and field, taken in
        /// OnCandidateChanged, used to tell a file-read version from a typed one.
        /// </summary>
        private string _readVersion = "";
        private string _readField = "";

        public RecognizeInstallDialog(RecognizeScan scan, string okText)
        {
            // A null scan becomes an empty scan, which Refusal rejects, so the version box and OK
            // button stay disabled.
            _scan = scan ?? new RecognizeScan();
            Text = "기존 프로그램 인식";
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = Theme.S(860, 540);
            MinimumSize = new Size(Theme.S(520), Theme.S(380));
            Padding = new Padding(Theme.S(16));

            var head = new ThemedLabel { Role = "body", AutoSize = false, Dock = DockStyle.Top, Height = Theme.S(84) };
            _head = head;
            string refusal = _scan.Refusal();
            var headText = new List<string>();
            headText.Add("설치 폴더: " + _scan.Root);
            // Example: 120 files, a truncated scan and 5 unreadable folders give one line that
            // names only the first three folders and states the count 5.
            headText.Add("파일 " + _scan.FileCount + "개 확인"
                + (_scan.Truncated ? " (많아서 일부만 확인)" : "")
                + (_scan.Unreadable.Count > 0
                    ? " · 읽지 못한 폴더 " + _scan.Unreadable.Count + "개: "
                      + string.Join(", ", _scan.Unreadable.GetRange(0, Math.Min(3, _scan.Unreadable.Count)).ToArray())
                    : ""));
            headText.Add(refusal.Length > 0 ? refusal : "이 프로그램의 실행 파일을 고르세요. 실행 파일은 실행하지 않고 버전 정보만 읽었습니다. 설치 · 업데이트 · 제거 도구로 보이는 파일(회색)은 미리 고르지 않습니다.");
            head.Text = string.Join("\r\n", headText.ToArray());
            // A refused scan shows its reason in the warning colour in place of the instructions.
            if (refusal.Length > 0)
            {
                head.Role = "status";
                head.Font = Theme.BodyFont;
                head.ForeColor = Theme.Warning;
            }

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Font = Theme.BodyFont,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            Theme.ApplyNativeTheme(_list);
            _list.Columns.Add("실행 파일", Theme.S(220));
            _list.Columns.Add("설명", Theme.S(160));
            _list.Columns.Add("제품 이름", Theme.S(120));
            _list.Columns.Add("파일 버전", Theme.S(90));
            _list.Columns.Add("제품 버전", Theme.S(90));
            _list.Columns.Add("판단", Theme.S(200));
            RecognizeCandidate autoPickCandidate = null;
            ListViewItem autoPick = null;
            int readableCount = 0;
            foreach (RecognizeCandidate c in _scan.Candidates)
            {
                var item = new ListViewItem(c.RelativePath) { Tag = c };
                item.SubItems.Add(c.FileDescription);
                item.SubItems.Add(c.ProductName);
                item.SubItems.Add(c.FileVersion);
                item.SubItems.Add(c.ProductVersion);
                // Only one reason is shown, in this priority: unreadable, tool, no version read,
                // then the engine's hint alone.
                string judgment = !c.Readable
                    ? "읽지 못함: " + c.Error
                    : c.IsTool ? "도구로 보임 · " + c.Hint
                    : c.Version.Length == 0
                        ? "버전을 읽지 못함" + (c.Hint.Length > 0 ? " · " + c.Hint : "")
                        : c.Hint;
                item.SubItems.Add(judgment);
                // readableCount counts only readable non-tool rows, and autoPick keeps the last of
                // them; it is used only when that count is exactly one.
                if (c.IsTool || !c.Readable) item.ForeColor = Theme.Muted;
                else { readableCount++; autoPick = item; autoPickCandidate = c; }
                _list.Items.Add(item);
            }

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(150), BackColor = Theme.Background };
            var verLabel = new ThemedLabel { Role = "caption", Text = "사용할 버전", AutoSize = true, Location = new Point(0, Theme.S(10)) };
            // The box starts disabled, and MaxLength 64 matches the length limit that
            // UpdateVersionNote enforces.
            _version = new TextBox { Location = new Point(0, Theme.S(34)), Width = Theme.S(220), Font = Theme.BodyFont, MaxLength = 64, Enabled = false };
            _versionNote = new ThemedLabel
            {
                Role = "muted",
                AutoSize = false,
                Location = new Point(Theme.S(232), Theme.S(30)),
                Size = new Size(Theme.S(560), Theme.S(44)),
                Text = ""
            };
            _integrity = new ThemedLabel
            {
                Role = "muted",
                AutoSize = false,
                Location = new Point(0, Theme.S(74)),
                Size = new Size(Theme.S(800), Theme.S(36)),
                Text = "확인하면 고른 파일과 버전만 이 프로그램의 기록으로 남깁니다. 파일 · 메인 DB는 바꾸지 않고, 공식 배포 파일과 같은지(전체 파일 검증)는 확인하지 않습니다."
            };
            // OK has no DialogResult of its own, so the dialog closes with OK only through Accept,
            // after a Choice exists.
            _ok = new FlatButton(okText, ButtonVariant.Primary, Glyph.Check) { Enabled = false };
            _cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _bottom = bottom;
            bottom.Controls.AddRange(new Control[] { verLabel, _version, _versionNote, _integrity, _ok, _cancel });
            // Header and bottom band are re-measured whenever their text, font or size changes.
            bottom.Resize += (s, e) => LayoutTexts();
            head.FontChanged += (s, e) => LayoutTexts();
            head.Resize += (s, e) => LayoutTexts();
            _versionNote.FontChanged += (s, e) => LayoutTexts();
            _integrity.FontChanged += (s, e) => LayoutTexts();
            _versionNote.TextChanged += (s, e) => LayoutTexts();
            Controls.Add(_list);      // Fill (fill before bottom-docked bands)
            Controls.Add(bottom);     // Bottom
            Controls.Add(head);       // Top
            CancelButton = _cancel;

            _list.SelectedIndexChanged += (s, e) => OnCandidateChanged();
            _version.TextChanged += (s, e) => UpdateVersionNote();
            _ok.Click += (s, e) => Accept();
            // Selecting the item raises SelectedIndexChanged, which has already been wired to
            // OnCandidateChanged on the line above.
            if (refusal.Length == 0 && readableCount == 1 && autoPick != null) { autoPick.Selected = true; autoPick.Focused = true; }
            // Runs once even with no selection, so the note shows the "pick a file" prompt and OK
            // starts disabled.
            OnCandidateChanged();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // LayoutTexts returns early until the handle exists, so this is the first pass that
            // actually measures anything.
            FitToWorkingArea();
            LayoutTexts();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Repeats the selection sync and layout once the window is visible, when the final
            // sizes are known.
            OnCandidateChanged();
            LayoutTexts();
        }

        // Measured with the same Font + TextFormatFlags used to paint the label, at the width it will
        // actually be laid out at: the only source of a single label's needed height.
        private static int TextHeight(Control label, int width)
        {
            // Empty text or a non-positive width still reserves a 4-unit strip.
            if (width <= 0 || string.IsNullOrEmpty(label.Text)) return Theme.S(4);
            return TextRenderer.MeasureText(
                label.Text, label.Font, new Size(width, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + Theme.S(4);
        }

        // The header and the bottom band own their heights: the header from its own wrapped text,
        // the bottom band from the version row, the integrity note and the right-aligned buttons,
        // each measured on the width it is laid out at; the dialog's minimum height grows to fit.
        // Re-entrancy guarded: a height change defers one more layout instead of re-entering this one.
        private void LayoutTexts()
        {
            // During construction the event handlers can fire before the bands are parented to the
            // form or before the handle exists; those calls do nothing.
            if (_laying || _bottom == null || !IsHandleCreated || _head.Parent != this || _bottom.Parent != this) return;
            _laying = true;
            bool grew = false;
            try
            {
                // The header is never shorter than 40 units, even for a single short line.
                int headTarget = Math.Max(Theme.S(40), TextHeight(_head, _head.ClientSize.Width));
                if (_head.Height != headTarget) { _head.Height = headTarget; grew = true; }

                int w = _bottom.ClientSize.Width;
                _versionNote.Width = Math.Max(Theme.S(120), w - _versionNote.Left);
                _versionNote.Height = Math.Max(Theme.S(24), TextHeight(_versionNote, _versionNote.Width));
                // The integrity note starts 8 units below whichever is lower, the version box or
                // the wrapped note beside it.
                int integrityTop = Math.Max(_version.Bottom, _versionNote.Bottom) + Theme.S(8);
                int integrityWidth = Math.Max(Theme.S(200), w);
                _integrity.SetBounds(0, integrityTop, integrityWidth, TextHeight(_integrity, integrityWidth));
                // Cancel is right-aligned 10 units under the integrity note, with OK 8 units to
                // its left; the band then ends 4 units below them.
                _cancel.Location = new Point(w - _cancel.Width, _integrity.Bottom + Theme.S(10));
                _ok.Location = new Point(_cancel.Left - Theme.S(8) - _ok.Width, _cancel.Top);
                int bottomTarget = _cancel.Bottom + Theme.S(4);
                if (_bottom.Height != bottomTarget) { _bottom.Height = bottomTarget; grew = true; }

                // Dialog minimum height = current chrome + the two bands; the width minimum stays fixed.
                int chrome = Height - ClientSize.Height + Padding.Vertical + _head.Height + _bottom.Height + Theme.S(96);
                int screenHeight = int.MaxValue;
                // If the screen cannot be queried, the cap stays at int.MaxValue and only the
                // 380-unit floor applies.
                try { screenHeight = Screen.FromControl(this).WorkingArea.Height; } catch (Exception) { }
                // Example: with a 300-unit chrome result the minimum height is 380; with 900 on a
                // 768-high working area it is capped at 768.
                int wantedMinHeight = Math.Min(Math.Max(Theme.S(380), chrome), screenHeight);
                if (MinimumSize.Height != wantedMinHeight)
                {
                    MinimumSize = new Size(MinimumSize.Width, wantedMinHeight);
                    grew = true;
                }
            }
            finally
            {
                _laying = false;
            }
            // Layout runs again through BeginInvoke after _laying is cleared, so the docked list
            // refits to the new band heights without re-entering this method.
            if (grew && IsHandleCreated && !IsDisposed)
                BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) PerformLayout(); }));
        }

        /// <summary>
        /// Returns null both when nothing is selected and when more than one item is selected.
        /// </summary>
        private ListViewItem SelectedItem()
        {
            ListViewItem hit = null;
            foreach (ListViewItem item in _list.Items)
            {
                if (!item.Selected) continue;
                if (hit != null) return null;
                hit = item;
            }
            return hit;
        }

        private RecognizeCandidate Selected()
        {
            ListViewItem item = SelectedItem();
            var c = item == null ? null : item.Tag as RecognizeCandidate;
            // Unreadable rows count as no selection, so they can never be confirmed.
            return (c != null && c.Readable) ? c : null;
        }

        private void OnCandidateChanged()
        {
            RecognizeCandidate c = Selected();
            _readVersion = c == null ? "" : c.Version;
            _readField = c == null ? "" : c.Field;
            // Assigning Text below raises TextChanged and so runs UpdateVersionNote once; the
            // explicit call after it runs it again.
            _version.Enabled = c != null && _scan.Refusal().Length == 0;
            _version.Text = _readVersion;
            UpdateVersionNote();
        }

        private void UpdateVersionNote()
        {
            RecognizeCandidate c = Selected();
            string typed = (_version.Text ?? "").Trim();
            if (c == null)
            {
                // Tells a selected but unreadable file apart from an empty selection.
                _versionNote.Text = SelectedItem() != null ? "이 파일은 읽지 못해 고를 수 없습니다." : "위 목록에서 이 프로그램의 실행 파일을 고르세요.";
                _ok.Enabled = false;
                return;
            }
            string reading = _readField == "FileVersion" ? "파일 버전" : "제품 버전";
            // Three cases: no version read, typed text equal to the read version, or typed text
            // that differs and will be recorded as manual.
            if (_readVersion.Length == 0)
            {
                _versionNote.Text = "버전을 읽지 못함 - 버전을 직접 입력하세요(직접 입력으로 기록됩니다).";
            }
            else if (string.Equals(typed, _readVersion, StringComparison.Ordinal))
            {
                _versionNote.Text = c.RelativePath + "의 " + reading + "에서 읽은 버전입니다.";
            }
            else
            {
                _versionNote.Text = "파일에서 읽은 버전(" + _readVersion + ")과 달라 직접 입력한 버전으로 기록합니다.";
            }
            // For tool files the warning is placed in front of whichever note was chosen above.
            if (c.IsTool)
                _versionNote.Text = "설치 · 업데이트 · 제거 도구로 보이는 파일입니다. 이 프로그램의 실행 파일이 맞을 때만 고르세요. " + _versionNote.Text;
            // A version must be at most 64 characters and contain a digit.
            _ok.Enabled = _scan.Refusal().Length == 0 && typed.Length > 0 && typed.Length <= 64
                && Regex.IsMatch(typed, "[0-9]");
        }

        private void Accept()
        {
            RecognizeCandidate c = Selected();
            string version = (_version.Text ?? "").Trim();
            // Accept checks only for a readable selection and a non-empty version.
            if (c == null || version.Length == 0) return;
            // Uses an exact match: if the file read "1.2.0" and the user typed "1.2", the source
            // is Manual and Field is empty.
            bool fromFile = _readVersion.Length > 0 && string.Equals(version, _readVersion, StringComparison.Ordinal);
            Choice = new RecognizeChoice
            {
                ExePath = c.RelativePath,
                Version = version,
                Source = fromFile ? "Exe" : "Manual",
                Field = fromFile ? _readField : ""
            };
            // DialogResult is set before Close, so the caller sees OK together with a filled
            // Choice.
            DialogResult = DialogResult.OK;
            Close();
        }

        // Test seams.
        internal ListView CandidateList { get { return _list; } }
        internal TextBox VersionBox { get { return _version; } }
        internal string VersionNoteText { get { return _versionNote.Text; } }
        internal bool OkEnabled { get { return _ok.Enabled; } }
        /// <summary>
        /// Runs the same path as clicking OK, without the button's enabled check.
        /// </summary>
        internal void PressOk() { Accept(); }
    }
}
