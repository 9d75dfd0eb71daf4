/*
 * Shared WinForms helpers for the app's screens: cue text in text boxes, recognizing help
 * subheadings, themed owner-drawn tooltips, themed menus, and small drawn images such as glyph
 * icons, color dots, pill chips, tags and per-source colors. Tooltips share per-thread state. Each
 * tip passes through TrackToolTip into a weak-reference list, and form activation events then
 * switch every listed tip on or off together. Menu styling sets ThemedMenuRenderer and
 * ThemedColorTable on each strip and each dropdown, and reads Theme colors when it paints. Menu
 * icons carry the ARGB of the color they were drawn in, so restyling can tell when an icon needs
 * redrawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortableManager.App.Controls;

namespace PortableManager.App.Controls {
    /// <summary>
    /// 화면 공용 UI 도구: 입력 상자 큐 문구, 테마 툴팁, 메뉴 스타일, 아이콘 사진, 알약 / 태그 칩, 출처 색.
    /// </summary>
    internal static class UiKit {
        /// <summary>이 스레드에서 만든 툴팁 목록(약한 참조).</summary>
        [ThreadStatic] private static List<WeakReference> _trackedTips;
        /// <summary>마지막으로 툴팁을 껐는지 — 뒤에 등록되는 툴팁도 꺼진 상태로 시작하게 기억해 둔다.</summary>
        [ThreadStatic] private static bool _tipsOff;

        /// <summary>
        /// TextBox에 EM_SETCUEBANNER로 큐 문구를 단다.
        /// 핸들이 아직 없으면 핸들이 만들어진 직후 보낸다.
        /// </summary>
        public static void SetCue(TextBox box, string cue) {
            if (box == null) return;
            // Win32 errors are swallowed, so a failed send leaves the box without cue text instead
            // of throwing; a null cue is sent as an empty string.
            EventHandler send = delegate {
                try { SendMessage(box.Handle, 0x1501, (IntPtr)1, cue ?? ""); } catch { }
            };
            // A box that already has a handle gets the message right away, because HandleCreated
            // will not fire for the existing handle.
            if (box.IsHandleCreated) send(box, EventArgs.Empty);
            // The handler is subscribed in both cases, so the cue is sent again whenever the
            // control recreates its handle and would otherwise lose it.
            box.HandleCreated += send;
        }

        // 도움말 소제목으로 취급하는 줄
        private static readonly HashSet<string> HelpSubheadings = new HashSet<string>(StringComparer.Ordinal) {
            "Auto - 기본값 / 권장", "압축 해제 ( 반디집 / 7-Zip으로 해제 )", "압축 해제 ( Innounp로 해제 )", "압축 해제 ( lessmsi로 해제 )",
            "단일 파일 - 파일 그대로 복사", "압축해제시 추가 동작 옵션", "추가 옵션", "■ 안전 교체 및 자동 복구", "■ 빠른 덮어쓰기",
            "■ 시작할 때 중단된 작업 복구", "클린 설치를 끈 경우 (기본)", "클린 설치", "보존할 파일/폴더", "삭제할 파일/폴더",
            "파일 이름 자동 변경", "여러 파일 중 파일명 버전이 가장 높은 항목 선택", "버전을 읽는 방법:", "여러 파일 다운로드", "버전 읽기 규칙",
            "버전 근거 (GitHub)", "버전 범위", "제외할 파일 규칙", "프로세스 종료", "exe 내부 버전 사용",
            "압축 해제 후 하위 폴더 1단 올리기", "프로그램 설정 백업 / 복원", "프로그램 관리", "메인DB.json의 버전 표시", "목록별 스크롤 위치",
            "완료 소리", "폴더 열기 / 테마 / 설정", "자동 업데이트 / 작업 스케줄러", "버전을 비교할 수 없을 때", "분류 순서 · 이름 순 정렬",
            "작업 상태 표시 · 찾는 방법 목록", "설치판 다운로드 목록과 메인 DB", "설치판 다운로드 - 설치 파일 받기", "설치판 다운로드 - 저장 폴더 바꾸기", "설정 점검 · 진단 자료",
            "GitHub", "WinGet", "Scoop", "PortableApps", "SourceForge", "Website", "다운로드 할때 사용할 이름 (선택)", "Website 설정 도우미",
            "Website 도우미 순서", "중간 페이지 · 배포 조건", "다운로드 버튼 · 여러 제품이 쓰는 이름", "FileHorse", "Chocolatey", "출처 · 목록에 따라 보이는 설정",
        };
        /// <summary>
        /// Matches a line that is a single bracketed label of 1 to 40 characters with optional
        /// surrounding whitespace; "[Options]" matches, but "[a][b]" fails because inner brackets
        /// are not allowed.
        /// </summary>
        private static readonly Regex BracketHeadingLine = new Regex(@"^\s*\[[^\[\]]{1,40}\]\s*$");

        /// <summary>
        /// Null gives false. A set entry must match exactly after trimming, with ordinal
        /// case-sensitive comparison, while the bracket form is tested on the untrimmed line.
        /// </summary>
        internal static bool IsHelpSubheading(string line) {
            return line != null && (HelpSubheadings.Contains(line.Trim()) || BracketHeadingLine.IsMatch(line));
        }

        /// <summary>
        /// Padding applied on each side of the text, so the tip is twice these values (scaled)
        /// larger than the measured text in each direction.
        /// </summary>
        private const int TipPadX = 10, TipPadY = 7;

        /// <summary>
        /// 모든 툴팁의 단일 정의: 짧은 지연, 긴 표시 시간(30초), 직접 그리는 칸(OwnerDraw).
        /// Popup이 실제 텍스트대로 크기를 잰다.
        /// 만든 툴팁은 <see cref="TrackToolTip"/>으로 살아 있는 툴팁 목록에 등록된다.
        /// </summary>
        public static ToolTip CreateToolTip() {
            // ShowAlways = false keeps tips to the active form even where the Win32 foreground
            // check below cannot run.
            var tip = new ToolTip {
                InitialDelay = 150, ReshowDelay = 100, AutoPopDelay = 30000,
                ShowAlways = false,
                OwnerDraw = true
            };
            // Registering before adding this Popup handler means the foreground check in
            // TrackToolTip runs first, and the sizing handler below then sees e.Cancel already
            // set.
            TrackToolTip(tip);
            tip.Popup += delegate(object sender, PopupEventArgs e) {
                if (e.Cancel) return;
                string txt = tip.GetToolTip(e.AssociatedControl) ?? "";
                // Text wraps at a scaled width of 420, so long help text grows taller instead of
                // wider; NoPrefix keeps '&' literal.
                Size tsz = TextRenderer.MeasureText(txt, Theme.MetaFont, new Size(Theme.S(420), 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // The size is the wrapped text plus padding on both sides, and Draw uses this same
                // padding to place the text.
                e.ToolTipSize = new Size(tsz.Width + Theme.S(TipPadX * 2), tsz.Height + Theme.S(TipPadY * 2));
            };
            tip.Draw += delegate(object sender, DrawToolTipEventArgs e) {
                // In light mode a fixed near-white is used instead of a Theme color.
                Color bg = Theme.IsDark ? Theme.SurfaceElevated : Color.FromArgb(252, 252, 253);
                using (var fill = new SolidBrush(bg)) e.Graphics.FillRectangle(fill, e.Bounds);
                // Width - 1 and Height - 1 keep the one-pixel border inside the bounds, since a
                // pen rectangle otherwise covers one pixel more on the right and bottom.
                using (var edge = new Pen(Theme.StrongBorder)) e.Graphics.DrawRectangle(edge, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                // The text rectangle is the bounds minus the padding on each side, so it matches
                // the area measured in Popup and wraps at the same points.
                var tr = new Rectangle(Theme.S(TipPadX), Theme.S(TipPadY), e.Bounds.Width - Theme.S(TipPadX * 2), e.Bounds.Height - Theme.S(TipPadY * 2));
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, Theme.MetaFont, tr, Theme.Text,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            };
            return tip;
        }

        /// <summary>화면 코드가 직접 만든 툴팁용: 이 스레드의 살아 있는 툴팁 목록에 올린다.</summary>
        public static void TrackToolTip(ToolTip tip) {
            // A null tip is ignored. The list is created lazily per thread because ThreadStatic
            // fields are initialized only on the first thread.
            if (tip == null) return;
            if (_trackedTips == null) _trackedTips = new List<WeakReference>();
            var entry = new WeakReference(tip);
            _trackedTips.Add(entry);
            // Disposing the tip removes its entry right away; entries whose tip was collected
            // without disposal are pruned later in SetTrackedTipsActive.
            tip.Disposed += delegate { if (_trackedTips != null) _trackedTips.Remove(entry); };
            // 연결된 창이 전경 창이 아니면 뜨려던 순간 거른다
            tip.Popup += delegate(object sender, PopupEventArgs e) { if (!IsForegroundWindowOf(e.AssociatedWindow)) e.Cancel = true; };
            // A tip created while the app is inactive starts inactive too, so it does not show
            // before the next activation turns all tips back on.
            if (_tipsOff) tip.Active = false;
        }

        /// <summary>창의 활성화에 맞춰 툴팁도 켜고 끈다.
        /// 끌 때는 지금 떠 있는 것도 함께 닫는다.</summary>
        public static void FollowActivationForToolTips(Form form) {
            // The handlers act on every tracked tip of the calling thread, not only on tips of
            // this form.
            if (form == null) return;
            form.Activated += delegate { SetTrackedTipsActive(true); };
            // Setting Active to false does not necessarily hide a tip already on screen, so
            // visible tooltip windows are popped explicitly as well.
            form.Deactivate += delegate { SetTrackedTipsActive(false); PopThreadToolTips(); };
        }

        internal static bool IsForegroundWindowOf(IWin32Window window) {
            if (window == null) return false;
            // GA_ROOTOWNER climbs both parents and owners. A tip on a nested control or on an
            // owned dialog is therefore compared by its top-level owner.
            // Where user32 is missing (Mono), ShowAlways=false already keeps tips to the active form.
            try {
                IntPtr top = GetAncestor(window.Handle, 2); // GA_ROOTOWNER
                return top != IntPtr.Zero && top == GetForegroundWindow();
            } catch (Exception) { return true; }
        }

        /// <summary>
        /// The flag is stored before the list check, so it takes effect even when no tip has been
        /// tracked yet.
        /// </summary>
        private static void SetTrackedTipsActive(bool active) {
            _tipsOff = !active;
            if (_trackedTips == null) return;
            // Walking backward lets RemoveAt drop collected entries without skipping the next
            // element.
            for (int i = _trackedTips.Count - 1; i >= 0; i--) {
                var tip = _trackedTips[i].Target as ToolTip;
                if (tip == null) { _trackedTips.RemoveAt(i); continue; }
                tip.Active = active;
            }
        }

        /// <summary>이 스레드의 보이는 툴팁 창(tooltips_class32)에 TTM_POP을 보내고 숨긴다. 반환: 접은 개수.</summary>
        internal static int PopThreadToolTips() {
            int popped = 0;
            // One buffer of 256 characters is reused for every window in the enumeration.
            var name = new StringBuilder(256);
            // Where user32/kernel32 are missing (Mono), there is nothing to pop; the count so far is returned.
            try {
                // EnumThreadWindows calls back synchronously, so the anonymous delegate stays
                // alive for the whole enumeration.
                EnumThreadWindows(GetCurrentThreadId(), delegate(IntPtr hWnd, IntPtr lParam) {
                    // Reset for each window so the previous class name cannot leak into this one.
                    name.Length = 0;
                    // Hidden windows and windows whose class name cannot be read map to "", which
                    // matches neither test below, so they are not counted.
                    string cls = (IsWindowVisible(hWnd) && GetClassName(hWnd, name, 256) > 0) ? name.ToString() : "";
                    // The second test matches class names that embed the base tooltip class
                    // between dots, as WinForms-registered tooltip classes do.
                    if (string.Equals(cls, "tooltips_class32", StringComparison.OrdinalIgnoreCase) ||
                        cls.IndexOf(".tooltips_class32.", StringComparison.OrdinalIgnoreCase) >= 0) {
                        SendMessagePtr(hWnd, 1052, IntPtr.Zero, IntPtr.Zero); // TTM_POP
                        // If TTM_POP did not hide the window, SW_HIDE forces it hidden; the count
                        // includes the window either way.
                        if (IsWindowVisible(hWnd)) ShowWindow(hWnd, 0);       // SW_HIDE
                        popped++;
                    }
                    // Returning true continues the enumeration over all of the thread's windows.
                    return true;
                }, IntPtr.Zero);
            } catch (Exception) { }
            return popped;
        }

        /// <summary>살아 있는 툴팁 개수.</summary>
        internal static int TrackedToolTipCount {
            get {
                int n = 0;
                // Only entries whose target is still alive are counted; dead entries are left in
                // the list here.
                if (_trackedTips != null) foreach (var e in _trackedTips) if (e.Target is ToolTip) n++;
                return n;
            }
        }

        /// <summary>
        /// 컨텍스트/드롭다운 메뉴 전역 스타일: 렌더러, 글꼴, 배경 / 글자색을 테마 팔레트로 바꾸고, 항목마다 <see cref="StyleMenuItem"/>을 적용한다.
        /// </summary>
        public static void StyleMenu(ToolStrip menu) {
            if (menu == null) return;
            MenuWheel.Install();
            menu.Renderer = new ThemedMenuRenderer();
            menu.Font = Theme.BodyFont;
            menu.BackColor = Theme.SurfaceElevated;
            menu.ForeColor = Theme.Text;
            menu.Padding = new Padding(Theme.S(4));
            // Items are styled recursively, so submenus at every depth get the same renderer, font
            // and colors.
            foreach (ToolStripItem it in menu.Items) StyleMenuItem(it);
            var cms = menu as ContextMenuStrip;
            if (cms != null) {
                // 컨텍스트 메뉴는 이미지 칸을 켜 아이콘 / 체크 칸이 글자 왼편에 들어선다
                cms.ShowImageMargin = true;
                cms.ImageScalingSize = new Size(Theme.S(16), Theme.S(16));
            }
        }

        /// <summary>
        /// Called for each top-level item and recursively for every dropdown child.
        /// </summary>
        private static void StyleMenuItem(ToolStripItem item) {
            item.ForeColor = Theme.Text;
            item.Font = Theme.BodyFont;
            // 아이콘 사진의 색(사진 태그)이 지금 글자색과 다르면 다시 그린다
            if (item.Tag is Glyph && (Glyph)item.Tag != Glyph.None && item.Image != null && item.Image.Tag is int && (int)item.Image.Tag != Theme.Text.ToArgb()) {
                // The new image is assigned before the old one is disposed, so the item never
                // holds a disposed bitmap.
                var old = item.Image;
                item.Image = GlyphBitmap((Glyph)item.Tag, Theme.S(16), Theme.Text);
                old.Dispose();
            }
            // Separators keep their default padding so their height is unchanged.
            if (!(item is ToolStripSeparator)) item.Padding = new Padding(Theme.S(4), Theme.S(5), Theme.S(8), Theme.S(5));
            var sub = item as ToolStripMenuItem;
            if (sub != null) {
                // Each dropdown gets its own renderer instance; the color table reads Theme at
                // paint time, so colors follow the current theme.
                sub.DropDown.Renderer = new ThemedMenuRenderer();
                sub.DropDown.BackColor = Theme.SurfaceElevated;
                foreach (ToolStripItem child in sub.DropDownItems) StyleMenuItem(child);
            }
        }

        /// <summary>아이콘(<see cref="GlyphBitmap"/>)이 달린 메뉴 항목. <paramref name="onClick"/>이 오면 클릭에 연결한다.</summary>
        public static ToolStripMenuItem MenuItem(string text, Glyph glyph, EventHandler onClick) {
            var item = new ToolStripMenuItem(text);
            // With Glyph.None no image is made, but the Tag is still set so StyleMenuItem can read
            // it.
            if (glyph != Glyph.None) item.Image = GlyphBitmap(glyph, Theme.S(16), Theme.Text);
            if (onClick != null) item.Click += onClick;
            item.Tag = glyph;
            return item;
        }

        /// <summary>아이콘 사진: <paramref name="glyph"/>을 <paramref name="color"/>로 그린다. 사진 태그에 색 값을 담아 다시 그릴지 판단한다(<see cref="StyleMenuItem"/>).</summary>
        public static Bitmap GlyphBitmap(Glyph glyph, int size, Color color) {
            Bitmap bmp = new Bitmap(size, size); bmp.Tag = color.ToArgb();
            using (Graphics gr = Graphics.FromImage(bmp)) {
                gr.Clear(Color.Transparent);
                // The stroke width grows with size but never falls below 1.4; size 16 gives 1.6,
                // and size 12 gives 1.4.
                Glyphs.Draw(gr, glyph, new RectangleF(0f, 0f, size, size), color, Math.Max(1.4f, size / 10f));
            }
            return bmp;
        }

        /// <summary>색 둥근 점 사진</summary>
        public static Bitmap ColorSwatch(Color color, int size) {
            Bitmap bmp = new Bitmap(size, size);
            using (Graphics gr = Graphics.FromImage(bmp)) {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.Clear(Color.Transparent);
                // A 2-pixel inset on every side leaves room for antialiasing; size 16 draws a
                // 12-pixel circle.
                using (var b = new SolidBrush(color)) gr.FillEllipse(b, 2, 2, size - 4, size - 4);
            }
            return bmp;
        }

        /// <summary>여백까지 들어간 알약 칩 크기(<see cref="DrawPill"/>).</summary>
        public static Size MeasurePill(Graphics g, string text, Font font, bool withGlyph) {
            Size t = TextRenderer.MeasureText(g, text ?? "", font, Size.Empty, TextFormatFlags.NoPadding);
            // The 16 extra width with a glyph equals the 12-pixel glyph plus its 4-pixel gap;
            // height is at least 22, or text height plus 6 if larger.
            return new Size(t.Width + Theme.S(withGlyph ? 36 : 20), Math.Max(Theme.S(22), t.Height + Theme.S(6)));
        }

        /// <summary>알약 칩: 옅게 섞은 채운 바탕 + 테두리 + 선택적 아이콘 + 글자. 그린 칸을 돌려준다.</summary>
        public static Rectangle DrawPill(Graphics g, Rectangle bounds, string text, Color color, Glyph glyph, Font font, bool alignRight) {
            Size desired = MeasurePill(g, text, font, glyph != Glyph.None);
            // The chip is clipped to the bounds. Example, if Theme.S(n) is n: bounds 200x30 and
            // text 50x15 with a glyph give desired 86x22, so pw = 86 and ph = 22.
            int pw = Math.Min(desired.Width, bounds.Width), ph = Math.Min(desired.Height, bounds.Height);
            // Continuing: with alignRight, px = bounds.Right - 86, and py = bounds.Top + (30 - 22)
            // / 2 = bounds.Top + 4, so the chip is centered vertically.
            int px = alignRight ? bounds.Right - pw : bounds.Left, py = bounds.Top + (bounds.Height - ph) / 2;
            // The half-pixel offset and one-pixel-smaller size keep the antialiased outline on
            // whole pixels inside the chip.
            var rc = new RectangleF(px + 0.5f, py + 0.5f, pw - 1, ph - 1);
            var prev = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            Color card = Theme.Card;
            // A corner radius of half the height makes the ends fully round; fill and border use
            // different blend amounts of the same color with the card color.
            Theme.FillRound(g, Theme.Blend(card, color, Theme.IsDark ? 16 : 10), rc, ph / 2f);
            Theme.DrawRound(g, Theme.Blend(card, color, Theme.IsDark ? 75 : 70), rc, ph / 2f, 1f);
            // Text starts 9 after the left edge and moves past the glyph and its gap; in the
            // example tx = px + 25.
            int tx = px + Theme.S(9);
            if (glyph != Glyph.None) {
                int gp = Theme.S(12);
                Glyphs.Draw(g, glyph, new RectangleF(tx, py + (ph - gp) / 2f, gp, gp), color, Math.Max(1.3f, Theme.Sf(1.5f)));
                tx += gp + Theme.S(4);
            }
            g.SmoothingMode = prev;
            // Smoothing is restored before the text is drawn. The text width is the space from tx
            // to 4 short of the right edge (86 - 25 - 4 = 57 in the example), clamped at 0; longer
            // text ends in an ellipsis.
            TextRenderer.DrawText(g, text ?? "", font, new Rectangle(tx, py, Math.Max(0, px + pw - tx - Theme.S(4)), ph),
                color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            return new Rectangle(px, py, pw, ph);
        }

        /// <summary>작은 색 글자 태그(가운데 맞춤 글자)</summary>
        public static Rectangle DrawTag(Graphics g, Rectangle bounds, string text, Color color, Font font) {
            Size desired = TextRenderer.MeasureText(g, text ?? "", font, Size.Empty, TextFormatFlags.NoPadding);
            // The tag is the text plus 14 of width, and at least 20 tall, both clipped to the
            // bounds; it is always left-aligned at bounds.Left.
            int tw = Math.Min(bounds.Width, desired.Width + Theme.S(14)), th = Math.Min(bounds.Height, Math.Max(Theme.S(20), desired.Height + Theme.S(4)));
            int ty = bounds.Top + (bounds.Height - th) / 2;
            var rc = new Rectangle(bounds.Left, ty, tw, th);
            var prev = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, Theme.Blend(Theme.Card, color, Theme.IsDark ? 22 : 12), rc, Theme.Sf(4f));
            g.SmoothingMode = prev;
            // The text color is moved toward white in dark mode and toward black in light mode, so
            // it stays readable on the tinted fill.
            TextRenderer.DrawText(g, text ?? "", font, rc, Theme.IsDark ? Theme.Blend(color, Color.White, 35) : Theme.Blend(color, Color.Black, 25),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return rc;
        }

        /// <summary>출처 이름의 색 — 알려진 출처는 고유 색, 그 밖의 출처는 중립 색</summary>
        public static Color SourceColor(string source) {
            // The lookup trims and lowercases its input, so " GitHub " maps to the same color as
            // "github"; null is treated as empty.
            switch ((source ?? "").Trim().ToLowerInvariant()) {
                case "github": return Color.FromArgb(140, 150, 250);
                case "chocolatey": return Color.FromArgb(128, 176, 92);
                case "winget": return Color.FromArgb(60, 160, 230);
                case "scoop": return Color.FromArgb(90, 190, 180);
                case "portableapps": return Color.FromArgb(220, 150, 60);
                case "sourceforge": return Color.FromArgb(230, 120, 60);
                case "website": return Color.FromArgb(150, 160, 175);
                case "filehorse": return Color.FromArgb(200, 110, 170);
            }
            // Null, empty and unknown sources all get this neutral color.
            return Color.FromArgb(130, 140, 155);
        }

        /// <summary>문자열 lParam용 SendMessage(EM_SETCUEBANNER).</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>포인터 lParam용 SendMessage(TTM_POP).</summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessagePtr(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags); // GA_ROOTOWNER = 2

        /// <summary>
        /// Returning false from the callback would stop EnumThreadWindows early.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

        /// <summary>
        /// Returns the length of the copied class name; 0 means the call failed.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int count);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);
    }

    /// <summary>메뉴 렌더러: 테마(Theme.*)의 배경 / 글자 / 강조색, 둥근 모서리 없음.</summary>
    internal sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer {
        /// <summary>
        /// The base renderer takes its colors from ThemedColorTable; RoundedEdges = false gives
        /// square corners.
        /// </summary>
        public ThemedMenuRenderer() : base(new ThemedColorTable()) { RoundedEdges = false; }

        /// <summary>
        /// Disabled items use the theme's disabled color instead of the item's own ForeColor.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.DisabledText;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
            e.ArrowColor = Theme.Muted;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
            var r = e.ImageRectangle;
            // Base is not called, so only the accent check glyph is drawn in the image rectangle,
            // without the default check box.
            Glyphs.Draw(e.Graphics, Glyph.Check, r, Theme.Accent, Theme.Sf(1.8f));
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            // Replaces the default separator with a single line at the item's vertical middle,
            // inset 8 (scaled) from each side.
            int y = e.Item.Height / 2;
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Theme.S(8), y, e.Item.Width - Theme.S(8), y);
        }
    }

    /// <summary>
    /// Each getter reads Theme at the moment of painting, so a theme change shows on the next
    /// repaint. Equal gradient begin, middle and end colors give flat fills.
    /// </summary>
    internal sealed class ThemedColorTable : ProfessionalColorTable {
        public override Color ToolStripDropDownBackground { get { return Theme.SurfaceElevated; } }
        public override Color ImageMarginGradientBegin { get { return Theme.SurfaceElevated; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.SurfaceElevated; } }
        public override Color ImageMarginGradientEnd { get { return Theme.SurfaceElevated; } }
        public override Color MenuBorder { get { return Theme.StrongBorder; } }
        public override Color MenuItemBorder { get { return Theme.SelectionBorder; } }
        public override Color MenuItemSelected { get { return Theme.Selection; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.Selection; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.Selection; } }
        public override Color MenuItemPressedGradientBegin { get { return Theme.Selection; } }
        public override Color MenuItemPressedGradientEnd { get { return Theme.Selection; } }
        public override Color SeparatorDark { get { return Theme.Border; } }
        public override Color SeparatorLight { get { return Theme.Border; } }
        public override Color CheckBackground { get { return Theme.Selection; } }
        public override Color CheckSelectedBackground { get { return Theme.Selection; } }
        public override Color CheckPressedBackground { get { return Theme.Selection; } }
        public override Color ToolStripBorder { get { return Theme.Border; } }
        public override Color ToolStripGradientBegin { get { return Theme.Card; } }
        public override Color ToolStripGradientMiddle { get { return Theme.Card; } }
        public override Color ToolStripGradientEnd { get { return Theme.Card; } }
    }
}
