/*
 * Runs the engine's startupRecovery action in a dialog and shows its streamed progress until the
 * action returns or the user closes the window. OnShown starts a 250 ms refresh timer and then
 * RunCheck. RunCheck awaits the engine, stores Response or Error, sets _finished and closes with
 * OK. Progress reports arrive through OnProgress, which copies them into fields that RefreshView
 * reads and feeds UpdateRate's smoothed speed; the timer redraws from the same fields so elapsed
 * time keeps moving between reports. OnFormClosing asks before a user closes an unfinished check
 * and then marks it Abandoned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Foreground startup work. The engine decides whether this run is a normal
    /// check or interrupted-item repair; the window shows the engine's progress
    /// until it finishes. Closing abandons the wait and exits.
    /// </summary>
    internal sealed class StartupRecoveryForm : ThemedDialog
    {
        /// <summary>
        /// Used both as the first label text and as the first _stageText, so a first engine status
        /// equal to it does not reset the rate samples.
        /// </summary>
        private const string FirstStage = "중단된 작업이 있는지 확인하는 중";

        private readonly IUpdaterEngine _engine;
        /// <summary>
        /// Starts when the form is constructed, not when it is shown; elapsed text, rate timestamps
        /// and logged durations all read it.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly System.Windows.Forms.Timer _timer;
        private readonly Label _title;
        private readonly Label _stage;
        private readonly Label _detail;
        private readonly Label _note;
        private readonly ProgressStrip _bar;

        private string _stageText = FirstStage;
        private string _program = "";
        /// <summary>
        /// Every count uses -1 for "not reported"; RefreshView hides a count unless its total is
        /// above zero and its value is not negative, and a -1 percent makes the bar sweep.
        /// </summary>
        private int _percent = -1;
        private long _files = -1;
        private long _filesTotal = -1;
        private long _bytes = -1;
        private long _bytesTotal = -1;
        private double _rate = -1; // bytes or files per second
        /// <summary>
        /// Amount and stopwatch time of the last rate sample; an amount of -1 means no baseline
        /// since the last stage change.
        /// </summary>
        private long _rateLastAmount = -1;
        private double _rateLastSeconds;
        /// <summary>
        /// Whether the current samples count files rather than bytes; a switch between the two
        /// reseeds the baseline.
        /// </summary>
        private bool _rateInFiles;
        /// <summary>
        /// Set once RunCheck returns; later progress reports are dropped and closing no longer asks
        /// for confirmation.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Turns on at the first report with a non-empty Detail and never turns off; it switches
        /// the title, the note and the close prompt to the recovery wording.
        /// </summary>
        private bool _recovering;

        /// <summary>Null when the check could not start at all; read <see cref="Error"/>.</summary>
        public EngineResponse Response { get; private set; }
        /// <summary>
        /// Set when ExecuteStreamingAsync throws; Response then stays null.
        /// </summary>
        public Exception Error { get; private set; }

        /// <summary>True when the form was closed before the engine finished.</summary>
        public bool Abandoned { get; private set; }

        /// <summary>
        /// Places fixed-position controls, scaled through Theme.S, inside a 600 by 232 client area;
        /// the timer is created here but only started in OnShown.
        /// </summary>
        public StartupRecoveryForm(IUpdaterEngine engine)
        {
            _engine = engine;

            Text = "Portable Manager";
            StartPosition = FormStartPosition.CenterScreen;
            // This is the launcher's first window, so it appears in the taskbar.
            ShowInTaskbar = true;
            MinimizeBox = true;
            ClientSize = Theme.S(600, 232);
            AppIcon.ApplyTo(this);

            _title = NewLabel("시작 준비 중", Theme.SectionTitleFont, Theme.Text);
            _title.SetBounds(Theme.S(24), Theme.S(18), Theme.S(420), Theme.S(28));
            var version = NewLabel(AppVersion.Label, Theme.MetaFont, Theme.Muted);
            version.TextAlign = ContentAlignment.MiddleRight;
            // Right-aligned against the right edge: x is the width minus 224 and the label is 200
            // wide, leaving a 24-unit margin like the left side.
            version.SetBounds(ClientSize.Width - Theme.S(224), Theme.S(18), Theme.S(200), Theme.S(28));
            _stage = NewLabel(FirstStage, Theme.BodyBoldFont, Theme.Text);
            _stage.SetBounds(Theme.S(24), Theme.S(56), ClientSize.Width - Theme.S(48), Theme.S(26));
            _bar = new ProgressStrip();
            _bar.SetBounds(Theme.S(24), Theme.S(90), ClientSize.Width - Theme.S(48), Theme.S(10));
            _detail = NewLabel("", Theme.MetaFont, Theme.Muted);
            _detail.SetBounds(Theme.S(24), Theme.S(108), ClientSize.Width - Theme.S(48), Theme.S(22));
            _note = NewLabel("엔진이 시작 전 상태를 확인하면 프로그램 창이 열립니다.",
                Theme.MetaFont, Theme.Muted);
            _note.SetBounds(Theme.S(24), Theme.S(140), ClientSize.Width - Theme.S(48), Theme.S(70));
            Controls.AddRange(new Control[] { _title, version, _stage, _bar, _detail, _note });

            // Each tick only calls RefreshView, so it redraws elapsed time while the engine is
            // silent and never changes progress data.
            _timer = new System.Windows.Forms.Timer { Interval = 250 };
            _timer.Tick += delegate { RefreshView(); };
        }

        /// <summary>
        /// AutoEllipsis cuts long engine text instead of spilling past the fixed bounds.
        /// UseMnemonic false keeps an ampersand in a program name from being read as an access key.
        /// </summary>
        private static Label NewLabel(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                BackColor = Theme.Background,
                AutoSize = false,
                AutoEllipsis = true,
                UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // -1 stands for unknown and is logged as a question mark.
            double sinceProcessStart = -1;
            try
            {
                sinceProcessStart = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            }
            catch (Exception)
            {
                // Diagnostic only; some locked-down machines deny process details.
            }
            AppDiagnostics.Log("STARTUP_WINDOW_SHOWN ms="
                + (sinceProcessStart < 0 ? "?" : ((long)sinceProcessStart).ToString(CultureInfo.InvariantCulture)));
            // The timer starts before RunCheck, which runs synchronously only up to its first
            // await.
            _timer.Start();
            RunCheck();
        }

        private async void RunCheck()
        {
            // Created on the UI thread, so Progress<T> posts OnProgress back to that thread and
            // the labels can be touched directly.
            var progress = new Progress<EngineProgress>(OnProgress);
            try
            {
                var request = new EngineRequest { Action = "startupRecovery" };
                // No replies exist for this action; any question from the engine is declined.
                Response = await _engine.ExecuteStreamingAsync(request, progress,
                    interaction => false, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            // _finished is set before Close so OnFormClosing skips both the confirmation and the
            // abandonment branch.
            _finished = true;
            _timer.Stop();
            AppDiagnostics.Log("STARTUP_CHECK_DONE ms=" + _watch.ElapsedMilliseconds
                + (_recovering ? " recovered-with-progress" : ""));
            // If the user already closed the window, Abandoned is set and the form is not closed a
            // second time.
            if (!IsDisposed && !Abandoned)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void OnProgress(EngineProgress value)
        {
            // Reports after completion are dropped so a late callback cannot overwrite the final
            // view.
            if (value == null || _finished) return;
            string stage = (value.Status ?? "").Trim();
            // A report without a status is ignored entirely, including its counts.
            if (stage.Length == 0) return;
            // Speed is an average for the current phase; restart its clock on a
            // phase change rather than smearing two phases' rates together.
            if (!string.Equals(stage, _stageText, StringComparison.Ordinal))
            {
                _rate = -1;
                _rateLastAmount = -1;
            }
            _stageText = stage;
            _program = (value.Detail ?? "").Trim();
            // Counts are overwritten, not merged; a negative value in a report hides that part of
            // the detail line.
            _percent = value.Percent;
            _files = value.Files;
            _filesTotal = value.FilesTotal;
            _bytes = value.Bytes;
            _bytesTotal = value.BytesTotal;
            // Logged only once, at the switch into recovery mode.
            if (!_recovering && _program.Length > 0)
            {
                _recovering = true;
                AppDiagnostics.Log("STARTUP_RECOVERY_PROGRESS first=" + stage + " program=" + _program);
            }
            UpdateRate();
            RefreshView();
        }

        /// <summary>
        /// Measures bytes unless the engine gives no byte total but does give a file total. The
        /// first sample after a reset only seeds the baseline. Example: a baseline of 10 MB at 3.0
        /// s and 16 MB at 4.0 s give an instant rate of 6 MB/s; with a previous rate of 4 MB/s the
        /// new rate is 4×0.6 + 6×0.4 = 4.8 MB/s.
        /// </summary>
        private void UpdateRate()
        {
            double seconds = _watch.Elapsed.TotalSeconds;
            bool inFiles = _bytesTotal <= 0 && _filesTotal > 0;
            long amount = inFiles ? _files : _bytes;
            if (amount < 0) return;
            if (_rateLastAmount < 0 || inFiles != _rateInFiles)
            {
                _rateInFiles = inFiles;
                _rateLastAmount = amount;
                _rateLastSeconds = seconds;
                return;
            }
            double gap = seconds - _rateLastSeconds;
            // Samples less than 0.2 s apart are skipped without moving the baseline, so bursts of
            // reports do not produce spiky rates and the next gap is measured from the older
            // sample.
            if (gap < 0.2) return;
            double instant = (amount - _rateLastAmount) / gap;
            // Exponential smoothing: the first measurement is taken as is, later ones weigh 40
            // percent against the running value.
            _rate = _rate < 0 ? instant : _rate * 0.6 + instant * 0.4;
            _rateLastAmount = amount;
            _rateLastSeconds = seconds;
        }

        /// <summary>
        /// Rebuilds every label from the fields alone, so being called from both OnProgress and the
        /// timer produces the same view.
        /// </summary>
        private void RefreshView()
        {
            if (IsDisposed) return;
            _title.Text = _recovering ? "중단된 작업 복구 중" : "시작 준비 중";
            _stage.Text = _program.Length > 0 ? _stageText + " · " + _program : _stageText;
            _bar.Percent = _percent;
            var parts = new List<string>();
            // Files appear only with a positive total and a known count; the bytes part follows
            // the same rule.
            if (_filesTotal > 0 && _files >= 0)
                parts.Add("파일 " + _files.ToString("N0", CultureInfo.InvariantCulture) + " / "
                    + _filesTotal.ToString("N0", CultureInfo.InvariantCulture));
            if (_bytesTotal > 0 && _bytes >= 0)
                parts.Add(Megabytes(_bytes) + " / " + Megabytes(_bytesTotal) + " MB");
            // A stalled or shrinking amount can push the smoothed rate to zero or below, which
            // hides it.
            if (_rate > 0)
                parts.Add(_rateInFiles
                    ? "초당 " + _rate.ToString("N0", CultureInfo.InvariantCulture) + "개"
                    : "초당 " + Megabytes((long)_rate) + " MB");
            // Elapsed time is reassurance only; the bar already shows the work's fraction.
            parts.Add("경과 " + Elapsed(_watch.Elapsed));
            _detail.Text = string.Join("  ·  ", parts.ToArray());
            _note.Text = _recovering
                ? "지난번에 멈춘 폴더 이동을 기록대로 되돌리는 중입니다.\r\n"
                    + "원래 폴더를 확인한 뒤에만 다른 사본을 지웁니다.\r\n"
                    + "창을 닫으면 복구를 멈추고 종료하며, 다음에 시작할 때 이어서 복구합니다."
                : "엔진이 시작 전 상태를 확인하면 프로그램 창이 열립니다.";
        }

        /// <summary>
        /// Uses binary megabytes of 1,048,576 bytes. From 100 MB up no decimal is shown, below that
        /// one: 52,428,800 bytes gives 50.0 and 157,286,400 bytes gives 150.
        /// </summary>
        private static string Megabytes(long bytes)
        {
            double mb = bytes / 1048576.0;
            return mb.ToString(bytes >= 100L * 1024 * 1024 ? "N0" : "N1", CultureInfo.InvariantCulture);
        }

        private static string Elapsed(TimeSpan span)
        {
            // Under a minute only whole seconds are shown; 125 s gives 2 minutes and 5 seconds,
            // 45.9 s gives 45 seconds.
            if (span.TotalMinutes >= 1)
                return ((int)span.TotalMinutes).ToString(CultureInfo.InvariantCulture) + "분 "
                    + span.Seconds.ToString(CultureInfo.InvariantCulture) + "초";
            return ((int)span.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "초";
        }

        /// <summary>
        /// Only a user close asks first; other close reasons abandon the wait without asking. Once
        /// Abandoned is set, a later close neither prompts nor logs again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_finished && !Abandoned)
            {
                // X / Alt+F4 means "stop trying" — the only way out besides the
                // engine finishing. The user confirms first, then the wait is abandoned.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    DialogResult answer = MessageBox.Show(this,
                        (_recovering ? "중단된 작업을 복구하는 중입니다." : "시작 전 상태를 확인하는 중입니다.")
                        + "\r\n지금 닫으면 작업을 멈추고 프로그램을 종료합니다.\r\n"
                        + "다음에 시작할 때 기록대로 이어서 확인합니다.\r\n\r\n닫을까요?",
                        "Portable Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                    if (answer != DialogResult.Yes)
                    {
                        // Cancelling leaves the window and the running check untouched.
                        e.Cancel = true;
                        return;
                    }
                }
                // Stops RunCheck from closing the form later; the engine call itself was given
                // CancellationToken.None and is not cancelled here.
                Abandoned = true;
                AppDiagnostics.Log("STARTUP_CHECK_ABANDONED ms=" + _watch.ElapsedMilliseconds
                    + " reason=" + e.CloseReason + (_recovering ? " stage=" + _stageText : ""));
            }
            // Runs on every close path, including after the engine has finished.
            _timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The form owns the timer and releases it here.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Slim rounded bar: a sweeping strip while the engine reports work,
        /// a filled fraction once a known amount arrives.</summary>
        private sealed class ProgressStrip : Control
        {
            /// <summary>
            /// Advances by 3 on each 60 ms tick, modulo 200, so one sweep takes about 67 ticks,
            /// roughly 4 seconds.
            /// </summary>
            private int _phase;
            private int _percent = -1;
            /// <summary>
            /// Keeps running while a percent is shown; those repaints draw the same fill.
            /// </summary>
            private readonly System.Windows.Forms.Timer _spin = new System.Windows.Forms.Timer { Interval = 60 };

            public ProgressStrip()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Background;
                _spin.Tick += delegate { _phase = (_phase + 3) % 200; Invalidate(); };
                _spin.Start();
            }

            public int Percent
            {
                get { return _percent; }
                set
                {
                    // Clamped to the range -1 to 100, so any negative value means sweep mode.
                    int next = Math.Max(-1, Math.Min(100, value));
                    // RefreshView sets Percent on every timer tick; equal values skip the repaint.
                    if (next == _percent) return;
                    _percent = next;
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Inset by one pixel so anti-aliased right and bottom edges are not clipped.
                var rail = new Rectangle(0, 0, Width - 1, Height - 1);
                float railRadius = Math.Max(1f, Height / 2f);
                Theme.FillRound(g, Theme.Blend(Theme.Background, Theme.Border, 90), rail, railRadius);
                if (_percent >= 0)
                {
                    // Example: a rail 551 wide at 40 percent gives round(220.4) = 220 pixels.
                    int fill = (int)Math.Round(rail.Width * _percent / 100.0);
                    if (fill > 0)
                        Theme.FillRound(g, Theme.Accent,
                            new Rectangle(0, 0, Math.Max(fill, Height), Height - 1), railRadius);
                }
                else
                {
                    // A quarter of the rail, but never shorter than four bar heights.
                    int segment = Math.Max(Height * 4, rail.Width / 4);
                    // Start moves from -segment at phase 0 to the rail width at phase 200, so the
                    // segment enters from the left and leaves on the right; Intersect clips the
                    // parts outside the rail.
                    int start = (int)((rail.Width + segment) * (_phase / 200.0)) - segment;
                    var seg = Rectangle.Intersect(rail, new Rectangle(start, 0, segment, Height - 1));
                    if (seg.Width > 0) Theme.FillRound(g, Theme.Accent, seg, railRadius);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _spin.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
