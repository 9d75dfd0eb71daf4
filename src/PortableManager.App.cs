/*
 * Keeps the application's colour, font and spacing tokens as static state and applies them to
 * Windows Forms controls, both when controls are first built and when the theme changes while
 * windows are open. Configure fills every colour token for one named theme and derives the rest by
 * blending. S, P and Font scale sizes by the factor that InitializeScale takes from the screen DPI
 * or an environment override. ApplyControlTree and StyleControl push the current tokens onto a
 * control tree, while ApplyNativeTheme and ApplyWindowChrome register handles for native scroll
 * bar, list header and title bar theming, which RefreshNativeParts reapplies later. RecolorTree
 * takes two palettes from CapturePalette, works out which token each colour came from in the
 * first, and swaps in that token's value from the second; a weak table remembers each control's
 * roles without keeping the control alive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;
using PortableManager.App.Controls;

namespace PortableManager.App {
    /// <summary>
    /// All state is static, so the program has exactly one active theme and one scale factor at a
    /// time, and no member takes a lock.
    /// </summary>
    internal static class Theme {
        public const string FontFamilyName = "맑은 고딕";
        public const float BodyFontSize = 11f;
        /// <summary>
        /// Spacing constants are unscaled design units and go through S() before use; for example,
        /// S(Space12) at scale 1.5 gives 18.
        /// </summary>
        public const int Space4 = 4, Space8 = 8, Space12 = 12, Space16 = 16, Space24 = 24;

        /// <summary>
        /// Runs once before Theme is first used. It builds the registries and lookup tables, then
        /// calls Configure, so the Dark palette is active until another theme is chosen.
        /// </summary>
        static Theme() {
            StyledButtons = new HashSet<Button>();
            StyledCombos = new HashSet<ComboBox>();
            FontCache = new Dictionary<string, Font>(StringComparer.Ordinal);
            // Canonical theme ids. NormalizeThemeId returns entries from this array, so callers
            // always get this exact casing.
            ThemeIds = new[] { "Dark", "CalmBlue", "Graphite", "Normal", "Blue", "Pastel" };
            _uiScale = 1f;
            // Background roles, in the order FindRole tries them for a back colour. The order
            // matters because some tokens share a value. In the light themes Card,
            // SurfaceElevated, ControlBack and ButtonBack are all white, so a white background
            // with no remembered role resolves to Card, the first of them listed.
            BackRoles = new[] {
                "Background", "Card", "SurfaceAlt", "SurfaceElevated", "ControlBack", "ButtonBack",
                "Hover", "Selection", "Sidebar", "SidebarHover", "SidebarActive", "DisabledBack",
                "ButtonHover", "Border", "StrongBorder", "WarningTint", "SuccessTint", "HelpMatchBack",
                "Accent", "AccentHover" };
            // Foreground roles, tried first for text colours. Accent and AccentHover appear in
            // both lists, so those values match whichever list is searched first.
            ForeRoles = new[] {
                "Text", "Muted", "Accent", "AccentText", "Success", "Warning", "Danger",
                "Info", "DisabledText", "CautionText", "HelpAccent", "AccentHover", "SidebarText",
                "SidebarMuted" };
            // Per-control memo of the role each colour last matched. ConditionalWeakTable holds
            // its keys weakly, so entries go away with their controls and need no Disposed
            // handler.
            Roles = new ConditionalWeakTable<object, RoleMemo>();
            // Control's ShouldSerializeBackColor and ShouldSerializeForeColor are found by
            // reflection, including non-public members. HasOwnColor calls them to tell a colour
            // set on the control itself from one inherited from its parent. If the lookup fails
            // the field is null, and every control is then treated as having its own colour.
            OwnBackColor = typeof(Control).GetMethod(
                "ShouldSerializeBackColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            OwnForeColor = typeof(Control).GetMethod(
                "ShouldSerializeForeColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Cache of writable Color fields for each concrete control type, filled by
            // RecolorFields the first time it meets that type.
            ColorFields = new Dictionary<Type, FieldInfo[]>();
            // Twelve fixed colours that Configure never changes. The last entry equals the
            // fallback grey that CategoryAccentColor returns.
            CategoryPalette = new[] {
                Color.FromArgb(61, 139, 255), Color.FromArgb(45, 181, 190), Color.FromArgb(61, 190, 122),
                Color.FromArgb(151, 106, 214), Color.FromArgb(222, 153, 50), Color.FromArgb(216, 78, 92),
                Color.FromArgb(74, 132, 202), Color.FromArgb(83, 156, 132), Color.FromArgb(214, 112, 170),
                Color.FromArgb(170, 150, 60), Color.FromArgb(230, 110, 60), Color.FromArgb(120, 132, 146) };
            // Registries of lists, native-themed controls and forms whose native parts need
            // theming again after a switch. Each entry is added once and removed by a Disposed
            // handler attached when it is registered.
            DarkHeaderLists = new HashSet<ListView>();
            NativeThemed = new HashSet<Control>();
            ChromeForms = new HashSet<Form>();
            Configure("Dark");
        }

        private static readonly HashSet<Button> StyledButtons;
        private static readonly HashSet<ComboBox> StyledCombos;
        private static readonly Dictionary<string, Font> FontCache;
        public static readonly string[] ThemeIds;
        /// <summary>
        /// The initializer and the static constructor both set 1, so S and Font use unscaled sizes
        /// until InitializeScale runs.
        /// </summary>
        private static float _uiScale = 1f;

        /// <summary>
        /// Filled lazily by TokenProperties and never reset, since the set of properties does not
        /// change at run time.
        /// </summary>
        private static PropertyInfo[] _tokenProperties;
        private static readonly string[] BackRoles;
        private static readonly string[] ForeRoles;
        private static readonly ConditionalWeakTable<object, RoleMemo> Roles;
        private static readonly MethodInfo OwnBackColor;
        private static readonly MethodInfo OwnForeColor;
        private static readonly Dictionary<Type, FieldInfo[]> ColorFields;

        // ── 카테고리 컬러 팔레트 ────────────────────────────────────
        public static readonly Color[] CategoryPalette;

        private static readonly HashSet<ListView> DarkHeaderLists;
        private static readonly HashSet<Control> NativeThemed;
        private static readonly HashSet<Form> ChromeForms;

        /// <summary>
        /// Win32 entry points used to re-theme handles that already exist. Every call site runs
        /// them inside a try block that swallows exceptions, so a missing function leaves the
        /// control as it is.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendPointMessage(IntPtr hWnd, int msg, IntPtr wParam, ref Point lParam);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int bar, bool show);
        private const int EM_GETSCROLLPOS = 0x04dd; // 1245
        private const int EM_SETSCROLLPOS = 0x04de; // 1246

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string appName, string idList);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendListViewMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Holds the canonical id of the applied palette. PreviewColors relies on it to restore the
        /// theme afterwards.
        /// </summary>
        public static string Name { get; private set; }
        /// <summary>
        /// Chooses between the dark and light variants of the derived tokens, native window themes,
        /// owner-drawn list headers and the title bar.
        /// </summary>
        public static bool IsDark { get; private set; }

        /// <summary>
        /// Maps a theme id to its display label, ignoring case and surrounding spaces. Null,
        /// "normal" and any unknown id all get the default light label, which matches Configure's
        /// fallback.
        /// </summary>
        public static string ThemeLabel(string id) {
            switch ((id ?? "").Trim().ToLowerInvariant()) {
                case "dark": return "딥 다크";
                case "calmblue": return "차분한 블루";
                case "graphite": return "다크 모드";
                case "blue": return "라이트 · 블루";
                case "pastel": return "라이트 · 파스텔";
                default: return "라이트 (기본)";
            }
        }

        /// <summary>
        /// Collapses the six UI themes to four engine theme names. All three dark palettes map to
        /// "Dark", and null or unknown ids map to "Normal".
        /// </summary>
        public static string EngineThemeFor(string id) {
            switch ((id ?? "").Trim().ToLowerInvariant()) {
                case "dark": case "calmblue": case "graphite": return "Dark";
                case "blue": return "Blue";
                case "pastel": return "Pastel";
                default: return "Normal";
            }
        }

        /// <summary>
        /// Returns the ThemeIds entry that matches the trimmed id, ignoring case. Null, blank and
        /// unknown ids become "Normal", so the result can always be passed to Configure.
        /// </summary>
        public static string NormalizeThemeId(string id) {
            foreach (string known in ThemeIds) {
                if (known.Equals((id ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return known;
            }
            return "Normal";
        }

        /// <summary>
        /// Colour tokens are written only by Configure. CapturePalette reads every public static
        /// Color property by reflection, so a token added here joins the snapshots and role
        /// matching without further changes.
        /// </summary>
        public static Color Background { get; private set; }
        public static Color Card { get; private set; }
        public static Color SurfaceElevated { get; private set; }
        public static Color SurfaceAlt { get; private set; }
        public static Color Hover { get; private set; }
        public static Color Selection { get; private set; }
        public static Color SelectionBorder { get; private set; }
        public static Color Sidebar { get; private set; }
        public static Color SidebarHover { get; private set; }
        public static Color SidebarText { get; private set; }
        public static Color SidebarMuted { get; private set; }
        public static Color SidebarActive { get; private set; }
        public static Color SidebarActiveIcon { get; private set; }
        public static Color SidebarEdge { get; private set; }
        public static Color BadgeText { get; private set; }
        public static Color Text { get; private set; }
        public static Color Muted { get; private set; }
        public static Color DisabledText { get; private set; }
        public static Color DisabledBack { get; private set; }
        public static Color Accent { get; private set; }
        public static Color AccentHover { get; private set; }
        public static Color AccentText { get; private set; }
        public static Color ControlBack { get; private set; }
        public static Color ButtonBack { get; private set; }
        public static Color ButtonHover { get; private set; }
        public static Color Border { get; private set; }
        public static Color StrongBorder { get; private set; }
        public static Color HelpAccent { get; private set; }
        public static Color HelpMarkerRing { get; private set; }
        public static Color HelpMarkerGlyph { get; private set; }
        public static Color HelpMarkerFill { get; private set; }
        public static Color HelpMarkerHoverRing { get; private set; }
        public static Color HelpMarkerHoverFill { get; private set; }
        public static Color HelpMarkerHoverGlyph { get; private set; }
        public static Color Success { get; private set; }
        public static Color Warning { get; private set; }
        public static Color Danger { get; private set; }
        public static Color Info { get; private set; }
        /// <summary>
        /// These are computed on each read from the current tokens, so they follow Configure
        /// without being stored; as public static Color properties they also appear in snapshots.
        /// Example in Dark: WarningTint = Blend(Card 24,28,33, Warning 240,163,58, 10) =
        /// (45,41,35).
        /// </summary>
        public static Color CautionText { get { return Blend(Warning, Text, IsDark ? 18 : 28); } }
        public static Color WarningTint { get { return Blend(Card, Warning, 10); } }
        public static Color SuccessTint { get { return Blend(Card, Success, 10); } }
        public static Color HelpMatchBack { get { return Blend(Card, HelpAccent, 45); } }

        public static float UiScale { get { return _uiScale; } }

        public static void InitializeScale() {
            // Starts from the screen DPI relative to 96, so 144 DPI gives 1.5. If no screen
            // Graphics can be obtained, the catch keeps the unscaled factor.
            float scale = 1f;
            try {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            } catch { scale = 1f; }
            string env = Environment.GetEnvironmentVariable("PORTABLE_MANAGER_UI_SCALE");
            float forced;
            // The override is parsed with the invariant culture, so "1.25" works under any locale.
            // It replaces the measured value only when it lies between 0.75 and 3.
            if (!String.IsNullOrWhiteSpace(env) && float.TryParse(env, NumberStyles.Float, CultureInfo.InvariantCulture, out forced)
                && forced >= 0.75f && forced <= 3f) scale = forced;
            // Guards the measured value. An accepted override already lies between 0.75 and 3, so
            // it always passes.
            if (scale < 0.75f || scale > 4f) scale = 1f;
            // Cached fonts are dropped only when the factor really changes. The cache keys already
            // include the scale, so stale entries would never be returned anyway.
            if (Math.Abs(scale - _uiScale) > 0.001f) {
                _uiScale = scale;
                FontCache.Clear();
            }
        }

        /// <summary>
        /// Scales design pixels and rounds with Math.Round's default to-even rule: at scale 1.5,
        /// S(5) = 7.5 becomes 8, but S(3) = 4.5 becomes 4.
        /// </summary>
        public static int S(int value) { return (int)Math.Round(value * _uiScale); }
        public static float Sf(float value) { return value * _uiScale; }
        public static Size S(int width, int height) { return new Size(S(width), S(height)); }
        public static Padding P(int all) { return new Padding(S(all)); }
        /// <summary>
        /// Each side is scaled and rounded on its own, so the sides can round differently from a
        /// scaled total.
        /// </summary>
        public static Padding P(int left, int top, int right, int bottom) {
            return new Padding(S(left), S(top), S(right), S(bottom));
        }

        public static Font Font(float points) { return Font(points, FontStyle.Regular); }
        /// <summary>
        /// Keeps one Font per size, style and scale. The key is built with the invariant culture,
        /// so 11 points regular at scale 1.25 is always "11.00|0|1.250". Points are converted to
        /// pixels at 96 per inch and then scaled, so 11 pt at 1.25 becomes about 18.33 px.
        /// StyleControl treats any pixel-unit font as already themed. Returned fonts are shared
        /// cache entries, so callers must not dispose them.
        /// </summary>
        public static Font Font(float points, FontStyle style) {
            string key = points.ToString("0.00", CultureInfo.InvariantCulture) + "|" + (int)style + "|"
                + _uiScale.ToString("0.000", CultureInfo.InvariantCulture);
            Font cached;
            if (!FontCache.TryGetValue(key, out cached)) {
                float pixels = points * 96f / 72f * _uiScale;
                cached = new Font(FontFamilyName, pixels, style, GraphicsUnit.Pixel);
                FontCache[key] = cached;
            }
            return cached;
        }

        /// <summary>
        /// Each read goes through the cache, so these return the font for the current scale once
        /// InitializeScale has changed it.
        /// </summary>
        public static Font PageTitleFont { get { return Font(18f, FontStyle.Bold); } }
        public static Font SectionTitleFont { get { return Font(13f, FontStyle.Bold); } }
        public static Font BodyFont { get { return Font(BodyFontSize); } }
        public static Font BodyBoldFont { get { return Font(BodyFontSize, FontStyle.Bold); } }
        public static Font ItemTitleFont { get { return Font(11.5f, FontStyle.Bold); } }
        public static Font MetaFont { get { return Font(10f); } }
        public static Font BadgeFont { get { return Font(9f, FontStyle.Bold); } }
        public static Font CaptionFont { get { return Font(10.25f, FontStyle.Bold); } }

        /// <summary>
        /// Replaces the stored colour tokens for the named theme, matched ignoring case and
        /// surrounding spaces. Blank or unknown names fall through to the light branch and set Name
        /// to "Normal". Only the static values change: existing controls keep their colours until
        /// RecolorTree or the styling methods run again.
        /// </summary>
        public static void Configure(string name) {
            string normalized = String.IsNullOrWhiteSpace(name) ? "Normal" : name.Trim();
            if (normalized.Equals("CalmBlue", StringComparison.OrdinalIgnoreCase)) {
                Name = "CalmBlue"; IsDark = true;
                Background = Color.FromArgb(19, 26, 37); Card = Color.FromArgb(26, 35, 49);
                SurfaceElevated = Color.FromArgb(33, 44, 60); SurfaceAlt = Color.FromArgb(30, 40, 55);
                Hover = Color.FromArgb(36, 48, 66); Sidebar = Color.FromArgb(14, 20, 29);
                SidebarHover = Color.FromArgb(32, 43, 59); SidebarText = Color.FromArgb(229, 235, 243);
                SidebarMuted = Color.FromArgb(138, 152, 171); Text = Color.FromArgb(226, 232, 240);
                Muted = Color.FromArgb(150, 164, 182); DisabledText = Color.FromArgb(96, 110, 128);
                DisabledBack = Color.FromArgb(31, 41, 56);
                Accent = Color.FromArgb(92, 145, 214); AccentHover = Color.FromArgb(116, 163, 224);
                AccentText = Color.White; ControlBack = Color.FromArgb(21, 29, 41);
                ButtonBack = Color.FromArgb(36, 48, 65); ButtonHover = Color.FromArgb(46, 60, 80);
                Border = Color.FromArgb(46, 59, 77); StrongBorder = Color.FromArgb(67, 84, 107);
                HelpAccent = Color.FromArgb(242, 192, 80); Success = Color.FromArgb(84, 184, 130);
                Warning = Color.FromArgb(226, 164, 76); Danger = Color.FromArgb(226, 104, 112);
                Info = Color.FromArgb(128, 145, 166);
            } else if (normalized.Equals("Graphite", StringComparison.OrdinalIgnoreCase)) {
                Name = "Graphite"; IsDark = true;
                Background = Color.FromArgb(24, 24, 26);
                Card = Color.FromArgb(32, 32, 35); SurfaceElevated = Color.FromArgb(41, 41, 45);
                SurfaceAlt = Color.FromArgb(37, 37, 40);
                Hover = Color.FromArgb(45, 45, 49); Sidebar = Color.FromArgb(18, 18, 20);
                SidebarHover = Color.FromArgb(42, 42, 46); SidebarText = Color.FromArgb(238, 238, 240);
                SidebarMuted = Color.FromArgb(150, 150, 156); Text = Color.FromArgb(236, 236, 239);
                Muted = Color.FromArgb(163, 163, 170); DisabledText = Color.FromArgb(106, 106, 112);
                DisabledBack = Color.FromArgb(38, 38, 41);
                Accent = Color.FromArgb(79, 145, 232); AccentHover = Color.FromArgb(106, 163, 240);
                AccentText = Color.White; ControlBack = Color.FromArgb(27, 27, 30);
                ButtonBack = Color.FromArgb(45, 45, 49); ButtonHover = Color.FromArgb(58, 58, 63);
                Border = Color.FromArgb(55, 55, 60); StrongBorder = Color.FromArgb(80, 80, 86);
                HelpAccent = Color.FromArgb(250, 196, 64); Success = Color.FromArgb(76, 190, 120);
                Warning = Color.FromArgb(234, 164, 64); Danger = Color.FromArgb(236, 98, 104);
                Info = Color.FromArgb(142, 142, 150);
            } else if (normalized.Equals("Dark", StringComparison.OrdinalIgnoreCase)) {
                Name = "Dark"; IsDark = true;
                Background = Color.FromArgb(17, 20, 24); Card = Color.FromArgb(24, 28, 33);
                SurfaceElevated = Color.FromArgb(31, 36, 42); SurfaceAlt = Color.FromArgb(28, 32, 38);
                Hover = Color.FromArgb(34, 40, 47); Sidebar = Color.FromArgb(11, 13, 16);
                SidebarHover = Color.FromArgb(28, 33, 40); SidebarText = Color.FromArgb(236, 240, 245);
                SidebarMuted = Color.FromArgb(140, 151, 163); Text = Color.FromArgb(232, 236, 241);
                Muted = Color.FromArgb(154, 165, 177); DisabledText = Color.FromArgb(98, 108, 119);
                DisabledBack = Color.FromArgb(30, 34, 40);
                Accent = Color.FromArgb(61, 139, 255); AccentHover = Color.FromArgb(94, 158, 255);
                AccentText = Color.White; ControlBack = Color.FromArgb(19, 23, 28);
                ButtonBack = Color.FromArgb(34, 40, 47); ButtonHover = Color.FromArgb(44, 51, 60);
                Border = Color.FromArgb(44, 51, 59); StrongBorder = Color.FromArgb(64, 74, 86);
                HelpAccent = Color.FromArgb(255, 196, 54); Success = Color.FromArgb(61, 190, 122);
                Warning = Color.FromArgb(240, 163, 58); Danger = Color.FromArgb(239, 90, 99);
                Info = Color.FromArgb(124, 139, 153);
            } else {
                // The three light themes differ only in accent and canvas. Every other light token
                // is fixed or blended from these two. Example for Normal: Hover = Blend(White,
                // 47,111,235, 6) = (242,246,253).
                IsDark = false;
                Color lightAccent = Color.FromArgb(47, 111, 235);
                Color lightCanvas = Color.FromArgb(238, 241, 245);
                if (normalized.Equals("Blue", StringComparison.OrdinalIgnoreCase)) {
                    Name = "Blue"; lightAccent = Color.FromArgb(24, 110, 196);
                    lightCanvas = Color.FromArgb(232, 239, 247);
                } else if (normalized.Equals("Pastel", StringComparison.OrdinalIgnoreCase)) {
                    Name = "Pastel"; lightAccent = Color.FromArgb(160, 78, 124);
                    lightCanvas = Color.FromArgb(246, 239, 243);
                } else Name = "Normal";
                Background = lightCanvas; Card = Color.White; SurfaceElevated = Color.White;
                SurfaceAlt = Blend(lightCanvas, Color.White, 55);
                Hover = Blend(Color.White, lightAccent, 6);
                Text = Color.FromArgb(28, 35, 43); Muted = Color.FromArgb(88, 99, 113);
                Sidebar = Blend(lightCanvas, lightAccent, 7); SidebarHover = Blend(lightCanvas, lightAccent, 15);
                SidebarText = Text; SidebarMuted = Muted;
                DisabledText = Color.FromArgb(150, 158, 168); DisabledBack = Color.FromArgb(235, 238, 242);
                Accent = lightAccent; AccentHover = Blend(lightAccent, Color.Black, 12);
                AccentText = Color.White; ControlBack = Color.White; ButtonBack = Color.White;
                ButtonHover = Blend(Color.White, lightAccent, 8);
                Border = Color.FromArgb(213, 219, 227); StrongBorder = Color.FromArgb(170, 180, 193);
                HelpAccent = Color.FromArgb(196, 120, 0);
                Success = Color.FromArgb(28, 150, 86); Warning = Color.FromArgb(196, 118, 14);
                Danger = Color.FromArgb(206, 55, 67); Info = Color.FromArgb(96, 112, 128);
            }
            // These tokens are derived in every theme from the values just set, so they must stay
            // after the branches. Example in Dark: Selection = Blend(Card 24,28,33, Accent
            // 61,139,255, 24) = (32,54,86).
            Selection = Blend(Card, Accent, IsDark ? 24 : 13);
            SelectionBorder = Blend(Card, Accent, IsDark ? 70 : 60);
            SidebarActive = Blend(Sidebar, Accent, IsDark ? 26 : 20);
            SidebarActiveIcon = IsDark ? Blend(Accent, Color.White, 25) : Blend(Accent, Color.Black, 8);
            SidebarEdge = Border;
            BadgeText = IsDark ? Background : Text;
            HelpMarkerRing = IsDark ? Blend(Accent, Color.White, 18) : Accent;
            HelpMarkerGlyph = IsDark ? Blend(Accent, Color.White, 34) : Blend(Accent, Color.Black, 14);
            HelpMarkerFill = Blend(Card, Accent, IsDark ? 16 : 9);
            HelpMarkerHoverRing = IsDark ? Blend(Accent, Color.White, 26) : Blend(Accent, Color.Black, 10);
            HelpMarkerHoverFill = Accent;
            HelpMarkerHoverGlyph = AccentText;
        }

        // 팔레트 미리보기 — 끝나면 현재 적용 팔레트로 복원
        public static Color[] PreviewColors(string id) {
            // Applies the requested palette just long enough to read four tokens, returned in the
            // order Background, Card, Accent, Text. Configure overwrites the shared statics, so
            // any code that reads Theme during this call sees the previewed colours.
            string prior = Name;
            try { Configure(NormalizeThemeId(id)); return new[] { Background, Card, Accent, Text }; }
            finally { Configure(prior); }
        }

        #region 실시간 적용 — 팔레트 스냅샷과 컨트롤 트리 재채색

        // 토큰 속성은 리플렉션으로 한 번 모아 두고, 그 이후 Configure가 토큰을 새로 할당해도
        // 스냅샷이 따라가도록 항상 '현재 Theme 정적 속성'에서 읽는다(값 사본 금지).
        private static PropertyInfo[] TokenProperties {
            // Collects every public static Color property that has no index parameters, including
            // the computed ones such as WarningTint. The list is sorted by name with an ordinal
            // comparison, so it has the same order on every run.
            get {
                if (_tokenProperties == null) {
                    var list = new List<PropertyInfo>();
                    foreach (PropertyInfo p in typeof(Theme).GetProperties(BindingFlags.Public | BindingFlags.Static)) {
                        if (p.PropertyType == typeof(Color) && p.GetIndexParameters().Length == 0) list.Add(p);
                    }
                    list.Sort((a, b) => String.CompareOrdinal(a.Name, b.Name));
                    _tokenProperties = list.ToArray();
                }
                return _tokenProperties;
            }
        }

        /// <summary>
        /// A map from role name to colour, plus the theme's name and darkness. A pair of these, one
        /// for the current colours and one for the target, drives every recolour step.
        /// </summary>
        internal sealed class Palette {
            public string Name;
            public bool IsDark;
            public readonly Dictionary<string, Color> Tokens = new Dictionary<string, Color>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Role names last resolved for a control's BackColor and ForeColor. Each stays null until
        /// a match is found.
        /// </summary>
        private sealed class RoleMemo {
            public string Back;
            public string Fore;
        }

        // 전부 정적 토큰(색 값)만 담는 스냅샷 — GDI 핸들 없음, 폼 수명과 무관하게 남아도 안전
        public static Palette CapturePalette() {
            // Each token is read through its property getter at call time, so a palette captured
            // before Configure keeps the old values while Theme moves on.
            var palette = new Palette { Name = Name, IsDark = IsDark };
            foreach (PropertyInfo p in TokenProperties) {
                palette.Tokens[p.Name] = (Color)p.GetValue(null, null);
            }
            return palette;
        }

        /// <summary>
        /// Finds a token in `from` whose ARGB equals `color`. Empty and fully transparent colours
        /// return null, so transparent backgrounds are never remapped. A remembered role wins while
        /// it still matches, which keeps a control on the same token when several tokens share a
        /// value. After that come the preferred list, then the other list, then any token. Example:
        /// in Normal, a white TextBox background with no memo resolves to Card, but with memo
        /// ControlBack it stays ControlBack; in Dark those roles are 24,28,33 and 19,23,28.
        /// </summary>
        internal static string FindRole(Palette from, Color color, bool back, string remembered) {
            if (from == null || color.IsEmpty || color.A == 0) return null;
            int argb = color.ToArgb();
            Color probe;
            if (remembered != null && from.Tokens.TryGetValue(remembered, out probe) && probe.ToArgb() == argb) {
                return remembered;
            }
            foreach (string role in back ? BackRoles : ForeRoles) {
                if (from.Tokens.TryGetValue(role, out probe) && probe.ToArgb() == argb) return role;
            }
            foreach (string role in back ? ForeRoles : BackRoles) {
                if (from.Tokens.TryGetValue(role, out probe) && probe.ToArgb() == argb) return role;
            }
            // Last resort for tokens in neither list, such as SelectionBorder or the help marker
            // colours.
            foreach (KeyValuePair<string, Color> pair in from.Tokens) {
                if (pair.Value.ToArgb() == argb) return pair.Key;
            }
            return null;
        }

        /// <summary>
        /// Stateless lookup: finds the colour's role in `from` and returns that role's value in
        /// `to`. A colour with no role, or a role missing from `to`, comes back unchanged.
        /// </summary>
        internal static Color MapColor(Palette from, Palette to, Color color, bool back) {
            string role = FindRole(from, color, back, null);
            Color mapped;
            return role != null && to.Tokens.TryGetValue(role, out mapped) ? mapped : color;
        }

        /// <summary>
        /// Returns true when the control carries its own colour for that property rather than an
        /// inherited one. Only own colours are remapped, because inherited colours follow the
        /// parent once the parent changes. A missing method or a failed call counts as an own
        /// colour.
        /// </summary>
        private static bool HasOwnColor(Control control, bool back) {
            MethodInfo probe = back ? OwnBackColor : OwnForeColor;
            if (probe == null) return true;
            try { return (bool)probe.Invoke(control, null); } catch (Exception) { return true; }
        }

        /// <summary>
        /// Remaps the control's own BackColor and ForeColor, using and updating its memo. The
        /// assignment also runs when only the Color structs differ at the same ARGB, such as a
        /// FromArgb white against the named Color.White used by the light tokens, so the control
        /// ends up holding the palette's value.
        /// </summary>
        private static void RecolorOwn(Control control, Palette from, Palette to) {
            RoleMemo memo = Roles.GetOrCreateValue(control);
            if (HasOwnColor(control, true)) {
                string role = FindRole(from, control.BackColor, true, memo.Back);
                Color mapped;
                if (role != null && to.Tokens.TryGetValue(role, out mapped)) {
                    memo.Back = role; // 값 대입 전에 기억 — 재진입해도 다음 판정에 유효
                    if (mapped.ToArgb() != control.BackColor.ToArgb() || mapped != control.BackColor) control.BackColor = mapped;
                }
            }
            if (HasOwnColor(control, false)) {
                string role = FindRole(from, control.ForeColor, false, memo.Fore);
                Color mapped;
                if (role != null && to.Tokens.TryGetValue(role, out mapped)) {
                    memo.Fore = role;
                    if (mapped.ToArgb() != control.ForeColor.ToArgb() || mapped != control.ForeColor) control.ForeColor = mapped;
                }
            }
        }

        /// <summary>
        /// Walks the tree from root and returns how many controls it visited. `from` must describe
        /// the colours the controls carry now, and `to` the target colours. Null arguments or a
        /// disposed root do nothing and return 0.
        /// </summary>
        public static int RecolorTree(Control root, Palette from, Palette to) {
            if (root == null || root.IsDisposed || from == null || to == null) return 0;
            int count = 0;
            RecolorControl(root, from, to, ref count);
            return count;
        }

        /// <summary>
        /// For each control the order is: item and row colours, saved RichTextBox state, own
        /// colours, the control's own refresh or StyleControl, the label fix-up, Color fields,
        /// restored RichTextBox state, children, then IThemeRecolor. StyleControl reads the current
        /// statics, so the result matches `to` only when Configure has already applied the theme
        /// that `to` was captured from.
        /// </summary>
        private static void RecolorControl(Control control, Palette from, Palette to, ref int count) {
            if (control == null || control.IsDisposed) return;
            count++;
            var list = control as ListView;
            if (list != null) {
                // Item colours change only where they match a token; custom colours pass through
                // MapColor unchanged.
                foreach (ListViewItem item in list.Items) {
                    Color fore = MapColor(from, to, item.ForeColor, false);
                    if (fore.ToArgb() != item.ForeColor.ToArgb()) item.ForeColor = fore;
                    Color back = MapColor(from, to, item.BackColor, true);
                    if (back.ToArgb() != item.BackColor.ToArgb()) item.BackColor = back;
                }
            }
            var grid = control as DataGridView;
            if (grid != null) {
                DataGridViewCellStyle style;
                // Only rows that already own a style are touched, because reading DefaultCellStyle
                // on the other rows would create a style for each of them. Empty colours in a
                // style mean inherit and are left empty.
                foreach (DataGridViewRow row in grid.Rows) {
                    style = row.HasDefaultCellStyle ? row.DefaultCellStyle : null;
                    if (style == null) continue;
                    Color backDefault = style.BackColor;
                    if (!backDefault.IsEmpty) style.BackColor = MapColor(from, to, style.BackColor, true);
                    Color foreDefault = style.ForeColor;
                    if (!foreDefault.IsEmpty) style.ForeColor = MapColor(from, to, style.ForeColor, false);
                    Color selBack = style.SelectionBackColor;
                    if (!selBack.IsEmpty) style.SelectionBackColor = MapColor(from, to, style.SelectionBackColor, true);
                    if (!style.SelectionForeColor.IsEmpty) style.SelectionForeColor = MapColor(from, to, style.SelectionForeColor, false);
                }
            }
            var rich = control as RichTextBox;
            bool richReady = rich != null && rich.IsHandleCreated;
            var previousScroll = new Point(0, 0);
            int selectionStart = 0;
            int selectionLength = 0;
            if (richReady) {
                // Saved before any colour change and put back afterwards, so recolouring leaves
                // the caret, selection and scroll position where they were. This is done only once
                // a handle exists, because the messages need one. Where user32 is missing (Mono)
                // the scroll position is left as it is.
                try { SendPointMessage(rich.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref previousScroll); } catch (Exception) { }
                selectionStart = rich.SelectionStart;
                selectionLength = rich.SelectionLength;
            }

            // Kept before RecolorOwn and styling, so the ThemedLabel step below can compare
            // against the label's colour as it was before the switch.
            Color originalForeColor = control.ForeColor;
            RecolorOwn(control, from, to);

            // A control that implements IThemeColorRefresh refreshes itself from the two palettes.
            // Every other control is restyled from the current statics.
            IThemeColorRefresh schemeRefresh = control as IThemeColorRefresh;
            if (schemeRefresh != null) {
                schemeRefresh.RefreshThemeColors(from, to);
            } else {
                StyleControl(control);
            }

            // Restores a label's own role when the refresh or styling step moved it to another
            // token. Example: a label showing Muted is set to Text by styling. Its colour now
            // resolves to Text in `to`, from's Text differs from the old Muted value, and Muted is
            // a role in `from`, so the label receives `to`'s Muted.
            if (control is ThemedLabel) {
                string role = FindRole(to, control.ForeColor, false, null);
                Color current;
                if (role != null && from.Tokens.TryGetValue(role, out current) && current.ToArgb() != originalForeColor.ToArgb() && FindRole(from, originalForeColor, false, null) != null) {
                    control.ForeColor = MapColor(from, to, originalForeColor, false);
                }
            }
            // Colour fields are mapped after the styling step, with foreground roles tried first.
            RecolorFields(control, from, to);
            if (richReady) {
                // The scroll position is restored after Select, so the saved position is the one
                // that remains.
                rich.Select(selectionStart, selectionLength);
                try { SendPointMessage(rich.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref previousScroll); } catch (Exception) { }
            }

            // Children of a SearchBox are not visited, the same as in ApplyControlTree.
            if (!(control is SearchBox)) {
                foreach (Control child in control.Controls) RecolorControl(child, from, to, ref count);
            }

            // Runs after the whole subtree has been recoloured, so an implementation sees its
            // children already updated.
            IThemeRecolor themedRecolor = control as IThemeRecolor;
            if (themedRecolor != null) {
                themedRecolor.RecolorTheme(from, to);
            }
        }

        /// <summary>
        /// Collects instance Color fields, public or not, declared on the control's type and its
        /// base types while they belong to this assembly; the walk stops at the first base type
        /// from another assembly, such as a WinForms class. Readonly fields are skipped because
        /// they cannot be set. The result is cached per runtime type, so reflection runs once per
        /// type. Changed fields call Invalidate so the control repaints.
        /// </summary>
        private static void RecolorFields(Control control, Palette from, Palette to) {
            Type type = control.GetType();
            FieldInfo[] fields;
            if (!ColorFields.TryGetValue(type, out fields)) {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t.Assembly == typeof(Theme).Assembly; t = t.BaseType) {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                        if (field.FieldType != typeof(Color) || field.IsInitOnly) continue;
                        list.Add(field);
                    }
                }
                fields = list.ToArray();
                ColorFields[type] = fields;
            }
            foreach (FieldInfo field in fields) {
                Color value = (Color)field.GetValue(control);
                if (value.IsEmpty || value.A == 0) continue;
                Color mapped = MapColor(from, to, value, false);
                if (mapped.ToArgb() != value.ToArgb()) {
                    field.SetValue(control, mapped);
                    control.Invalidate();
                }
            }
        }

        /// <summary>
        /// Hides the native horizontal (0) or vertical (1) bar whenever WinForms reports that bar
        /// as not visible. RefreshNativeParts calls this before and after the frame refresh.
        /// </summary>
        private static void HideUnusedBars(ScrollableControl scrollable) {
            if (!scrollable.HorizontalScroll.Visible) ShowScrollBar(scrollable.Handle, 0, false);
            if (!scrollable.VerticalScroll.Visible) ShowScrollBar(scrollable.Handle, 1, false);
        }

        // 다크 모드 토글 등으로 색을 바꾼 뒤 호출.
        public static void RefreshNativeParts() {
            // Loops over copies of the registries, so a handler that removes an entry during the
            // loop cannot break enumeration. ListView headers are restyled even without a handle,
            // since that only changes managed OwnerDraw state. The native theme, frame change and
            // redraw need a handle and are skipped otherwise.
            foreach (Control control in new List<Control>(NativeThemed)) {
                if (control.IsDisposed) continue;
                var list = control as ListView;
                if (list != null) StyleListViewHeader(list);
                if (!control.IsHandleCreated) continue;
                SetNativeTheme(control);
                try {
                    var scrollable = control as ScrollableControl;
                    bool autoScroll = scrollable != null && scrollable.AutoScroll;
                    // For auto-scrolling containers, layout is suspended for the whole step and
                    // resumed with one layout pass in the finally, even if a Win32 call throws.
                    if (autoScroll) { scrollable.SuspendLayout(); HideUnusedBars(scrollable); }
                    try {
                        const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
                        // With moving, sizing, reordering and activation all suppressed,
                        // SWP_FRAMECHANGED makes Windows recompute the non-client area.
                        // RedrawWindow with RDW_FRAME then repaints that area along with the
                        // client area.
                        SetWindowPos(control.Handle, IntPtr.Zero, 0, 0, 0, 0,
                            (uint)(SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED));
                        const uint RDW_INVALIDATE = 1, RDW_ERASE = 4, RDW_FRAME = 0x400;
                        RedrawWindow(control.Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_FRAME);
                        if (autoScroll) HideUnusedBars(scrollable);
                    } finally {
                        if (autoScroll) scrollable.ResumeLayout(true);
                    }
                } catch (Exception) { }
            }
            // ApplyWindowChrome로 등록된 폼 전용. 창 프레임은 DWM가 그리므로
            // 프레임 영역을 다시 그리게 해 줘야 한다
            foreach (Form form in new List<Form>(ChromeForms)) {
                // Forms without a handle are skipped here; their HandleCreated handler applies the
                // chrome once a handle is created.
                if (form.IsDisposed || !form.IsHandleCreated) continue;
                SetWindowChrome(form);
                try {
                    const uint RDW_INVALIDATE = 1, RDW_ERASE = 4, RDW_ALLCHILDREN = 0x80, RDW_FRAME = 0x400;
                    RedrawWindow(form.Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_FRAME);
                } catch (Exception) { }
            }
        }

        /// <summary>
        /// Mixes each channel in whole percent, clamped to 0–100, with integer division that
        /// truncates. The result is always opaque, whatever the alpha of the inputs. Example:
        /// SidebarActive in Dark = Blend(Sidebar 11,13,16, Accent 61,139,255, 26) = (24,45,78).
        /// </summary>
        public static Color Blend(Color baseColor, Color overlay, int overlayPercent) {
            int percent = Math.Max(0, Math.Min(100, overlayPercent));
            int basePercent = 100 - percent;
            return Color.FromArgb(
                (baseColor.R * basePercent + overlay.R * percent) / 100,
                (baseColor.G * basePercent + overlay.G * percent) / 100,
                (baseColor.B * basePercent + overlay.B * percent) / 100);
        }

        /// <summary>
        /// A light wash of a category colour over a surface: 9 percent on dark themes, 6 on light
        /// ones.
        /// </summary>
        public static Color Tint(Color surface, Color category) {
            return Blend(surface, category, IsDark ? 9 : 6);
        }

        /// <summary>
        /// Picks text colour by Rec. 601 weighted luminance on a 0–1 scale, using dark text only
        /// above 0.6. Example: Accent 61,139,255 gives about 0.51, so the text is white.
        /// </summary>
        public static Color ReadableOn(Color background) {
            double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255.0;
            return luminance > 0.6 ? Color.FromArgb(24, 28, 33) : Color.White;
        }

        /// <summary>
        /// Matches lowercase substrings in a fixed order and returns the first hit, so a category
        /// containing both "web" and "dev" gets the web colour. These colours are fixed and do not
        /// follow the theme.
        /// </summary>
        public static Color CategoryAccentColor(string category) {
            string key = (category ?? "").Trim().ToLowerInvariant();
            if (key.Contains("브라우") || key.Contains("web"))
                return Color.FromArgb(45, 181, 190);
            if (key.Contains("멀티") || key.Contains("media"))
                return Color.FromArgb(151, 106, 214);
            if (key.Contains("문서") || key.Contains("doc"))
                return Color.FromArgb(88, 166, 97);
            if (key.Contains("개발") || key.Contains("dev"))
                return Color.FromArgb(222, 153, 50);
            if (key.Contains("원격") || key.Contains("remote"))
                return Color.FromArgb(216, 78, 92);
            if (key.Contains("압축") || key.Contains("archive"))
                return Color.FromArgb(74, 132, 202);
            if (key.Contains("시스템") || key.Contains("system") || key.Contains("유틸"))
                return Color.FromArgb(83, 156, 132);
            return Color.FromArgb(120, 132, 146);
        }

        public static Label CreateTitle(string text) {
            // Colours are copied at creation time and change later only when the label is restyled
            // or recoloured.
            return new Label { Text = text, AutoSize = true, Font = PageTitleFont, ForeColor = Text, BackColor = Color.Transparent };
        }

        public static Label CreateSubtitle(string text) {
            return new Label { Text = text, AutoSize = true, Font = MetaFont, ForeColor = Muted, BackColor = Color.Transparent };
        }

        /// <summary>
        /// The diameter is twice the radius but never more than the shorter side, so a 100×20
        /// rectangle with radius 16 gets a diameter of 20 and fully rounded ends. A radius of 0.5
        /// or less gives a plain rectangle. The arcs run clockwise from the top-left corner. The
        /// caller owns the returned path and must dispose it, as FillRound and DrawRound do.
        /// </summary>
        public static GraphicsPath RoundRect(RectangleF r, float radius) {
            var path = new GraphicsPath();
            float diameter = Math.Max(0.5f, Math.Min(radius * 2f, Math.Min(r.Width, r.Height)));
            if (radius <= 0.5f) { path.AddRectangle(r); return path; }
            path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
            path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
            path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure(); return path;
        }

        public static void FillRound(Graphics g, Color color, RectangleF r, float radius) {
            using (GraphicsPath path = RoundRect(r, radius))
            using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
        }

        public static void DrawRound(Graphics g, Color color, RectangleF r, float radius, float width) {
            using (GraphicsPath path = RoundRect(r, radius))
            using (var pen = new Pen(color, width)) g.DrawPath(pen, path);
        }

        /// <summary>
        /// Themes the control now if it has a handle, and registers it once: the HashSet rejects
        /// repeats, so the handlers are attached only on the first call even when this runs on
        /// every restyle. HandleCreated reapplies the theme whenever WinForms recreates the handle,
        /// and registration lets RefreshNativeParts reach the control after a switch.
        /// </summary>
        public static void ApplyNativeTheme(Control control) {
            if (control == null) return;
            var list = control as ListView;
            if (list != null) StyleListViewHeader(list);
            if (control.IsHandleCreated) SetNativeTheme(control);
            if (NativeThemed.Add(control)) {
                control.HandleCreated += delegate { SetNativeTheme(control); };
                control.Disposed += delegate { NativeThemed.Remove(control); };
            }
        }

        /// <summary>
        /// Chooses the system theme class from IsDark, with a separate dark class for combo boxes.
        /// For a ListView, the header window is fetched with LVM_GETHEADER and given its own dark
        /// class. In light mode the header is reset only for lists in DarkHeaderLists. Any failure
        /// is swallowed and leaves the default visuals.
        /// </summary>
        private static void SetNativeTheme(Control control) {
            try {
                string theme = IsDark ? (control is ComboBox ? "DarkMode_CFD" : "DarkMode_Explorer") : "Explorer";
                SetWindowTheme(control.Handle, theme, null);
                var list = control as ListView;
                if (list != null) {
                    const uint LVM_GETHEADER = 0x1000 + 31;
                    IntPtr header = SendListViewMessage(list.Handle, (int)LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
                    if (header != IntPtr.Zero && IsDark) SetWindowTheme(header, "DarkMode_ItemsView", null);
                    // 라이트로 돌아오면 다크 테마 값을 비워 시각 스타일 기본 표시를 되살린다
                    else if (header != IntPtr.Zero && DarkHeaderLists.Contains(list)) SetWindowTheme(header, null, null);
                }
            } catch { }
        }

        /// <summary>
        /// Only Details view shows headers. In dark mode this turns on owner drawing and attaches
        /// the draw handlers once per list, tracked by DarkHeaderLists. In light mode a list that
        /// was switched over gets OwnerDraw turned off, which stops the handlers from being called
        /// without detaching them. Lists never themed dark are left alone.
        /// </summary>
        private static void StyleListViewHeader(ListView list) {
            if (list.View != View.Details) return;
            // 라이트 모드에서는 시스템 기본 헤더 표시를 쓴다
            if (!IsDark) {
                if (DarkHeaderLists.Contains(list)) list.OwnerDraw = false;
                return;
            }
            list.OwnerDraw = true;
            if (DarkHeaderLists.Contains(list)) return;
            DarkHeaderLists.Add(list);
            list.DrawColumnHeader += DrawDarkColumnHeader;
            // Unselected items use default drawing. Selected ones are left to DrawSubItem, which
            // paints each cell with Selection and Text.
            list.DrawItem += delegate (object sender, DrawListViewItemEventArgs e) {
                e.DrawDefault = e.Item == null || !e.Item.Selected;
            };
            list.DrawSubItem += delegate (object sender, DrawListViewSubItemEventArgs e) {
                if (e.Item == null || !e.Item.Selected) { e.DrawDefault = true; return; }
                var owner = (ListView)sender;
                using (var backBrush = new SolidBrush(Selection)) e.Graphics.FillRectangle(backBrush, e.Bounds);
                TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                var align = e.Header != null ? e.Header.TextAlign : HorizontalAlignment.Left;
                if (align == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
                else if (align == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
                var textBounds = new Rectangle(e.Bounds.Left + S(6), e.Bounds.Top,
                    Math.Max(0, e.Bounds.Width - S(Space12)), e.Bounds.Height);
                // The check box is centred in the gap between the cell's left edge and the icon,
                // whose position is found by stepping back the small image width from the label.
                // Example: cell left 0, label left 40, 16-pixel images and a 13-pixel glyph give
                // iconLeft 24, checkLeft (24 − 13) / 2 = 5, and text starting at 40 plus S(2).
                if (e.ColumnIndex == 0 && owner.CheckBoxes) {
                    Rectangle label = e.Item.GetBounds(ItemBoundsPortion.Label);
                    int imageWidth = owner.SmallImageList != null ? owner.SmallImageList.ImageSize.Width : 0;
                    int iconLeft = label.Left - imageWidth;
                    Size checkSize = CheckBoxRenderer.GetGlyphSize(e.Graphics, CheckBoxState.UncheckedNormal);
                    int checkLeft = e.Bounds.Left + Math.Max(0, (iconLeft - e.Bounds.Left - checkSize.Width) / 2);
                    int checkTop = e.Bounds.Top + Math.Max(0, (e.Bounds.Height - checkSize.Height) / 2);
                    CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(checkLeft, checkTop),
                        e.Item.Checked ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);
                    int textLeft = Math.Max(e.Bounds.Left, label.Left) + S(2);
                    textBounds = new Rectangle(textLeft, e.Bounds.Top, Math.Max(0, e.Bounds.Right - textLeft - S(6)), e.Bounds.Height);
                }
                TextRenderer.DrawText(e.Graphics, e.SubItem != null ? e.SubItem.Text : "", owner.Font,
                    textBounds, Text, flags);
            };
            list.Disposed += delegate { DarkHeaderLists.Remove(list); };
        }

        /// <summary>
        /// Paints a flat header: a SurfaceAlt fill, a bottom border line, and a right-edge divider
        /// inset S(4) from the top and S(5) from the bottom. The text is drawn in Muted, S(6) from
        /// the left with S(12) taken off the width, and aligned like the column.
        /// </summary>
        private static void DrawDarkColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e) {
            Rectangle bounds = e.Bounds;
            using (var back = new SolidBrush(SurfaceAlt)) e.Graphics.FillRectangle(back, bounds);
            using (var divider = new Pen(Border)) {
                e.Graphics.DrawLine(divider, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
                e.Graphics.DrawLine(divider, bounds.Right - 1, bounds.Top + S(4), bounds.Right - 1, bounds.Bottom - S(5));
            }
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            var align = e.Header != null ? e.Header.TextAlign : HorizontalAlignment.Left;
            if (align == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
            else if (align == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
            var textBounds = new Rectangle(bounds.Left + S(6), bounds.Top, Math.Max(0, bounds.Width - S(Space12)), bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.Header != null ? e.Header.Text : "", e.Font, textBounds, Muted, flags);
        }

        /// <summary>
        /// Uses the same register-once pattern as ApplyNativeTheme, here for the DWM title bar of a
        /// form.
        /// </summary>
        public static void ApplyWindowChrome(Form form) {
            if (form == null) return;
            if (form.IsHandleCreated) SetWindowChrome(form);
            if (ChromeForms.Add(form)) {
                form.HandleCreated += delegate { SetWindowChrome(form); };
                form.Disposed += delegate { ChromeForms.Remove(form); };
            }
        }

        /// <summary>
        /// Passes 1 for dark or 0 for light as a 4-byte int. If attribute 20 returns a nonzero
        /// result, the call is repeated with attribute 19. Exceptions are swallowed.
        /// </summary>
        private static void SetWindowChrome(Form form) {
            try {
                int dark = IsDark ? 1 : 0;
                if (DwmSetWindowAttribute(form.Handle, 20, ref dark, 4) != 0) DwmSetWindowAttribute(form.Handle, 19, ref dark, 4);
            } catch { }
        }

        /// <summary>
        /// Styles the root before its children, depth first, and does not descend into a SearchBox.
        /// Unlike RecolorTree, it only reads the current statics and keeps no memo.
        /// </summary>
        public static void ApplyControlTree(Control root) {
            if (root == null) return;
            StyleControl(root);
            if (root is SearchBox) return;
            foreach (Control child in root.Controls) ApplyControlTree(child);
        }

        /// <summary>
        /// The first matching case wins: a control implementing IThemedControl styles itself and
        /// none of the cases below apply. Fonts are replaced only when not measured in pixels, so a
        /// font from Font() survives restyling whatever its size. Controls that match no case keep
        /// their colours; only auto-scrolling containers get native theming at the end.
        /// </summary>
        public static void StyleControl(Control control) {
            if (control == null) return;
            if (control is IThemedControl) {
                ((IThemedControl)control).ApplyTheme();
                return;
            }
            var button = control as Button;
            if (button != null) {
                button.FlatStyle = FlatStyle.Flat; button.UseVisualStyleBackColor = false;
                button.FlatAppearance.BorderSize = 1; button.FlatAppearance.BorderColor = StrongBorder;
                button.FlatAppearance.MouseOverBackColor = ButtonHover;
                button.FlatAppearance.MouseDownBackColor = Blend(ButtonHover, Accent, 20);
                if (button.Font == null || button.Font.Unit != GraphicsUnit.Pixel) button.Font = BodyFont;
                button.Cursor = Cursors.Hand;
                ApplyButtonState(button);
                // Handlers are attached once per button. EnabledChanged reapplies the enabled or
                // disabled colours whenever the state flips.
                if (StyledButtons.Add(button)) {
                    button.EnabledChanged += delegate { ApplyButtonState(button); };
                    button.Disposed += delegate { StyledButtons.Remove(button); };
                }
                return;
            }
            var box = control as TextBoxBase;
            if (box != null) {
                // Read-only boxes other than RichTextBox get the alternate surface, and a
                // RichTextBox keeps its own border style.
                box.BackColor = box.ReadOnly && !(box is RichTextBox) ? SurfaceAlt : ControlBack;
                box.ForeColor = Text;
                if (!(box is RichTextBox)) box.BorderStyle = BorderStyle.FixedSingle;
                if (box.Font == null || box.Font.Unit != GraphicsUnit.Pixel) box.Font = BodyFont;
                // Only multiline boxes are registered for native theming.
                if (box.Multiline) ApplyNativeTheme(box);
                return;
            }
            var combo = control as ComboBox;
            if (combo != null) {
                combo.BackColor = ControlBack; combo.ForeColor = Text; combo.FlatStyle = FlatStyle.Standard;
                if (combo.Font == null || combo.Font.Unit != GraphicsUnit.Pixel) combo.Font = BodyFont;
                ApplyNativeTheme(combo);
                if (combo.DropDownStyle == ComboBoxStyle.DropDownList) {
                    combo.DrawMode = DrawMode.OwnerDrawFixed;
                    // Item height is at least S(24), or the font height plus S(8) if that is
                    // larger; at scale 1.5 the floor is 36.
                    combo.ItemHeight = Math.Max(S(Space24), combo.Font.Height + S(8));
                    if (StyledCombos.Add(combo)) {
                        combo.DrawItem += DrawComboItem;
                        combo.Disposed += delegate { StyledCombos.Remove(combo); };
                    }
                }
                return;
            }
            var numeric = control as NumericUpDown;
            if (numeric != null) {
                numeric.BackColor = ControlBack; numeric.ForeColor = Text; numeric.BorderStyle = BorderStyle.FixedSingle;
                if (numeric.Font == null || numeric.Font.Unit != GraphicsUnit.Pixel) numeric.Font = BodyFont;
                return;
            }
            var picker = control as DateTimePicker;
            if (picker != null) {
                picker.CalendarMonthBackground = ControlBack; picker.CalendarForeColor = Text;
                picker.CalendarTitleBackColor = Card; picker.CalendarTitleForeColor = Text;
                if (picker.Font == null || picker.Font.Unit != GraphicsUnit.Pixel) picker.Font = BodyFont;
                return;
            }
            var check = control as CheckBox;
            if (check != null) {
                check.ForeColor = Text; check.BackColor = Color.Transparent;
                if (check.Font == null || check.Font.Unit != GraphicsUnit.Pixel) check.Font = BodyFont;
                return;
            }
            var listBox = control as ListBox;
            if (listBox != null) { listBox.BackColor = Card; listBox.ForeColor = Text; ApplyNativeTheme(listBox); return; }
            var grid = control as DataGridView;
            if (grid != null) { StyleGrid(grid); return; }
            var scrollable = control as ScrollableControl;
            if (scrollable != null && scrollable.AutoScroll) ApplyNativeTheme(scrollable);
        }

        /// <summary>
        /// Sets the grid colours along with its default, column header and row header styles, and
        /// fixes the header height at S(36) and every row height, existing and template, at S(38).
        /// Link columns use AccentHover on dark themes and Accent on light ones, with the same
        /// colour for the active and visited states. Child scroll bars are registered for native
        /// theming one by one.
        /// </summary>
        public static void StyleGrid(DataGridView grid) {
            grid.BackgroundColor = Card; grid.GridColor = Border; grid.EnableHeadersVisualStyles = false;
            grid.BorderStyle = BorderStyle.None; grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.DefaultCellStyle.BackColor = Card; grid.DefaultCellStyle.ForeColor = Text;
            grid.DefaultCellStyle.SelectionBackColor = Selection; grid.DefaultCellStyle.SelectionForeColor = Text;
            grid.DefaultCellStyle.Font = BodyFont; grid.DefaultCellStyle.Padding = new Padding(S(6), 0, S(6), 0);
            grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceAlt; grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = SurfaceAlt; grid.ColumnHeadersDefaultCellStyle.Font = CaptionFont;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(S(6), 0, S(6), 0);
            grid.RowHeadersDefaultCellStyle.BackColor = SurfaceAlt; grid.RowHeadersDefaultCellStyle.ForeColor = Text;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = S(36); grid.RowTemplate.Height = S(38);
            foreach (DataGridViewRow row in grid.Rows) row.Height = S(38);
            ApplyNativeTheme(grid);
            foreach (Control child in grid.Controls) if (child is ScrollBar) ApplyNativeTheme(child);
            foreach (DataGridViewColumn column in grid.Columns) {
                var link = column as DataGridViewLinkColumn;
                if (link != null) { link.LinkColor = IsDark ? AccentHover : Accent; link.ActiveLinkColor = link.LinkColor; link.VisitedLinkColor = link.LinkColor; }
            }
        }

        /// <summary>
        /// Highlights with Accent only in the drop-down list. The edit portion keeps the normal or
        /// disabled colours even when its item is selected. A negative index, as in an empty combo,
        /// draws only the background.
        /// </summary>
        private static void DrawComboItem(object sender, DrawItemEventArgs e) {
            var combo = sender as ComboBox;
            if (combo == null) return;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool editor = (e.State & DrawItemState.ComboBoxEdit) == DrawItemState.ComboBoxEdit;
            Color backColor = selected && !editor ? Accent : combo.Enabled ? ControlBack : DisabledBack;
            Color textColor = selected && !editor ? AccentText : combo.Enabled ? Text : DisabledText;
            using (var brush = new SolidBrush(backColor)) e.Graphics.FillRectangle(brush, e.Bounds);
            if (e.Index < 0) return;
            string itemText = combo.GetItemText(combo.Items[e.Index]);
            var textBounds = new Rectangle(e.Bounds.Left + S(8), e.Bounds.Top, Math.Max(0, e.Bounds.Width - S(Space12)), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, itemText, combo.Font, textBounds, textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Sets the back, fore and border colours from the Enabled state; disabled buttons get the
        /// weaker Border instead of StrongBorder.
        /// </summary>
        private static void ApplyButtonState(Button button) {
            if (button == null) return;
            button.BackColor = button.Enabled ? ButtonBack : DisabledBack;
            button.ForeColor = button.Enabled ? Text : DisabledText;
            button.FlatAppearance.BorderColor = button.Enabled ? StrongBorder : Border;
        }

        #endregion
    }
}
