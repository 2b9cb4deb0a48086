using System.IO;
using System.Windows;
using System.Windows.Media.Animation;

namespace ClinicManager.App.Themes;

/// <summary>
/// Manages application theme switching between light and dark modes with smooth animation
/// </summary>
public static class ThemeManager
{
    private static readonly Uri LightThemeUri = new("Themes/Colors.xaml", UriKind.Relative);
    private static readonly Uri DarkThemeUri = new("Themes/DarkColors.xaml", UriKind.Relative);

    private static bool _isDarkMode = false;
    private static bool _isInitialized = false;
    private static bool _isAnimating = false;

    /// <summary>
    /// Gets or sets whether animation is enabled for theme switching
    /// </summary>
    public static bool EnableAnimation { get; set; } = true;

    /// <summary>
    /// Animation duration in milliseconds
    /// </summary>
    public static int AnimationDurationMs { get; set; } = 300;

    /// <summary>
    /// Gets whether dark mode is currently active
    /// </summary>
    public static bool IsDarkMode => _isDarkMode;

    /// <summary>
    /// Event fired when theme changes
    /// </summary>
    public static event EventHandler<bool>? ThemeChanged;

    /// <summary>
    /// Switch to the specified theme with optional smooth animation
    /// </summary>
    public static void SetTheme(bool isDark)
    {
        // Once a theme has been applied, asking for the same one again does nothing. Before that
        // first apply, the request still goes through so the dictionaries actually load.
        if (_isInitialized && _isDarkMode == isDark) return;
        // A request made while a fade is running is dropped, not queued, so a quick double toggle
        // ends on the first choice.
        if (_isAnimating) return; // Prevent overlapping animations

        var app = Application.Current;
        if (app == null) return;

        // Apply smooth fade transition if enabled
        if (EnableAnimation && _isInitialized && app.MainWindow != null)
        {
            SetThemeAnimated(isDark);
        }
        else
        {
            ApplyThemeImmediate(isDark);
        }
    }

    /// <summary>
    /// Apply theme with smooth fade animation
    /// </summary>
    private static void SetThemeAnimated(bool isDark)
    {
        // The flag is set before the content check. Every fallback path goes through
        // ApplyThemeImmediate, which clears it again.
        _isAnimating = true;
        var mainWindow = Application.Current.MainWindow;
        
        if (mainWindow?.Content is not UIElement content)
        {
            ApplyThemeImmediate(isDark);
            return;
        }

        try
        {
            // Create a fullscreen overlay for smooth transition
            var overlay = new System.Windows.Controls.Border
            {
                Background = isDark ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White,
                Opacity = 0,
                IsHitTestVisible = false
            };

            // Add overlay to top-level
            if (content is System.Windows.Controls.Grid rootGrid)
            {
                // The overlay spans every row and column so it covers the whole grid, not just
                // cell 0,0. Max(1, …) keeps the span valid when no row or column definitions
                // exist.
                System.Windows.Controls.Grid.SetRowSpan(overlay, Math.Max(1, rootGrid.RowDefinitions.Count));
                System.Windows.Controls.Grid.SetColumnSpan(overlay, Math.Max(1, rootGrid.ColumnDefinitions.Count));
                rootGrid.Children.Add(overlay);

                // Fade in overlay
                var fadeIn = new DoubleAnimation(0, 0.5, TimeSpan.FromMilliseconds(AnimationDurationMs / 2))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                // The swap happens at peak overlay opacity, so the colour change is half hidden.
                // With the default 300 ms, each half of the fade takes 150 ms.
                fadeIn.Completed += (s, e) =>
                {
                    // Apply theme while overlay is visible
                    ApplyThemeImmediate(isDark);

                    // Fade out overlay
                    var fadeOut = new DoubleAnimation(0.5, 0, TimeSpan.FromMilliseconds(AnimationDurationMs / 2))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                    };

                    fadeOut.Completed += (s2, e2) =>
                    {
                        // The animation flag is cleared here only after the overlay is gone. Until
                        // then, new SetTheme calls are ignored.
                        rootGrid.Children.Remove(overlay);
                        _isAnimating = false;
                    };

                    overlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                overlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // Content is not a Grid, apply theme immediately without animation
                ApplyThemeImmediate(isDark);
            }
        }
        catch (Exception)
        {
            // Fallback: apply theme immediately
            ApplyThemeImmediate(isDark);
        }
    }

    /// <summary>
    /// Apply theme immediately without animation
    /// </summary>
    private static void ApplyThemeImmediate(bool isDark)
    {
        // State is updated before the dictionaries load. If loading throws, IsDarkMode still
        // reports the requested theme.
        _isDarkMode = isDark;
        _isInitialized = true;
        _isAnimating = false;

        var app = Application.Current;
        if (app == null) return;

        try
        {
            var dict = new ResourceDictionary { Source = isDark ? DarkThemeUri : LightThemeUri };

            // "DarkColors.xaml" also ends with "Colors.xaml", so this one test removes both the
            // light and the dark dictionary before the new one is added.
            foreach (var existing in app.Resources.MergedDictionaries
                .Where(dict => dict.Source != null && (dict.Source.ToString().EndsWith("Colors.xaml") || dict.Source.ToString().EndsWith("DarkColors.xaml")))
                .ToList())
            {
                app.Resources.MergedDictionaries.Remove(existing);
            }

            app.Resources.MergedDictionaries.Add(dict);

            // Explicitly update global resources to ensure DynamicResource updates work everywhere
            foreach (var key in dict.Keys)
            {
                if (app.Resources.Contains(key))
                {
                    app.Resources[key] = dict[key];
                }
                else
                {
                    app.Resources.Add(key, dict[key]);
                }
            }

            // Saving happens on every apply, including the one from LoadSavedTheme, so the file
            // always holds the last applied theme.
            SaveThemePreference(isDark);
            ThemeChanged?.Invoke(null, isDark);
        }
        catch (Exception)
        {
            _isAnimating = false;
        }
    }

    /// <summary>
    /// Toggle between light and dark themes
    /// </summary>
    public static void ToggleTheme()
    {
        SetTheme(!_isDarkMode);
    }

    /// <summary>
    /// Load and apply the saved theme preference
    /// </summary>
    public static void LoadSavedTheme()
    {
        try
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var themePath = Path.Combine(appDataPath, "ClinicManager", "theme.txt");

            if (File.Exists(themePath))
            {
                // Only the exact text "dark", after trimming, selects dark. A missing, unreadable
                // or unrecognised file falls back to light.
                var savedTheme = File.ReadAllText(themePath).Trim();
                if (savedTheme == "dark")
                {
                    SetTheme(true);
                    return;
                }
            }
        }
        catch (Exception)
        {
            // Ignore errors, default to light theme
        }

        // Default to light theme
        SetTheme(false);
    }

    /// <summary>
    /// Save theme preference to user settings
    /// </summary>
    private static void SaveThemePreference(bool isDark)
    {
        try
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var themePath = Path.Combine(appDataPath, "ClinicManager");

            if (!Directory.Exists(themePath))
            {
                Directory.CreateDirectory(themePath);
            }

            // The file is written as plain "dark" or "light", which matches what LoadSavedTheme
            // reads back.
            File.WriteAllText(Path.Combine(themePath, "theme.txt"), isDark ? "dark" : "light");
        }
        catch (Exception)
        {
            // Ignore save errors
        }
    }
}
