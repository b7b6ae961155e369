// Stand-in for Fluent.Ribbon (not served by any registry): only the members CydeTro calls.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Fluent
{
    /// <summary>A named set of resources merged into the application when the theme is applied.</summary>
    public class Theme
    {
        readonly Func<ResourceDictionary> load;
        ResourceDictionary resources;

        public Theme(string name, Func<ResourceDictionary> load)
        {
            Name = name;
            this.load = load;
        }

        public string Name { get; }

        public ResourceDictionary Resources => resources ?? (resources = load());

        internal bool IsLoaded => resources != null;
    }

    /// <summary>Keeps the known themes and swaps the applied one in Application.Resources.</summary>
    public static class ThemeManager
    {
        static readonly (string Name, Color Color)[] Accents =
        {
            ("Blue", Color.FromRgb(0x2B, 0x57, 0x9A)), ("Red", Color.FromRgb(0xC1, 0x1E, 0x1E)),
            ("Green", Color.FromRgb(0x21, 0x73, 0x46)), ("Purple", Color.FromRgb(0x6A, 0x4B, 0xA8)),
            ("Orange", Color.FromRgb(0xD2, 0x47, 0x26)), ("Teal", Color.FromRgb(0x00, 0x80, 0x80)),
            ("Pink", Color.FromRgb(0xC2, 0x3E, 0x8A)), ("Steel", Color.FromRgb(0x5A, 0x6E, 0x82)),
        };

        static ThemeManager()
        {
            foreach (var baseName in new[] { "Light", "Dark", "Colorful" })
                foreach (var accent in Accents)
                {
                    var color = accent.Color;
                    Themes.Add(new Theme(baseName + "." + accent.Name, () => BuildAccentResources(color)));
                }
        }

        /// <summary>The themes that can be applied: the built-in Light/Dark/Colorful accents and those added.</summary>
        public static ObservableCollection<Theme> Themes { get; } = new ObservableCollection<Theme>();

        /// <summary>Resource keys CydeTro reads: Fluent.Ribbon.Colors.X and Fluent.Ribbon.Brushes.XBrush (AccentColorBrushN for AccentColorN).</summary>
        static ResourceDictionary BuildAccentResources(Color accent)
        {
            var dict = new ResourceDictionary();
            void Add(string name, Color color, string brushName = null)
            {
                dict["Fluent.Ribbon.Colors." + name] = color;
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                dict["Fluent.Ribbon.Brushes." + (brushName ?? name + "Brush")] = brush;
            }
            Add("AccentBaseColor", accent);
            foreach (var percent in new[] { 80, 60, 40, 20 })
                Add("AccentColor" + percent, Color.FromArgb((byte)(255 * percent / 100), accent.R, accent.G, accent.B), "AccentColorBrush" + percent);
            Add("HighlightColor", accent);
            Add("IdealForegroundColor", Colors.White);
            return dict;
        }

        /// <summary>Adds (or replaces) the theme named after the file of the resource dictionary at that address.</summary>
        public static Theme AddTheme(Uri resourceAddress)
        {
            var name = Path.GetFileNameWithoutExtension(resourceAddress.OriginalString);
            var theme = new Theme(name, () => new ResourceDictionary { Source = resourceAddress });
            var old = Themes.FirstOrDefault(t => t.Name == name);
            if (old != null) Themes.Remove(old);
            Themes.Add(theme);
            return theme;
        }

        /// <summary>Applies the named theme to the application; returns it, or null (nothing changed) if there is no such theme.</summary>
        public static Theme ChangeTheme(Application app, string themeName)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            var theme = Themes.FirstOrDefault(t => t.Name == themeName);
            if (theme == null) return null;
            var merged = app.Resources.MergedDictionaries;
            foreach (var applied in Themes.Where(t => t.IsLoaded && merged.Contains(t.Resources)).ToList())
                merged.Remove(applied.Resources);
            merged.Add(theme.Resources);
            return theme;
        }

        /// <summary>The theme whose resources were merged last into the current application, or null.</summary>
        public static Theme DetectTheme()
        {
            var merged = Application.Current?.Resources.MergedDictionaries;
            if (merged == null) return null;
            return merged.Reverse().Select(d => Themes.FirstOrDefault(t => t.IsLoaded && t.Resources == d)).FirstOrDefault(t => t != null);
        }
    }
}
