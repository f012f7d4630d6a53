/*
 * Builds a fixed palette of frozen WPF brushes from hex color strings and exposes them as static
 * read-only fields for shared use across the interface.
 */
using System.Windows.Media;

namespace SolveTro
{
    // Palette du Labo SolveTro.
    internal static class Coul
    {
        /// <summary>
        /// Parses the hex text through ColorConverter and freezes the brush so it cannot be
        /// modified and can be shared across threads. A malformed string throws here and fails the
        /// class's static initialization.
        /// </summary>
        private static SolidColorBrush B(string h) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }

        public static readonly Brush Fond      = B("#F4F7FB");
        public static readonly Brush Panneau   = B("#FFFFFF");
        public static readonly Brush Ligne     = B("#CFD9E8");
        public static readonly Brush LigneForte= B("#B9C6DA");
        public static readonly Brush Encre     = B("#0B1426");
        public static readonly Brush Pale      = B("#4A5872");
        public static readonly Brush Doux      = B("#33415C");
        public static readonly Brush Accent    = B("#0F766E");   // sarcelle profond
        public static readonly Brush AccentVif = B("#14B8A6");   // sarcelle clair
        public static readonly Brush AccentDoux= B("#E6F4F2");
        public static readonly Brush Danger    = B("#B42318");
        public static readonly Brush DangerFond= B("#FEF3F2");
        public static readonly Brush Rail      = B("#E3E9F1");
        /// <summary>
        /// Eight hex digits put alpha first, so this brush is partly transparent. The six-digit
        /// entries are fully opaque.
        /// </summary>
        public static readonly Brush Voile     = B("#99101A2E");
        public static readonly Brush Survol    = B("#E9EEF5");

        // Couleurs des disciplines (pour les expériences)
        public static readonly Brush Rouge     = B("#C42B1C");
        public static readonly Brush Chimie    = B("#B4581F");
        public static readonly Brush Physique  = B("#1D4ED8");
        public static readonly Brush Svt       = B("#15803D");
    }
}
