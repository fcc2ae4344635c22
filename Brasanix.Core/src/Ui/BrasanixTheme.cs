/*
 * Keeps the window colour theme and its chosen mode. The mode is read lazily from theme.txt in the
 * config folder, with Auto as the fallback. Assigning a new mode saves it and repaints. Dark turns
 * the mode into light or dark, and for Auto it asks Revit by reflection. Register tracks each
 * window's resource dictionary by weak reference, merges the shared styles into it and fills in
 * brushes. Repaint pushes the current palette into every live dictionary and then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace Brasanix.Core.Ui;

public enum BrasanixThemeMode { Auto, Light, Dark }

/// <summary>
/// Светлая и тёмная тема окон. Режим выбирается свой; «как в Revit» — режим по умолчанию.
/// </summary>
public static class BrasanixTheme
{
    /// <summary>
    /// Null until Mode is first read or assigned; the setter does not load the file first.
    /// </summary>
    private static BrasanixThemeMode? _mode;

    public static BrasanixThemeMode Mode
    {
        // The first read loads once, and any read failure leaves Auto.
        get { if (_mode == null) _mode = Load(); return _mode.Value; }
        set
        {
            // Assigning the mode already held skips the save and the repaint.
            if (_mode != null && _mode.Value == value) return;
            _mode = value;
            Save(value);
            // Runs after _mode is stored, so Repaint's call to Dark sees the new mode.
            Repaint();
        }
    }

    /// <summary>Живой вывод для рисования: тёмная ли тема при выбранном режиме.</summary>
    public static bool Dark
    {
        get
        {
            // Auto is resolved on every read, so a later Repaint picks up a changed Revit theme.
            switch (Mode)
            {
                case BrasanixThemeMode.Light: return false;
                case BrasanixThemeMode.Dark: return true;
                default: return RevitIsDark();
            }
        }
    }

    /// <summary>
    /// Toggles by the effective darkness and never goes back to Auto: for example, Auto with Revit
    /// dark becomes Light.
    /// </summary>
    public static void Next() => Mode = Dark ? BrasanixThemeMode.Light : BrasanixThemeMode.Dark;

    public static string ModeName(BrasanixThemeMode mode) => mode switch
    {
        BrasanixThemeMode.Light => "Светлая",
        BrasanixThemeMode.Dark => "Тёмная",
        _ => "Как в Revit",
    };

    public static string ModeIcon(BrasanixThemeMode mode) => mode switch
    {
        BrasanixThemeMode.Light => "sun",
        BrasanixThemeMode.Dark => "moon",
        _ => "sun-moon",
    };

    /// <summary>
    /// Built on each access from the current config folder.
    /// </summary>
    private static string File_ => Path.Combine(BrasanixPaths.Config, "theme.txt");

    private static BrasanixThemeMode Load()
    {
        try
        {
            // Parsing trims the text and ignores case, so "dark" followed by a newline reads as
            // Dark.
            if (File.Exists(File_) && Enum.TryParse(File.ReadAllText(File_).Trim(), true, out BrasanixThemeMode saved)) return saved;
        }
        catch (Exception e) { BrasanixLog.Write("theme: режим не прочитался — " + e.Message); }
        return BrasanixThemeMode.Auto;
    }

    private static void Save(BrasanixThemeMode mode)
    {
        try
        {
            // The config folder must exist before the write.
            BrasanixPaths.Ensure(BrasanixPaths.Config);
            // If the write fails it is only logged, and the in-memory mode has already changed.
            File.WriteAllText(File_, mode.ToString());
            BrasanixLog.Write("theme: режим " + mode);
        }
        catch (Exception e) { BrasanixLog.Write("theme: режим не записался — " + e.Message); }
    }

    /// <summary>
    /// Raised by Repaint after all dictionaries are updated, with a null sender.
    /// </summary>
    public static event EventHandler Changed;

    public static void Register(ResourceDictionary res)
    {
        if (res == null) return;
        lock (Live)
        {
            Live.RemoveAll(w => !w.IsAlive);
            // A dictionary that is already registered is only repainted, with no second entry and
            // no second merge.
            foreach (var w in Live) if (ReferenceEquals(w.Target, res)) { Apply(res, Dark); return; }
            Live.Add(new WeakReference(res));
        }
        // Merging and painting run outside the lock.
        Shared(res);
        Apply(res, Dark);
    }

    /// <summary>
    /// Общие стили и шрифты (Ico, IconBtn, Ctx, FUi…) подмешиваются в словарь окна один раз;
    /// ключи самого окна главнее подмешанных.
    /// </summary>
    private static void Shared(ResourceDictionary res)
    {
        try
        {
            // Detected by type, so a dictionary gets at most one BrasanixStyles.
            foreach (var d in res.MergedDictionaries) if (d is BrasanixStyles) return;
            res.MergedDictionaries.Add(new BrasanixStyles());
        }
        catch (Exception e) { BrasanixLog.Write("theme: общие стили не подключились — " + e.Message); }
    }

    public static void Repaint()
    {
        // Read once, so every dictionary in this pass gets the same palette even if Revit's theme
        // changes during the loop.
        var dark = Dark;
        List<ResourceDictionary> themed;
        lock (Live)
        {
            Live.RemoveAll(w => !w.IsAlive);
            themed = new List<ResourceDictionary>();
            // A snapshot under the lock lets Apply and the handlers run without holding it.
            foreach (var w in Live) if (w.Target is ResourceDictionary d) themed.Add(d);
        }
        foreach (var d in themed) Apply(d, dark);
        var changed = Changed;
        if (changed == null) return;
        // Each handler is called separately, so one that throws is logged and the rest still run.
        foreach (EventHandler handler in changed.GetInvocationList())
        {
            try { handler(null, EventArgs.Empty); }
            catch (Exception e) { BrasanixLog.Write("theme: подписчик упал — " + e.Message); }
        }
    }

    public static void Apply(ResourceDictionary res, bool dark)
    {
        if (res == null) return;
        // Only the active table's keys are written, so a key missing from it keeps its previous
        // brush.
        foreach (var kv in dark ? DarkTheme : LightTheme)
        {
            try
            {
                // A six-digit hex string such as "#EEF1F7" gives an opaque colour, and the frozen
                // brush is read-only.
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(kv.Value));
                brush.Freeze();
                res[kv.Key] = brush;   // кисть меняется в словаре: окна на DynamicResource перерисуются без перестройки
            }
            catch { }
        }
    }

    /// <summary>Кисть ключа из данного словаря; нет такой кисти — серая.</summary>
    public static Brush Brush(ResourceDictionary res, string key) => res?[key] as Brush ?? Brushes.Gray;

    /// <summary>«Как в Revit» — через отражение. Тема Revit не читается — светло.</summary>
    public static bool RevitIsDark()
    {
        try
        {
            // Looked up by assembly-qualified name; this yields null when the Revit UI assembly is
            // not loaded, and then the result is light.
            var manager = Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI");
            var theme = manager?.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (theme == null) return false;
            // Any theme name containing "Dark", in any case, counts as dark.
            return theme.ToString().IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Maps each resource key to a hex colour that Apply turns into a brush.
    /// </summary>
    private static readonly Dictionary<string, string> LightTheme = new()
    {
        ["Bg"] = "#EEF1F7", ["Surface"] = "#FFFFFF", ["Surface2"] = "#F7F9FC", ["Surface3"] = "#EFF3F9",
        ["Border1"] = "#E2E8F1", ["Border2"] = "#D3DBE8",
        ["Text1"] = "#131824", ["Text2"] = "#4E5A6E", ["Text3"] = "#667287",
        ["Accent"] = "#2F58E0", ["AccentHi"] = "#2A52DC", ["AccentTint"] = "#EAF0FE", ["AccentOn"] = "#FFFFFF", ["Logo"] = "#6E8CF0",
        ["SevError"] = "#C43A2C", ["SevWarn"] = "#8A5F12", ["SevInfo"] = "#5C6B84", ["SevOk"] = "#056A4A",
        ["ErrTint"] = "#FBEAE7", ["WarnTint"] = "#FBF3E2", ["InfoTint"] = "#EFF2F7", ["OkTint"] = "#E6F7F1", ["ErrRow"] = "#FDF6F5",
        ["ErrLine"] = "#EFC5BE", ["WarnLine"] = "#EBD9AE", ["OkLine"] = "#BFE8D8",
        ["Rail"] = "#FAFBFD", ["Line"] = "#F0F3F8", ["Text4"] = "#A8B0BF", ["Muted"] = "#8A93A5",
        ["CardLine"] = "#ECEFF4", ["RowLine"] = "#F2F5FA", ["AccentSoft"] = "#B9CCF8", ["Dot"] = "#D8DEE9",
        ["BusyFill"] = "#CFDCFB", ["BusyLine"] = "#D8E2FB",
        ["Chip"] = "#F4F6FA", ["FavOn"] = "#A15C00", ["EditTint"] = "#F1ECFB", ["EditLine"] = "#C7B3EC",
        ["SynParam"] = "#0B6E78", ["SynFunc"] = "#6D28D9", ["SynNum"] = "#A15C00", ["SynText"] = "#0A6B3D", ["SynUnit"] = "#6B7789",
    };

    private static readonly Dictionary<string, string> DarkTheme = new()
    {
        ["Bg"] = "#0C1018", ["Surface"] = "#161C28", ["Surface2"] = "#1C2331", ["Surface3"] = "#232B3B",
        ["Border1"] = "#2A3244", ["Border2"] = "#364054",
        ["Text1"] = "#EDF1F8", ["Text2"] = "#A6B2C6", ["Text3"] = "#909DB4",
        ["Accent"] = "#7DA0FF", ["AccentHi"] = "#729CFF", ["AccentTint"] = "#2E3A5F", ["AccentOn"] = "#0B1020", ["Logo"] = "#7DA0FF",
        ["SevError"] = "#FF7A85", ["SevWarn"] = "#F4B44F", ["SevInfo"] = "#9AA8C0", ["SevOk"] = "#3FD39B",
        ["ErrTint"] = "#33232C", ["WarnTint"] = "#332C1E", ["InfoTint"] = "#242B38", ["OkTint"] = "#17332B", ["ErrRow"] = "#251A20",
        ["ErrLine"] = "#5E3A3C", ["WarnLine"] = "#5C4A22", ["OkLine"] = "#2C5C4A",
        ["Rail"] = "#121826", ["Line"] = "#222A39", ["Text4"] = "#7C89A0", ["Muted"] = "#8894AB",
        ["CardLine"] = "#262F41", ["RowLine"] = "#212938", ["AccentSoft"] = "#3C5BA8", ["Dot"] = "#3A4358",
        ["BusyFill"] = "#2C3A5E", ["BusyLine"] = "#2E3D63",
        ["Chip"] = "#202836", ["FavOn"] = "#E8B563", ["EditTint"] = "#2A2440", ["EditLine"] = "#5A4A8A",
        ["SynParam"] = "#5CD2DE", ["SynFunc"] = "#C4A9FF", ["SynNum"] = "#E8B563", ["SynText"] = "#5CD1A0", ["SynUnit"] = "#98A5BA",
    };

    /// <summary>
    /// Weak references keep registration from holding windows' dictionaries alive, and dead entries
    /// are pruned on Register and Repaint.
    /// </summary>
    private static readonly List<WeakReference> Live = new();
}
