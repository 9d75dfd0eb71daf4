using System;
using System.Drawing;

namespace PortableManager.App.Controls
{
    internal static class ReadableColor
    {
        /// <summary>
        /// Keeps <paramref name="color"/> where it already reads on <paramref name="background"/>;
        /// otherwise steps it toward <paramref name="toward"/> (5% a step) until the WCAG contrast
        /// ratio reaches <paramref name="minContrast"/>, the same walk StatusToneLabel.IconColor
        /// makes for 3:1. If no step gets there, <paramref name="toward"/> itself is returned.
        /// </summary>
        public static Color Toward(Color color, Color toward, Color background, double minContrast)
        {
            for (int step = 0; step <= 100; step += 5)
            {
                Color candidate = step == 0 ? color : Theme.Blend(color, toward, step);
                if (StatusToneLabel.Contrast(candidate, background) >= minContrast) return candidate;
            }
            return toward;
        }
    }
}
