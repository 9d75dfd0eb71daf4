using System;
using System.Drawing;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// A label whose font and colour come from a typography role, so every screen uses the same
    /// few text styles. Roles: "title" (page title), "heading", "section", "strong", "body",
    /// "caption" (field caption), "meta", "muted" and "status". A "status" line keeps the colour
    /// its caller gives each message; the other roles colour themselves. A font or colour the
    /// caller sets after the role is kept by later ApplyTheme passes.
    /// </summary>
    internal sealed class ThemedLabel : Label, IThemedControl
    {
        private string _role = "body";
        /// <summary>What ApplyTheme last assigned; a different current value was set by the caller.</summary>
        /// <summary>
        /// The colour is kept as ARGB, not as a Color field, so Theme.RecolorFields leaves it alone.
        /// 0 (transparent) means none applied yet.
        /// </summary>
        private Font _appliedFont;
        private int _appliedFore;

        public ThemedLabel()
        {
            ApplyTheme();
        }

        /// <summary>Lower-case role name; null or unknown names read as "body". Setting it restyles the label.</summary>
        public string Role
        {
            get { return _role; }
            set
            {
                _role = (value ?? "").Trim().ToLowerInvariant();
                ApplyTheme();
            }
        }

        internal static Font RoleFont(string role)
        {
            switch (role)
            {
                case "title": return Theme.PageTitleFont;
                case "heading": return Theme.Font(15f, FontStyle.Bold);
                case "section": return Theme.SectionTitleFont;
                case "strong": return Theme.BodyBoldFont;
                case "caption": return Theme.CaptionFont;
                case "meta":
                case "muted":
                case "status": return Theme.MetaFont;
                default: return Theme.BodyFont;
            }
        }

        /// <summary>Empty for "status": that role has no colour of its own.</summary>
        internal static Color RoleColor(string role)
        {
            switch (role)
            {
                case "caption":
                case "muted": return Theme.Muted;
                case "status": return Color.Empty;
                default: return Theme.Text;
            }
        }

        public void ApplyTheme()
        {
            Font font = RoleFont(_role);
            // A font counts as the caller's when it is neither the one last applied nor the
            // role's own. The cached Theme fonts make reference equality enough.
            if (_appliedFont == null || ReferenceEquals(Font, _appliedFont) || Font.Unit != GraphicsUnit.Pixel)
            {
                if (!ReferenceEquals(Font, font)) Font = font;
                _appliedFont = font;
            }
            Color fore = RoleColor(_role);
            if (fore.IsEmpty) return;
            // After a theme switch the recoloured value equals the role colour of the new palette,
            // so it is still treated as the role's.
            int current = ForeColor.ToArgb();
            if (_appliedFore == 0 || current == _appliedFore || current == fore.ToArgb())
            {
                if (current != fore.ToArgb()) ForeColor = fore;
                _appliedFore = fore.ToArgb();
            }
        }
    }
}
