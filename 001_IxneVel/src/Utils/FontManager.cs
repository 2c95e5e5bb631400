using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace IxneVel.Utils
{
    /// <summary>
    /// The Outfit font where installed, else the first installed of Segoe UI, Tahoma,
    /// Microsoft Sans Serif and Arial, else the generic sans serif.
    /// </summary>
    public static class FontManager
    {
        private static readonly string[] FallbackChain = { "Segoe UI", "Tahoma", "Microsoft Sans Serif", "Arial" };

        public static FontFamily OutfitFamily { get; } = FindInstalled("Outfit");

        public static Font GetOutfitFont(float size, FontStyle style)
        {
            var family = OutfitFamily ?? FallbackChain.Select(FindInstalled).FirstOrDefault(f => f != null) ?? FontFamily.GenericSansSerif;
            return new Font(family, size, family.IsStyleAvailable(style) ? style : FontStyle.Regular);
        }

        private static FontFamily FindInstalled(string name)
        {
            return new InstalledFontCollection().Families.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
