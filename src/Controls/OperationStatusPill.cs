/*
 * Shows the state of one operation at a time as a rounded pill: a spinning arc while busy, then a
 * tone glyph or a muted dot, followed by one line of text. Begin increments an operation counter
 * and returns it. Progress and Finish act only when passed that same number while the phase is
 * Busy, so updates from a superseded operation are dropped. Three timers share this state: one
 * turns the spinner, one ends the post-finish emphasis, and one hides the floating pill. In
 * floating mode the control sizes itself to its text, clips to a pill region, lets clicks through,
 * and raises PlacementNeeded so its container can reposition it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls {
  // 동작 중임을 가시적으로 표시하는 pill.
  internal sealed class OperationStatusPill : Control {
    // 완료 강조는 일정 시간 뒤 중립으로 돌아간다.
    internal const int EmphasisMs = 1200;
    internal const int DoneShownMs = 1800; // 오류/경고가 아닌 완료 결과가 pill에 머무는 시간
    internal const int FailureShownMs = 4500; // 오류·경고 결과는 조금 더 머문다

    private readonly System.Windows.Forms.Timer _spin;
    private readonly System.Windows.Forms.Timer _emphasis;
    private readonly System.Windows.Forms.Timer _hide;
    /// <summary>
    /// Identity counter returned by Begin. Begin and Reset both increment it, which invalidates
    /// every number handed out earlier.
    /// </summary>
    private int _operation;
    private OperationPhase _phase;
    private StatusTone _tone;
    private bool _emphasized;
    private int _angle;
    private bool _floating;
    private EventHandler _placementNeeded;
    /// <summary>
    /// MinValue means no operation has finished since the last Begin.
    /// </summary>
    private DateTime _endedAt = DateTime.MinValue;

    public OperationStatusPill() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      SetStyle(ControlStyles.Selectable, false);
      TabStop = false;
      Font = Theme.MetaFont;
      AccessibleRole = AccessibleRole.StatusBar;
      AccessibleName = "작업 상태";
      _spin = new System.Windows.Forms.Timer(); _spin.Interval = 90;
      // Advances 30 degrees every 90 ms, so a full turn takes 12 ticks, about 1.08 s.
      _spin.Tick += delegate { _angle = (_angle + 30) % 360; Invalidate(); };
      _emphasis = new System.Windows.Forms.Timer(); _emphasis.Interval = EmphasisMs;
      _emphasis.Tick += delegate { _emphasis.Stop(); _emphasized = false; Invalidate(); };
      _hide = new System.Windows.Forms.Timer(); _hide.Interval = DoneShownMs;
      // Fires once per Finish, and Finish sets the interval beforehand.
      _hide.Tick += delegate {
        _hide.Stop();
        // 결과 표시가 물러난 뒤 다른 작업이 이미 시작됐으면(진행 중) 숨기지 않는다.
        if (_floating && _phase != OperationPhase.Busy) Visible = false;
      };
    }

    // 표시 모드에서 크기나 모양이 바뀌면 상위 컨테이너는 이 신호로 위치를 다시 잡는다.
    public event EventHandler PlacementNeeded {
      // Handlers are kept in a plain field so FitFloating can invoke the delegate directly.
      add { _placementNeeded = (EventHandler)Delegate.Combine(_placementNeeded, value); }
      remove { _placementNeeded = (EventHandler)Delegate.Remove(_placementNeeded, value); }
    }

    public bool Floating {
      get { return _floating; }
      set {
        if (_floating == value) return;
        _floating = value;
        if (_floating) {
          Font = Theme.BodyBoldFont;
          // Switching to floating while Idle or Done hides the pill immediately.
          Visible = _phase == OperationPhase.Busy; // 작업 중일 때만 보인다
          FitFloating();
        }
        else {
          // Stops any pending hide and removes the clip region, so the full rectangle shows again.
          _hide.Stop();
          Region = null;
          Visible = true;
          Font = Theme.MetaFont;
        }
      }
    }

    // 표시 모드에서는 작업 진행 중이거나 결과를 보이는 동안에만 참이다.
    public bool Showing { get { return Visible && (!_floating || _phase != OperationPhase.Idle); } }

    // 표시 모드에서 텍스트에 맞춰 크기를 정하고 둥근 pill 모양으로 영역을 자른다.
    private void FitFloating() {
      if (!_floating) return;
      int pad = Theme.S(16), gap = Theme.S(18), iconGap = Theme.S(9);
      // Empty text is measured as a single space so the height still follows the font.
      Size sz = TextRenderer.MeasureText(string.IsNullOrEmpty(Text) ? " " : Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      // Caps width at the parent width minus 48, clamped to 220–680 scaled; at scale 1, a parent
      // 500 wide gives 452 and one 200 wide gives 220. With no parent the cap is 560.
      int maxW = Parent == null ? Theme.S(560) : Math.Max(Theme.S(220), Math.Min(Theme.S(680), Parent.ClientSize.Width - Theme.S(48)));
      // At scale 1, text 200 wide gives 18+16+9+200+18+1 = 262 wide, and the height is never under
      // 44.
      Size want = new Size(Math.Min(maxW, gap + pad + iconGap + sz.Width + gap + 1), Math.Max(Theme.S(44), sz.Height + Theme.S(22)));
      if (Size != want) Size = want;
      using (var p = new GraphicsPath()) {
        // Each end is a half circle whose diameter equals the height, which makes the ends fully
        // rounded.
        int r = want.Height;
        p.AddArc(0, 0, r, r, 90, 180);
        p.AddArc(want.Width - r - 1, 0, r, r, 270, 180);
        p.CloseFigure();
        // The previous region is disposed only after the new one is assigned.
        var old = Region;
        Region = new Region(p);
        if (old != null) old.Dispose();
      }
      // Copied to a local before invoking so a handler removed mid-call cannot null the field
      // under the check.
      var pr = _placementNeeded;
      if (pr != null) pr(this, EventArgs.Empty);
    }

    // 표시 모드에서는 마우스 입력을 아래 컨트롤로 통과시킨다.
    protected override void WndProc(ref Message m) {
      if (_floating && m.Msg == 0x0084) { m.Result = (IntPtr)(-1); return; } // WM_NCHITTEST → HTTRANSPARENT
      base.WndProc(ref m);
    }

    public int CurrentOperation { get { return _operation; } }
    public OperationPhase Phase { get { return _phase; } }
    public StatusTone Tone { get { return _tone; } }
    public bool Emphasized { get { return _emphasized; } }
    public DateTime EndedAt { get { return _endedAt; } }

    // 작업 시작. 이전 작업 값으로 출력이 닿으면 신원이 달라 무시된다.
    public int Begin(string text) {
      // Any id returned before this line now fails the check in Progress and Finish.
      _operation++;
      _phase = OperationPhase.Busy;
      _tone = StatusTone.Neutral;
      _emphasized = false;
      _endedAt = DateTime.MinValue;
      _emphasis.Stop();
      Text = text ?? "";
      AccessibleDescription = Text;
      // Start is skipped when the spinner already runs, so a Begin during Busy keeps the current
      // angle.
      if (!_spin.Enabled) _spin.Start();
      Invalidate();
      if (_floating) {
        _hide.Stop();
        FitFloating();
        Visible = true;
        // Raises the pill above sibling controls it may overlap.
        BringToFront();
        if (IsHandleCreated) Update(); // 창 메시지를 기다리지 않고 즉시 그린다
      }
      return _operation;
    }

    public bool Progress(int operation, string text) {
      // Returns false for a stale id or after Finish/Reset, so callers can tell their update was
      // ignored.
      if (operation != _operation || _phase != OperationPhase.Busy) return false;
      Text = text ?? "";
      AccessibleDescription = Text;
      Invalidate();
      if (_floating) FitFloating();
      return true;
    }

    public bool Finish(int operation, StatusTone tone, string text) {
      if (operation != _operation || _phase != OperationPhase.Busy) return false;
      _phase = OperationPhase.Done;
      _tone = tone;
      _spin.Stop();
      _endedAt = DateTime.Now;
      _emphasized = true;
      // Stop before Start restarts the full EmphasisMs even if a previous emphasis was still
      // pending.
      _emphasis.Stop(); _emphasis.Start();
      Text = text ?? "";
      AccessibleDescription = Text;
      Invalidate();
      if (_floating) {
        FitFloating();
        _hide.Stop();
        // Error and Warning stay 4.5 s, while every other tone stays 1.8 s.
        _hide.Interval = tone == StatusTone.Error || tone == StatusTone.Warning ? FailureShownMs : DoneShownMs;
        _hide.Start();
      }
      return true;
    }

    // 표시를 초기화한다. 표시 모드에서는 숨긴다.
    public void Reset() {
      // Incrementing here makes a still-running operation's later Finish return false.
      _operation++;
      _phase = OperationPhase.Idle;
      _tone = StatusTone.Neutral;
      _emphasized = false;
      _spin.Stop(); _emphasis.Stop(); _hide.Stop();
      Text = "";
      AccessibleDescription = "";
      // Outside floating mode the control stays visible but paints only its background, because
      // PillBounds is empty when Idle.
      if (_floating) Visible = false;
      Invalidate();
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        _spin.Dispose(); _emphasis.Dispose(); _hide.Dispose();
        // Region is cleared before disposal so the control never holds a disposed region.
        if (Region != null) { Region r = Region; Region = null; r.Dispose(); }
      }
      base.Dispose(disposing);
    }

    protected override void OnTextChanged(EventArgs e) {
      base.OnTextChanged(e); // 표시 텍스트가 바뀌면 항상 다시 그린다
      Invalidate();
    }

    // pill 영역을 구한다(Idle 이거나 텍스트가 없으면 비어 있다).
    internal Rectangle PillBounds() {
      if (_phase == OperationPhase.Idle || string.IsNullOrEmpty(Text)) return Rectangle.Empty;
      // 표시 모드(Floating)는 자기 크기를 그대로 채운다.
      if (_floating) return new Rectangle(0, 0, Width, Height);
      int pad = Theme.S(14), iconGap = Theme.S(10), textGap = Theme.S(7);
      Size sz = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      // Non-floating pill is right-aligned and vertically centred; at scale 1, text 15 high gives
      // max(28, 27) = 28, capped by the control height.
      int h = Math.Min(Height, Math.Max(Theme.S(28), sz.Height + Theme.S(12)));
      int w = Math.Min(Width, iconGap + pad + textGap + sz.Width + iconGap + 1);
      return new Rectangle(Width - w, (Height - h) / 2, w, h);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // Floating mode paints on the card colour; otherwise it blends into the parent's background.
      Color parent = _floating ? Theme.Card : Parent == null ? Theme.Background : Parent.BackColor;
      g.Clear(parent);
      Rectangle r = PillBounds();
      if (r.IsEmpty) return;
      // Busy always uses the accent colour, and a Neutral finish falls back to the muted colour.
      Color accent = _phase == OperationPhase.Busy ? Theme.Accent : StatusToneLabel.ToneColor(_tone);
      if (_phase == OperationPhase.Done && _tone == StatusTone.Neutral) accent = Theme.Muted;
      // Tint percentages are stronger in dark theme and strongest during post-finish emphasis.
      int tintStrength = _phase == OperationPhase.Busy
        ? (Theme.IsDark ? 16 : 10)
        : (_emphasized ? (Theme.IsDark ? 26 : 18) : (Theme.IsDark ? 14 : 8));
      Color fill = Theme.Blend(parent, accent, tintStrength);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Half-pixel inset keeps the anti-aliased outline inside the pixel grid and within the pill
      // bounds.
      RectangleF body = new RectangleF(r.Left + 0.5f, r.Top + 0.5f, r.Width - 1.5f, r.Height - 1.5f);
      float radius = body.Height / 2f;
      Theme.FillRound(g, fill, body, radius);
      // Floating pills get a stronger, thicker border than the inline one.
      Theme.DrawRound(g, Theme.Blend(parent, accent, _floating ? (Theme.IsDark ? 70 : 60) : (_emphasized ? (Theme.IsDark ? 60 : 50) : (Theme.IsDark ? 40 : 30))), body, radius, _floating ? Math.Max(1f, Theme.Sf(1.5f)) : 1f);
      int iconSize = _floating ? Theme.S(16) : Theme.S(14);
      int pad = _floating ? Theme.S(18) : Theme.S(10), iconGap = _floating ? Theme.S(9) : Theme.S(7);
      RectangleF icon = new RectangleF(r.Left + pad, r.Top + (r.Height - iconSize) / 2f, iconSize, iconSize);
      Color iconColor = StatusToneLabel.IconColor(_tone, fill);
      if (_phase == OperationPhase.Busy) {
        using (Pen pen = new Pen(Theme.Accent, Math.Max(1.5f, Theme.Sf(1.8f)))) {
          pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
          // A 270-degree arc starting at the current angle, redrawn each spin tick, produces the
          // rotation.
          g.DrawArc(pen, icon.X + 1, icon.Y + 1, icon.Width - 2, icon.Height - 2, _angle, 270f);
        }
      }
      else if (_tone != StatusTone.Neutral) Glyphs.Draw(g, StatusToneLabel.ToneGlyph(_tone), icon, iconColor, Math.Max(1.5f, Theme.Sf(1.8f)));
      else using (var b = new SolidBrush(Theme.Muted)) g.FillEllipse(b, icon.X + iconSize/2f - Theme.Sf(3), icon.Y + iconSize/2f - Theme.Sf(3), Theme.Sf(6), Theme.Sf(6));
      g.SmoothingMode = SmoothingMode.None;
      // Text width is clamped to at least 1 so a narrow pill never yields a negative rectangle.
      Rectangle tr = new Rectangle(r.Left + pad + iconSize + iconGap, r.Top, Math.Max(1, r.Width - pad*2 - iconSize - iconGap), r.Height);
      // EndEllipsis truncates text that exceeds the width cap set in FitFloating or PillBounds.
      TextRenderer.DrawText(g, Text, Font, tr, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }
}
