/*
 * Pushes a chosen theme into the application-wide WPF resource dictionary, then recolours the
 * native title bars of the open windows to match. ApplySettings only unpacks an AppSettings object
 * into ApplyTheme. ApplyTheme first picks two accent colours, then fills a shared set of brush and
 * colour keys for one of three looks: Light, XP, or a dark look used for every other mode string.
 * It then stores the font size. Last, it passes HasLightCaption's answer to UpdateAllWindowTitles,
 * which calls the desktop window manager once per window through a P/Invoke. Each call stores new
 * brush objects instead of changing the old ones, so only dynamic resource lookups see the change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using CYNOVIA.Core.Models;

namespace DaldeNor.Services;

/// <summary>
/// Holds no fields of its own; all of its state lives in Application.Current.Resources, so the last
/// call wins. Call it from the UI thread: the brushes are created unfrozen on the calling thread,
/// and Application.Windows checks thread access.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// PreserveSig keeps the HRESULT as a plain int return value instead of turning failures into
    /// exceptions; the callers below ignore that value.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Forwards the settings in the same order as ApplyTheme's parameters, so every default there
    /// is overridden; a null settings object throws NullReferenceException on the first property
    /// read.
    /// </summary>
    public static void ApplySettings(AppSettings settings)
    {
        ApplyTheme(settings.ThemeMode, settings.ThemeAccent, settings.FontSize, settings.EnableAlternatingRowColors, settings.RowColorPrimary, settings.RowColorSecondary, settings.RowColorHover, settings.RowColorSelected, settings.UseInverseSelection);
    }

    /// <summary>
    /// The row colour arguments are hex strings that only the dark branch reads. Light and XP use
    /// fixed row colours and honour only enableZebra, plus useInverseSelection in Light.
    /// </summary>
    public static void ApplyTheme(string themeMode, string accent, int fontSize, bool enableZebra, string rowPrimary = "#0A0E17", string rowSecondary = "#101826", string rowHover = "#1C2B44", string rowSelected = "#162A4A", bool useInverseSelection = false)
    {
        // Without a running Application the whole call returns early, including the title bar step
        // at the end.
        var res = Application.Current?.Resources;
        if (res == null) return;

        // The comparison ignores case, so "light" and "LIGHT" both count; a null mode gives false
        // and ends up in the dark branch.
        bool isLight = string.Equals(themeMode, "Light", StringComparison.OrdinalIgnoreCase);

        // Accent colors (more saturated variants for white backgrounds in the Light theme)
        Color accentPrimaryColor = accent?.ToLowerInvariant() switch
        {
            "emerald" => isLight ? Color.FromRgb(5, 150, 105) : Color.FromRgb(0, 230, 118),
            "purple"  => isLight ? Color.FromRgb(124, 58, 237) : Color.FromRgb(224, 64, 251),
            "amber"   => isLight ? Color.FromRgb(217, 119, 6) : Color.FromRgb(255, 145, 0),
            _         => isLight ? Color.FromRgb(2, 132, 199) : Color.FromRgb(0, 242, 254)
        };

        // Both accent tables use the same keys and fall back to the default arm for a null or
        // unknown accent. For example, "Purple" with Light gives primary (124,58,237) and
        // secondary (168,85,247), while "Purple" in dark mode gives (224,64,251) and (124,77,255).
        Color accentSecondaryColor = accent?.ToLowerInvariant() switch
        {
            "emerald" => isLight ? Color.FromRgb(16, 185, 129) : Color.FromRgb(0, 176, 255),
            "purple"  => isLight ? Color.FromRgb(168, 85, 247) : Color.FromRgb(124, 77, 255),
            "amber"   => isLight ? Color.FromRgb(245, 158, 11) : Color.FromRgb(255, 61, 0),
            _         => isLight ? Color.FromRgb(14, 165, 233) : Color.FromRgb(79, 172, 254)
        };

        // Update Dynamic Accent Resources (respecting both Light and Dark adjusted values)
        res["NeonCyanColor"] = accentPrimaryColor;
        // Each of these two keys gets its own brush instance of the same colour, so replacing one
        // later leaves the other alone.
        res["NeonCyanBrush"] = new SolidColorBrush(accentPrimaryColor);
        res["AccentBrush"] = new SolidColorBrush(accentPrimaryColor);

        // Update Accent Gradient
        var accentGradient = new LinearGradientBrush(accentPrimaryColor, accentSecondaryColor, new Point(0, 0), new Point(1, 1));
        // One diagonal gradient object, running from top-left to bottom-right, is stored under
        // both keys, so both keys always hold the same instance.
        res["NeonGradientCyanBlue"] = accentGradient;
        res["AccentGradient"] = accentGradient;

        // Branch order matters: "Light" first, then anything that is not "XP" (including null,
        // "Dark" or a misspelling) goes dark, and the XP branch is reached only for "XP". Each
        // branch writes the same core set of keys, so switching modes replaces them all.
        if (isLight)
        {
            // Total Commander Light Theme Styles (Windows-native aesthetics)
            var tcBackground = Color.FromRgb(244, 247, 251);
            var tcCard       = Color.FromRgb(255, 255, 255);
            var tcPrimary    = Color.FromRgb(15, 23, 42);
            var tcSecondary  = Color.FromRgb(71, 85, 105);
            var tcBorder     = Color.FromRgb(203, 213, 225);

            // The raw Color and the brush built from it live under separate keys and must be kept
            // in step if either is changed.
            res["BgDarkColor"] = tcBackground;
            res["BgDarkBrush"] = new SolidColorBrush(tcBackground);
            res["BgCardBrush"] = new SolidColorBrush(tcCard);
            res["TextPrimaryBrush"] = new SolidColorBrush(tcPrimary);
            res["TextSecondaryBrush"] = new SolidColorBrush(tcSecondary);
            res["BorderGlassBrush"] = new SolidColorBrush(tcBorder);

            // Total Commander Menus & Toolbars
            res["MenuBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(240, 240, 240)); // Standard Nativer Menü-Hintergrund #F0F0F0
            res["MenuBorderBrush"] = new SolidColorBrush(Color.FromRgb(204, 204, 204)); // Native Menüpopup-Kante #CCCCCC
            res["MenuTopLevelHoverBrush"] = new SolidColorBrush(Color.FromRgb(201, 224, 247)); // Sanfter Icon-Hover #C9E0F7
            res["MenuTopLevelHoverTextBrush"] = new SolidColorBrush(Color.FromRgb(0, 0, 0)); // Schwarze, lesbare Hover-Schrift #000000
            res["ToolbarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(245, 246, 247)); // Weißgrauer Toolbar-Hintergrund

            // TC Panels and File Lists
            res["PanelHeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // Weißer Panel-Header
            res["InputBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // Weißer Adress-Feld
            res["InputBorderBrush"] = new SolidColorBrush(Color.FromRgb(171, 173, 179)); // Standard Address-Border-Grau #ABADB3
            res["ListBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // Weiße Listen
            res["ColumnHeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // Weiße Spaltenüberschriften
            res["ColumnHeaderHoverBrush"] = new SolidColorBrush(Color.FromRgb(217, 235, 249)); // Dezenter Hover #D9EBF9
            res["ColumnHeaderPressedBrush"] = new SolidColorBrush(Color.FromRgb(188, 220, 244)); // Akzent für Hover/Press #BCDCF4
            res["StatusBarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(240, 240, 240)); // Hellgrau Statusleiste #F0F0F0
            res["FooterBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(240, 240, 240)); // Hellgrau Fußleiste #F0F0F0

            // TC Function Presets and Footer Buttons
            res["FunctionKeyBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(225, 225, 225)); // Weißgraue Tasten
            res["ButtonBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(225, 225, 225));
            res["ButtonHoverBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(229, 241, 251));
            res["PopupBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(242, 242, 242));
            res["SplitterBrush"] = new SolidColorBrush(Color.FromRgb(204, 204, 204));

            // Global Emulated Gradients (vereinfacht als flache Flächen)
            var flatBg = new SolidColorBrush(Color.FromRgb(240, 240, 240)); // Grauer Window-Hintergrund
            res["BackgroundGradient"] = flatBg;
            var flatPanel = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // Weißer Panel-Hintergrund
            res["PanelGlassGradient"] = flatPanel;
            res["PanelBackgroundGradient"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            // File Lists and Alternating Rows
            var rowPrimaryColor = Color.FromRgb(255, 255, 255);
            // With zebra striping off, the secondary row colour is simply the primary one, so
            // alternate rows look identical; the same pattern repeats in the other two branches.
            var rowSecondaryColor = enableZebra ? Color.FromRgb(245, 245, 245) : rowPrimaryColor;
            var rowHoverColor = Color.FromRgb(229, 243, 251); // Zart blauen Hover FFE5F3FB
            // Inverse selection paints selected rows in the accent colour with white text;
            // otherwise the fixed light blue is used with black text, as set on the next line.
            var rowSelectedColor = useInverseSelection ? accentPrimaryColor : Color.FromRgb(204, 232, 255); // Standard Markierungsblau CCE8FF
            var rowSelectedTextColor = useInverseSelection ? Color.FromRgb(255, 255, 255) : Color.FromRgb(0, 0, 0);
            var rowInactiveSelectedColor = Color.FromRgb(217, 217, 217);
            var rowInactiveSelectedTextColor = Color.FromRgb(0, 0, 0);
            var rowInactiveSelectedBorderColor = Color.FromRgb(217, 217, 217);

            res["RowColorPrimaryBrush"] = new SolidColorBrush(rowPrimaryColor);
            res["RowColorSecondaryBrush"] = new SolidColorBrush(rowSecondaryColor);
            res["RowColorHoverBrush"] = new SolidColorBrush(rowHoverColor);
            res["RowColorSelectedBrush"] = new SolidColorBrush(rowSelectedColor);
            res["RowColorSelectedTextBrush"] = new SolidColorBrush(rowSelectedTextColor);
            res["RowColorInactiveSelectedBrush"] = new SolidColorBrush(rowInactiveSelectedColor);
            res["RowColorInactiveSelectedTextBrush"] = new SolidColorBrush(rowInactiveSelectedTextColor);
            res["RowColorInactiveSelectedBorderBrush"] = new SolidColorBrush(rowInactiveSelectedBorderColor);
        }
        else if (!string.Equals(themeMode, "XP", StringComparison.OrdinalIgnoreCase))
        {
            // DOPUS / NEON DARK THEME
            var neonBackground = Color.FromRgb(10, 14, 23);
            var neonCard = Color.FromRgb(15, 23, 42);
            var neonPrimary = Color.FromRgb(248, 250, 252);
            var neonSecondary = Color.FromRgb(148, 163, 184);
            // Alpha 80 of 255 makes this border roughly a third opaque. It uses a fixed cyan and
            // does not follow the chosen accent.
            var neonBorder = Color.FromArgb(80, 0, 242, 254);

            res["BgDarkColor"] = neonBackground;
            res["BgDarkBrush"] = new SolidColorBrush(neonBackground);
            res["BgCardBrush"] = new SolidColorBrush(neonCard);
            res["TextPrimaryBrush"] = new SolidColorBrush(neonPrimary);
            res["TextSecondaryBrush"] = new SolidColorBrush(neonSecondary);
            res["BorderGlassBrush"] = new SolidColorBrush(neonBorder);

            // Dopus Menus & Toolbars
            res["MenuBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["MenuBorderBrush"] = new SolidColorBrush(Color.FromRgb(45, 45, 45));
            res["MenuTopLevelHoverBrush"] = new SolidColorBrush(Color.FromRgb(62, 62, 66));
            res["MenuTopLevelHoverTextBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            res["ToolbarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(45, 45, 48)); // Dopus toolbar bg

            // Dopus Panels and File Lists
            res["PanelHeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(37, 37, 38));
            res["InputBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["InputBorderBrush"] = new SolidColorBrush(Color.FromRgb(63, 63, 70));
            res["ListBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["ColumnHeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(37, 37, 38));
            res["ColumnHeaderHoverBrush"] = new SolidColorBrush(Color.FromRgb(62, 62, 66));
            res["ColumnHeaderPressedBrush"] = new SolidColorBrush(Color.FromRgb(0, 122, 204));
            res["StatusBarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(0, 122, 204)); // Classic Dopus blue header status bar
            res["FooterBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(45, 45, 48));

            // Dopus Function Presets and Footer Buttons
            res["FunctionKeyBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(45, 45, 48));
            res["ButtonBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(63, 63, 70));
            res["ButtonHoverBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            res["PopupBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(37, 37, 38));
            res["SplitterBrush"] = new SolidColorBrush(Color.FromRgb(45, 45, 48));

            // Global Gradients (emulated as flat dark in Dopus)
            var flatBg = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            res["BackgroundGradient"] = flatBg;
            var flatPanel = new SolidColorBrush(Color.FromRgb(37, 37, 38));
            res["PanelGlassGradient"] = flatPanel;
            res["PanelBackgroundGradient"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));

            // Dopus File Lists
            var rowPrimaryColor = ParseColor(rowPrimary, Color.FromRgb(30, 30, 30));
            // Only this branch honours the caller's row colours. Each one goes through ParseColor
            // with its own fallback: for example, rowSecondary "#101826" parses as given, while an
            // unparseable string yields (37,37,38).
            var rowSecondaryColor = enableZebra ? ParseColor(rowSecondary, Color.FromRgb(37, 37, 38)) : rowPrimaryColor;
            var rowHoverColor = ParseColor(rowHover, Color.FromRgb(42, 45, 46));
            // With inverse selection the background becomes the accent colour, and the next line
            // switches the text to black instead of white.
            var rowSelectedColor = useInverseSelection ? accentPrimaryColor : ParseColor(rowSelected, Color.FromRgb(9, 71, 113));
            var rowSelectedTextColor = useInverseSelection ? Color.FromRgb(0, 0, 0) : Color.FromRgb(255, 255, 255);
            // The inactive selection colours are fixed and do not depend on any argument or on the
            // accent.
            var rowInactiveSelectedColor = Color.FromRgb(55, 55, 61);
            var rowInactiveSelectedTextColor = Color.FromRgb(200, 200, 200);
            var rowInactiveSelectedBorderColor = Color.FromRgb(85, 85, 85);

            res["RowColorPrimaryBrush"] = new SolidColorBrush(rowPrimaryColor);
            res["RowColorSecondaryBrush"] = new SolidColorBrush(rowSecondaryColor);
            res["RowColorHoverBrush"] = new SolidColorBrush(rowHoverColor);
            res["RowColorSelectedBrush"] = new SolidColorBrush(rowSelectedColor);
            res["RowColorSelectedTextBrush"] = new SolidColorBrush(rowSelectedTextColor);
            res["RowColorInactiveSelectedBrush"] = new SolidColorBrush(rowInactiveSelectedColor);
            res["RowColorInactiveSelectedTextBrush"] = new SolidColorBrush(rowInactiveSelectedTextColor);
            res["RowColorInactiveSelectedBorderBrush"] = new SolidColorBrush(rowInactiveSelectedBorderColor);
        }
        else if (string.Equals(themeMode, "XP", StringComparison.OrdinalIgnoreCase))
        {
            // XP CLASSIC THEME
            var xpBackground = Color.FromRgb(212, 208, 200); // XP Grau #D4D0C8
            var xpCard = Color.FromRgb(255, 255, 255);
            var xpPrimary = Color.FromRgb(0, 0, 0);
            var xpSecondary = Color.FromRgb(68, 68, 68);
            var xpBorder = Color.FromRgb(128, 128, 128);

            res["BgDarkColor"] = xpBackground;
            res["BgDarkBrush"] = new SolidColorBrush(xpBackground);
            res["BgCardBrush"] = new SolidColorBrush(xpCard);
            res["TextPrimaryBrush"] = new SolidColorBrush(xpPrimary);
            res["TextSecondaryBrush"] = new SolidColorBrush(xpSecondary);
            res["BorderGlassBrush"] = new SolidColorBrush(xpBorder);

            var xpBlue = Color.FromRgb(49, 106, 197);
            var xpBlueDark = Color.FromRgb(0, 84, 227);

            // This overwrites the accent keys written before the branch, so the accent argument
            // has no visible effect in XP mode.
            res["NeonCyanColor"] = xpBlue;
            res["NeonCyanBrush"] = new SolidColorBrush(xpBlue);
            res["AccentBrush"] = new SolidColorBrush(xpBlue);
            // Only the XP branch writes NeonAmberColor, NeonAmberBrush and NeonPurpleBrush; the
            // other branches leave these keys as they last were.
            res["NeonAmberColor"] = Color.FromRgb(255, 255, 255); // Keep selection text white
            res["NeonAmberBrush"] = new SolidColorBrush(System.Windows.Media.Colors.White);
            res["NeonPurpleBrush"] = new SolidColorBrush(Color.FromRgb(0, 78, 152));

            // This gradient replaces the accent gradient stored earlier, under the same two keys
            // and again as one shared instance.
            var xpGradient = new LinearGradientBrush(xpBlue, xpBlueDark, new Point(0, 0), new Point(1, 1));
            res["NeonGradientCyanBlue"] = xpGradient;
            res["AccentGradient"] = xpGradient;

            // Windows 95/XP Menus & Toolbars
            var xpMenuBg = Color.FromRgb(245, 244, 240);
            var xpMenuBorder = Color.FromRgb(172, 168, 153);
            var xpHoverBlue = Color.FromRgb(49, 106, 197);

            res["MenuBackgroundBrush"] = new SolidColorBrush(xpMenuBg);
            res["MenuBorderBrush"] = new SolidColorBrush(xpMenuBorder);
            res["MenuTopLevelHoverBrush"] = new SolidColorBrush(xpHoverBlue); // XP Menu hover is solid blue
            res["MenuTopLevelHoverTextBrush"] = new SolidColorBrush(System.Windows.Media.Colors.White);

            // XP Gray Gradient Toolbars
            var gradientStops = new GradientStopCollection();
            // The three stops at offsets 0, 0.5 and 1 run left to right, because the brush below
            // ends at (1,0), not (0,1).
            gradientStops.Add(new GradientStop(Color.FromRgb(9, 98, 219), 0.0));
            gradientStops.Add(new GradientStop(Color.FromRgb(49, 106, 197), 0.5));
            gradientStops.Add(new GradientStop(Color.FromRgb(69, 130, 196), 1.0));
            var xpActiveToolbarGradient = new LinearGradientBrush(gradientStops, new Point(0, 0), new Point(1, 0));

            // This vertical gradient, running from the lighter colour at the top to the darker at
            // the bottom, is shared as one instance with FooterBackgroundBrush below.
            var xpToolbarGradient = new LinearGradientBrush(Color.FromRgb(236, 233, 216), Color.FromRgb(212, 208, 200), new Point(0, 0), new Point(0, 1));
            res["ToolbarBackgroundBrush"] = xpToolbarGradient;

            // XP Panels and File Lists
            res["PanelHeaderBackgroundBrush"] = xpActiveToolbarGradient;
            res["InputBackgroundBrush"] = new SolidColorBrush(System.Windows.Media.Colors.White);
            res["InputBorderBrush"] = new SolidColorBrush(Color.FromRgb(127, 157, 185));
            res["ListBackgroundBrush"] = new SolidColorBrush(System.Windows.Media.Colors.White);
            res["ColumnHeaderBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(222, 219, 210));
            res["ColumnHeaderHoverBrush"] = new SolidColorBrush(Color.FromRgb(202, 199, 190));
            res["ColumnHeaderPressedBrush"] = new SolidColorBrush(Color.FromRgb(181, 178, 169));
            res["StatusBarBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(236, 233, 216));
            res["FooterBackgroundBrush"] = xpToolbarGradient;

            // XP Function Presets (Classic Button Faces)
            res["FunctionKeyBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(212, 208, 200));
            res["ButtonBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(236, 233, 216));
            res["ButtonHoverBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(193, 216, 255));
            res["PopupBackgroundBrush"] = new SolidColorBrush(System.Windows.Media.Colors.White);
            res["SplitterBrush"] = new SolidColorBrush(Color.FromRgb(172, 168, 153));

            // Global Background Gradients
            var xpBgGradient = new LinearGradientBrush(Color.FromRgb(236, 233, 216), Color.FromRgb(212, 208, 200), new Point(0, 0), new Point(0, 1));
            res["BackgroundGradient"] = xpBgGradient;
            // Unlike Light and dark, XP stores real gradients rather than flat fills under the
            // three gradient keys.
            res["PanelGlassGradient"] = new LinearGradientBrush(System.Windows.Media.Colors.White, Color.FromRgb(240, 238, 232), new Point(0, 0), new Point(0, 1));
            res["PanelBackgroundGradient"] = new LinearGradientBrush(Color.FromRgb(245, 244, 240), Color.FromRgb(236, 233, 216), new Point(0, 0), new Point(0, 1));

            // XP File Lists
            var rowPrimaryColor = System.Windows.Media.Colors.White;
            var rowSecondaryColor = enableZebra ? Color.FromRgb(241, 239, 231) : rowPrimaryColor;
            var rowHoverColor = Color.FromRgb(193, 216, 255);
            // XP ignores useInverseSelection: the selection is always the XP blue with white text.
            var rowSelectedColor = xpBlue;
            var rowSelectedTextColor = System.Windows.Media.Colors.White;
            // Alpha 180 and 200 leave the inactive selection fill and its border partly
            // see-through over the row beneath.
            var rowInactiveSelectedColor = Color.FromArgb(180, 181, 202, 232);
            var rowInactiveSelectedTextColor = Color.FromRgb(0, 0, 0);
            var rowInactiveSelectedBorderColor = Color.FromArgb(200, 120, 158, 200);

            res["RowColorPrimaryBrush"] = new SolidColorBrush(rowPrimaryColor);
            res["RowColorSecondaryBrush"] = new SolidColorBrush(rowSecondaryColor);
            res["RowColorHoverBrush"] = new SolidColorBrush(rowHoverColor);
            res["RowColorSelectedBrush"] = new SolidColorBrush(rowSelectedColor);
            res["RowColorSelectedTextBrush"] = new SolidColorBrush(rowSelectedTextColor);
            res["RowColorInactiveSelectedBrush"] = new SolidColorBrush(rowInactiveSelectedColor);
            res["RowColorInactiveSelectedTextBrush"] = new SolidColorBrush(rowInactiveSelectedTextColor);
            res["RowColorInactiveSelectedBorderBrush"] = new SolidColorBrush(rowInactiveSelectedBorderColor);
        }

        // The size is stored as a double because WPF FontSize properties are double-typed, and a
        // boxed int would not be accepted where this resource is used as a font size. No range
        // check is made here.
        res["FileListFontSize"] = (double)fontSize;

        // Update all Windows titlebar captions (caption color and text color)
        UpdateAllWindowTitles(HasLightCaption(themeMode));
    }

    /// <summary>
    /// Light and XP take light title bars; every other mode a dark one.
    /// </summary>
    public static bool HasLightCaption(string themeMode) =>
        string.Equals(themeMode, "Light", StringComparison.OrdinalIgnoreCase) || string.Equals(themeMode, "XP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Covers only the windows listed in Application.Current.Windows at the time of the call;
    /// windows created afterwards are not touched by it.
    /// </summary>
    public static void UpdateAllWindowTitles(bool isLight)
    {
        // Without an Application there is no window list to walk, so the caption update is
        // skipped.
        if (Application.Current == null) return;
        foreach (Window window in Application.Current.Windows)
        {
            ApplyWindowCaptionColor(window, isLight);
        }
    }

    /// <summary>
    /// Sets the dark-mode flag of one window's native frame. Windows that have no native handle yet
    /// are skipped, so this call is needed again once such a window has a handle.
    /// </summary>
    public static void ApplyWindowCaptionColor(Window window, bool isLight)
    {
        // Any exception is swallowed, for example DllNotFoundException or
        // EntryPointNotFoundException where dwmapi or its export is missing; HRESULT failures are
        // not exceptions here and are ignored as well.
        try
        {
            var helper = new WindowInteropHelper(window);
            // Handle stays zero until the window's native source exists, which happens when the
            // window is first shown, so an unshown window returns here without change.
            if (helper.Handle == IntPtr.Zero) return;

            // The flag is inverted from the parameter: isLight true sends 0 (dark mode off) and
            // false sends 1. Both attribute numbers are sent every time, and the one a system does
            // not support fails quietly.
            int useDark = isLight ? 0 : 1;
            // DWMWA_USE_IMMERSIVE_DARK_MODE (20) sets titlebar/text color
            DwmSetWindowAttribute(helper.Handle, 20, ref useDark, sizeof(int));
            // DWMWA_IMMERSIVE_DARK_MODE_BEFORE_20H1 (19)
            DwmSetWindowAttribute(helper.Handle, 19, ref useDark, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// Turns a colour string into a Color and never throws; any string that ColorConverter accepts,
    /// hex or named, is used as given.
    /// </summary>
    private static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            // A null, empty or blank string skips the converter and returns the fallback at once.
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            // ColorConverter throws on text it cannot read. For example, "#12" or "notacolor" end
            // in the catch block below and give the fallback, while "#1C2B44" becomes (28,43,68).
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            // The fallback is the branch's own default for that row role, so a bad setting changes
            // only that one colour.
            return fallback;
        }
    }
}
