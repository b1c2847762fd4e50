/*
 * Keeps a set of theme colours as brushes in a resource dictionary and recomputes them in one pass
 * from an accent, a tint, a black-mode flag and an optional custom backdrop. Each brush is bound
 * to a small notifying holder, so assigning a holder's Value updates every element using that
 * resource. Apply first derives the surfaces, then the text and selection colours, and last nudges
 * the text-like colours until they reach a 4.5 contrast ratio against every surface.
 */
using System.Windows;
using System.Windows.Media;

namespace Weldebex.Radio;

internal sealed class PlayerPalette {
    private readonly Dictionary<string, Colour> colours = new(StringComparer.Ordinal);

    internal PlayerPalette(ResourceDictionary resources) {
        // Registers every Surfaces key plus six extra keys; a duplicate key would make Add throw.
        foreach (string key in Surfaces.Select(surface => surface.key).Concat(["Accent", "Text", "AccentText", "AccentInk", "GoldText", "SelectionSurface"])) {
            Colour colour = new();
            SolidColorBrush brush = new();
            System.Windows.Data.BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new System.Windows.Data.Binding("Value") { Source = colour });
            colours.Add(key, colour);
            resources[key] = brush;
        }
    }

    internal Color Apply(Color accent, Color tint, bool black, Color? custom) {
        colours["Accent"].Value = accent;
        // White text by default; with a custom backdrop, black or white, whichever contrasts more.
        Color text = custom == null ? Colors.White : ContrastingInk(custom.Value);
        foreach ((string key, byte channel, double amount) in Surfaces) {
            Color value = Color.FromRgb(channel, channel, channel);
            // Non-black mode mixes the gray toward the tint: Panel (12,12,12) with amount 0.067
            // and tint (255,0,0) becomes (28,11,11).
            colours[key].Value = black ? key == "Backdrop" ? Colors.Black : value : Mix(value, tint, amount);
        }

        if (custom != null) {
            Color backdrop = custom.Value;
            colours["Backdrop"].Value = backdrop;
            foreach ((string key, double mix) in new (string Key, double Mix)[] {
                ("Sidebar", 0.045), ("Panel", 0.075), ("FooterSurface", 0.090), ("FieldSurface", 0.105),
                ("ControlSurface", 0.140), ("ActiveSurface", 0.190), ("InsetSurface", 0.032)
            }) {
                Color neutral = text == Colors.White ? Colors.Black : Colors.White;
                // A white backdrop is darkened at 35% of the step; others are lightened. If text
                // on the result falls below 4.5, the backdrop is mixed toward the colour opposite
                // the text instead.
                Color derived = backdrop == Colors.White ? Mix(backdrop, Colors.Black, mix * 0.35) : Mix(backdrop, Colors.White, mix);
                colours[key].Value = Contrast(derived, text) >= 4.5 ? derived : Mix(backdrop, neutral, mix);
            }

            colours["Line"].Value = Mix(backdrop, text, 0.27);
            colours["Muted"].Value = Mix(backdrop, text, 0.70);
        }

        colours["Text"].Value = text;
        colours["AccentInk"].Value = ContrastingInk(accent);
        Color panel = colours["Panel"].Value;
        Color selection = Mix(panel, accent, 0.18);
        // The panel is tinted 18% toward the accent unless that makes text too hard to read.
        colours["SelectionSurface"].Value = Contrast(selection, text) >= 4.5 ? selection : Mix(panel, text == Colors.White ? Colors.Black : Colors.White, 0.16);

        // Line and Muted are left out because they are drawn on surfaces, not used as them.
        Color[] surfaces = Surfaces
            .Where(surface => surface.key is not ("Line" or "Muted"))
            .Select(surface => colours[surface.key].Value)
            .Append(colours["SelectionSurface"].Value)
            .ToArray();
        Color Readable(Color preferred) {
            // Moves toward the text colour in sixteenths; step 0 tries the preferred colour
            // unchanged, and the text itself is the last resort.
            for (int step = 0; step < 16; step++) {
                // Move only toward this theme's own ink.
                Color value = Mix(preferred, text, step / 16d);
                if (surfaces.All(surface => Contrast(value, surface) >= 4.5)) {
                    return value;
                }
            }

            return text;
        }

        // Runs after every surface is final, since the contrast checks read those values.
        colours["Muted"].Value = Readable(colours["Muted"].Value);
        colours["GoldText"].Value = Readable(Color.FromRgb(255, 203, 102));
        return colours["AccentText"].Value = Readable(accent);
    }

    private static Color Mix(Color from, Color to, double amount) {
        // With amount between 0 and 1, the result stays between the two channels and fits in a
        // byte.
        byte Channel(byte a, byte b) => (byte)Math.Round(a + ((b - a) * amount));
        return Color.FromRgb(Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
    }

    private static double Luminance(Color color) {
        // WCAG's relative luminance, including the piecewise sRGB conversion.
        double Linear(byte channel) {
            double value = channel / 255d;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        return (0.2126 * Linear(color.R)) + (0.7152 * Linear(color.G)) + (0.0722 * Linear(color.B));
    }

    internal static double Contrast(Color a, Color b) {
        double left = Luminance(a) + 0.05, right = Luminance(b) + 0.05;
        // Ranges from 1 for equal colours to 21 for black against white (1.05 / 0.05).
        return Math.Max(left, right) / Math.Min(left, right);
    }

    private static Color ContrastingInk(Color background) =>
        Contrast(Colors.Black, background) >= Contrast(Colors.White, background) ? Colors.Black : Colors.White;

    /// <summary>
    /// Each entry gives a key, a gray level for black mode and the base, and how far that gray
    /// moves toward the tint.
    /// </summary>
    private static readonly (string key, byte channel, double amount)[] Surfaces = [
        ("Backdrop", 5, 0.032), ("Sidebar", 8, 0.055), ("Panel", 12, 0.067), ("FooterSurface", 15, 0.065),
        ("FieldSurface", 13, 0.085), ("ControlSurface", 19, 0.088), ("ActiveSurface", 24, 0.158),
        ("InsetSurface", 7, 0.046), ("Line", 34, 0.115), ("Muted", 168, 0.110),
    ];

    private sealed class Colour : System.ComponentModel.INotifyPropertyChanged {
        private Color value;
        public Color Value {
            get => value;
            set {
                // Skips the notification when the colour is unchanged.
                if (this.value == value) return;
                this.value = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
