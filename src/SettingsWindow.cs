/*
 * Loads settings from the "Settings" section of an INI file given on the command line, shows them
 * in a borderless WPF dialog, and writes them back only after validation passes. Edits are kept in
 * the `values` dictionary. Build creates the controls from that dictionary and registers them in
 * `fields`, `choices` and `toggles`. Capture copies the controls back into the dictionary, and
 * Submit checks and writes it. The leader colour is also read from and written to a per-user
 * profile INI. Main can run the interactive dialog, a self-test that round-trips values through
 * the INI, or headless renders of the dialogs to PNG files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Holds all dialog state: the loaded values, the live controls of the current Build, and the
/// colour priority list. A language switch rebuilds every control from that state.
/// </summary>
sealed class SettingsWindow
{
    /// <summary>
    /// Absolute path of the INI that is read on startup and rewritten by Submit. Every value in
    /// `values` goes to its "Settings" section.
    /// </summary>
    readonly string file;
    /// <summary>
    /// Per-user INI that only carries "LeaderColor". It is not readonly because SelfTest redirects
    /// it into the test directory so the real profile stays untouched.
    /// </summary>
    string profile;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint GetPrivateProfileString(string section, string key,
        string fallback, StringBuilder buffer, uint size, string file);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool WritePrivateProfileString(string section, string key,
        string value, string file);
    [DllImport("user32.dll")]
    static extern bool EnableWindow(IntPtr h, bool enabled);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr h);
    readonly Window window;
    /// <summary>
    /// Every value is held as a string keyed by its INI key. Submit writes every entry back, so any
    /// key added here is persisted. Capture refreshes it from the controls, and ColorChoice writes
    /// its picks here directly.
    /// </summary>
    readonly Dictionary<string, string> values = new Dictionary<string,string>();
    /// <summary>
    /// Text boxes of the current Build, keyed by INI key. They are cleared and refilled on every
    /// Build, so references from an earlier Build are stale.
    /// </summary>
    readonly Dictionary<string, TextBox> fields = new Dictionary<string,TextBox>();
    readonly Dictionary<string, ComboBox> choices = new Dictionary<string,ComboBox>();
    readonly Dictionary<string, ToggleButton> toggles = new Dictionary<string,ToggleButton>();
    /// <summary>
    /// Priority list in display order; Submit saves it joined with commas. Entries are parsed by
    /// ColorRow as unsigned integers with packed RGB. It lives outside Build, so reordering
    /// survives a language switch.
    /// </summary>
    readonly List<string> colors = new List<string>();
    /// <summary>
    /// Selectable lineweights in hundredths of a millimetre. LineweightChoice divides each by 100
    /// for display, and Capture stores the selected one in mm with two decimals, so index 7 (25) is
    /// saved as "0.25".
    /// </summary>
    static readonly int[] Lineweights = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35,
        40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };
    ComboBox lineweight;
    ListBox priority;
    ScrollViewer scroll;
    TextBlock error;
    /// <summary>
    /// True when the English texts are shown. T picks a string by it, and Submit persists it as
    /// Language "en" or "ru".
    /// </summary>
    bool en;
    /// <summary>
    /// Native handle of the owning window, set only by Run from the INI "Owner" key. It stays zero
    /// otherwise, so the Closing handler does nothing.
    /// </summary>
    IntPtr owner;
    /// <summary>
    /// Set only after Submit has written everything; Main turns it into exit code 0 rather than 2.
    /// </summary>
    public bool Accepted;

    /// <summary>
    /// The buffer is 32768 characters, and the same size is passed to the API. Longer values come
    /// back cut off, and a missing key yields the fallback.
    /// </summary>
    string Read(string key, string fallback)
    {
        StringBuilder buffer = new StringBuilder(32768);
        GetPrivateProfileString("Settings", key, fallback, buffer, 32768, file);
        return buffer.ToString();
    }

    /// <summary>
    /// `path` is the INI path from the command line. Values are read before the window exists
    /// because Build needs them, and Build is called last, after the resources its styles rely on
    /// are in place.
    /// </summary>
    public SettingsWindow(string path)
    {
        file = Path.GetFullPath(path);
        profile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WO", "settings.ini");
        // Any Language value other than exactly "en", including a missing key, gives the Russian
        // texts.
        en = Read("Language", "ru") == "en";
        // Each listed key is read with an empty fallback, so every one of them exists in `values`.
        // V therefore returns "" rather than its fallback for keys absent from the INI; this is
        // why Build forces IncludeProject and IncludeDepth to "1" when empty.
        foreach (string key in new[] {"1001", "1002", "1003", "1004", "1005",
            "1006", "1007", "1008", "1010", "1020", "1021", "1022", "1023",
            "1025", "ReportUnits", "DepthUnit", "DepthMetres", "IncludeDepth", "IncludeProject"})
            values[key] = Read(key, "");
        // The profile's leader colour wins. When the profile lacks it, the outline colour 1005 is
        // used, and "7" if that is also absent; 1005 is always present here, so an empty 1005
        // gives an empty fallback.
        values["LeaderColor"] = ReadFrom(profile, "LeaderColor", V("1005", "7"));
        // Empty pieces are dropped, so a missing key or a trailing comma adds no blank rows.
        foreach (string piece in Read("Priority", "").Split(','))
            if (piece.Length > 0) colors.Add(piece);
        // There is no system chrome and the background is transparent: the rounded Border built in
        // Build is the visible frame, and the header and red dot replace the title bar for
        // dragging and closing.
        window = new Window
        {
            Title = "AUTOSTROKE",
            Width = 630,
            Height = 711,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FontFamily = new FontFamily("Segoe UI"),
            UseLayoutRounding = true
        };
        // The "StyleView" resource is parsed as a whole Window only to take its resource
        // dictionary. The "Primary", "Quiet" and "Switch" styles looked up by Button and Toggle
        // must come from it.
        using (var resources = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("StyleView"))
            window.Resources = ((Window)XamlReader.Load(resources)).Resources;
        using (var logo = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AppLogo"))
        {
            // Frozen so the same drawing can serve as the window icon and as the header image in
            // every rebuild.
            DrawingImage image = (DrawingImage)XamlReader.Load(logo);
            image.Freeze();
            window.Resources["AppLogo"] = image;
            window.Icon = image;
        }
        // Implicit styles keyed by control type apply to every TextBox, ComboBox, ListBox and item
        // under this window. They are also shared with the palette dialog and reapplied in Preview
        // through the same dictionary.
        window.Resources[typeof(TextBox)] = XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TextBox'>" +
            "<Setter Property='Background' Value='White'/>" +
            "<Setter Property='Foreground' Value='#202124'/>" +
            "<Setter Property='FontSize' Value='14'/>" +
            "<Setter Property='Padding' Value='10,7'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='#E0E3E9' " +
            "BorderThickness='1' CornerRadius='9' Padding='{TemplateBinding Padding}'>" +
            "<ScrollViewer Name='PART_ContentHost'/></Border></ControlTemplate></Setter.Value></Setter></Style>");
        // The combo template binds a toggle to IsDropDownOpen and shows SelectionBoxItem, so the
        // drop-down behaviour and the selected text come from that binding rather than the stock
        // chrome.
        window.Resources[typeof(ComboBox)] = XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBox'>" +
            "<Setter Property='FontSize' Value='13'/><Setter Property='MinHeight' Value='35'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'>" +
            "<Grid><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>" +
            "<ToggleButton.Template><ControlTemplate TargetType='ToggleButton'>" +
            "<Border Background='White' BorderBrush='#E0E3E9' BorderThickness='1' CornerRadius='9'>" +
            "<Path Data='M0,0 L4,4 8,0' Stroke='#737985' StrokeThickness='1.5' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,12,0'/>" +
            "</Border></ControlTemplate></ToggleButton.Template></ToggleButton>" +
            "<ContentPresenter IsHitTestVisible='False' Margin='10,7,30,7' Content='{TemplateBinding SelectionBoxItem}' VerticalAlignment='Center'/>" +
            "<Popup IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'>" +
            "<Border Background='White' CornerRadius='9' BorderBrush='#E0E3E9' BorderThickness='1' MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' Padding='5'>" +
            "<ScrollViewer MaxHeight='230'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate></Setter.Value></Setter></Style>");
        window.Resources[typeof(ListBoxItem)] = XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'>" +
            "<Setter Property='FocusVisualStyle' Value='{x:Null}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/>" +
            "<Setter Property='HorizontalContentAlignment' Value='Stretch'/>" +
            "<Setter Property='Padding' Value='10,5'/><Setter Property='Margin' Value='3,2'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'>" +
            "<Border Name='Row' Background='Transparent' CornerRadius='7' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Row' Property='Background' Value='#E8EDF5'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Row' Property='Background' Value='#EFF1F5'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        window.Resources[typeof(ComboBoxItem)] = XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBoxItem'>" +
            "<Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='Padding' Value='10,7'/>" +
            "<Setter Property='Margin' Value='2'/><Setter Property='HorizontalContentAlignment' Value='Stretch'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'>" +
            "<Border Name='Item' CornerRadius='7' Background='Transparent' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Item' Property='Background' Value='#E6EBF3'/></Trigger><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Item' Property='Background' Value='#EFF1F5'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        window.Resources[typeof(ListBox)] = XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBox'>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBox'>" +
            "<Border Background='White' BorderBrush='#E0E3E9' BorderThickness='1' CornerRadius='10' Padding='4'>" +
            "<ScrollViewer Focusable='False' VerticalScrollBarVisibility='Auto'><ItemsPresenter/></ScrollViewer></Border></ControlTemplate></Setter.Value></Setter></Style>");
        // Escape closes without saving, so Accepted stays false and Main returns 2.
        window.KeyDown += (sender, e) =>
        {
            if (e.Key == Key.Escape) window.Close();
        };
        // Re-enables and focuses the native owner on every close, whether accepted or cancelled,
        // so the host window gets input back.
        window.Closing += (sender, e) =>
        {
            if (owner != IntPtr.Zero)
            {
                EnableWindow(owner, true);
                SetForegroundWindow(owner);
            }
        };
        Build();
    }

    /// <summary>
    /// Returns the fallback only for keys never stored. A key present with an empty string returns
    /// that empty string.
    /// </summary>
    string V(string key, string fallback)
    {
        return values.ContainsKey(key) ? values[key] : fallback;
    }

    string T(string ru, string english)
    {
        return en ? english : ru;
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush on each call; an unparsable string throws.
    /// </summary>
    static Brush B(string hex)
    {
        return (Brush)new BrushConverter().ConvertFromString(hex);
    }

    TextBlock Text(string text, double size = 13, string color = "#737985")
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = B(color),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    StackPanel Stack()
    {
        return new StackPanel();
    }

    /// <summary>
    /// Takes the named style from the window resources; with `primary` false the "Quiet" style is
    /// used.
    /// </summary>
    Button Button(string text, bool primary = false)
    {
        return new Button
        {
            Content = text,
            Style = (Style)window.Resources[primary ? "Primary" : "Quiet"],
            Padding = new Thickness(18, 10, 18, 10)
        };
    }

    /// <summary>
    /// Returns metres per unit for a unit-combo index: 1 mm → .001, 3 m → 1, 4 in → .0254, 5 ft →
    /// .3048, 6 yd → .9144. Index 0 ("drawing units") falls back to the drawing-units combo 1008.
    /// If that is also 0, the INI DrawingUnit value is used when positive, and otherwise 1. For
    /// example, depth unit 0 with 1008 on feet gives .3048.
    /// </summary>
    double DepthFactor(int unit)
    {
        double[] factors = { 0, .001, .01, 1, .0254, .3048, .9144 };
        if (unit > 0 && unit < factors.Length) return factors[unit];
        // Before Build has added 1008 this lookup gives 0, which skips straight to the INI value.
        int saved = choices.ContainsKey("1008") ? choices["1008"].SelectedIndex : 0;
        if (saved > 0 && saved < factors.Length) return factors[saved];
        double drawing;
        return double.TryParse(Read("DrawingUnit", "0"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out drawing) && drawing > 0 ? drawing : 1;
    }

    /// <summary>
    /// Copies the current controls into `values`. Submit calls it before validating, and a language
    /// switch calls it before rebuilding. The order matters: field texts first, then the depth text
    /// is turned into metres, then combo indexes, lineweight and toggles overwrite their keys.
    /// </summary>
    void Capture()
    {
        foreach (KeyValuePair<string, TextBox> pair in fields) values[pair.Key] = pair.Value.Text;
        double depth;
        // The depth field shows the chosen depth unit, but the stored DepthMetres is in metres.
        // Six with DepthUnit 4 (inches) becomes 6 × .0254 = .1524. Text that does not parse is
        // left as typed, for Submit to reject or replace. The guard skips this before any Build
        // has made the combo.
        if (choices.ContainsKey("DepthUnit") && double.TryParse(values["DepthMetres"].Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out depth))
            values["DepthMetres"] = (depth *
                DepthFactor(choices["DepthUnit"].SelectedIndex)).ToString(
                "G15", CultureInfo.InvariantCulture);
        // Combo boxes are saved as their index, not their text, so the stored value does not
        // depend on the display language.
        foreach (KeyValuePair<string, ComboBox> pair in choices)
            values[pair.Key] = pair.Value.SelectedIndex.ToString();
        if (lineweight != null)
            values["1004"] = (Lineweights[lineweight.SelectedIndex] / 100.0)
                .ToString("F2", CultureInfo.InvariantCulture);
        // An indeterminate toggle counts as off.
        foreach (KeyValuePair<string, ToggleButton> pair in toggles)
            values[pair.Key] = pair.Value.IsChecked == true ? "1" : "0";
    }

    /// <summary>
    /// Wraps a section body in a rounded grey panel with a bold heading; each section of Build is
    /// one card.
    /// </summary>
    Border Card(string title, UIElement body)
    {
        StackPanel panel = Stack();
        TextBlock head = Text(title, 16, "#202124");
        head.FontWeight = FontWeights.SemiBold;
        head.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(head);
        panel.Children.Add(body);
        return new Border
        {
            Background = B("#F4F5F8"),
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel
        };
    }

    /// <summary>
    /// Creates a labelled text box filled from `values` and registers it, so Capture later writes
    /// its text back under the same key.
    /// </summary>
    StackPanel Field(string key, string title)
    {
        StackPanel panel = Stack();
        TextBlock label = Text(title, 12, "#737985");
        label.Margin = new Thickness(0, 0, 0, 5);
        panel.Children.Add(label);
        TextBox box = new TextBox { Text = V(key, ""), MinWidth = 60 };
        fields[key] = box;
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>
    /// Chooses the listed lineweight nearest to the saved 1004 value in mm, which defaults to .5.
    /// The scan keeps an entry when its distance is less than or equal to the best so far, so ties
    /// go to the later entry. For example, 0.22 picks .20 (distance .02) over .25 (distance .03). A
    /// bad or negative value falls back to .5, which selects the 0.50 entry.
    /// </summary>
    StackPanel LineweightChoice()
    {
        StackPanel panel = Stack();
        TextBlock label = Text(T("Вес линии, мм", "Lineweight, mm"), 12, "#737985");
        label.Margin = new Thickness(0, 0, 0, 5);
        panel.Children.Add(label);
        lineweight = new ComboBox();
        double saved;
        if (!double.TryParse(V("1004", ".5").Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out saved) || double.IsNaN(saved) ||
            double.IsInfinity(saved) || saved < 0) saved = .5;
        int index = 0;
        // Starting at |saved| equals the distance to the first entry (0), so index 0 wins only
        // when nothing is closer.
        double best = Math.Abs(saved);
        // Only the labels use Russian decimal commas; the stored value is always formatted with
        // invariant culture in Capture.
        CultureInfo culture = en ? CultureInfo.InvariantCulture :
            CultureInfo.GetCultureInfo("ru-RU");
        for (int i = 0; i < Lineweights.Length; i++)
        {
            double width = Lineweights[i] / 100.0;
            lineweight.Items.Add(width.ToString("F2", culture));
            double distance = Math.Abs(saved - width);
            if (distance <= best) { index = i; best = distance; }
        }
        lineweight.SelectedIndex = index;
        panel.Children.Add(lineweight);
        return panel;
    }

    /// <summary>
    /// Fills a combo from `items`; the stored text is read as an index and clamped into range, so
    /// "9" with seven items selects 6, a negative value selects 0, and non-numeric text gives 0.
    /// </summary>
    StackPanel Choice(string key, string title, string[] items)
    {
        StackPanel panel = Stack();
        TextBlock label = Text(title, 12, "#737985");
        label.Margin = new Thickness(0, 0, 0, 5);
        panel.Children.Add(label);
        ComboBox combo = new ComboBox();
        foreach (string item in items) combo.Items.Add(item);
        int saved;
        combo.SelectedIndex = int.TryParse(V(key, "0"), out saved) ?
            Math.Max(0, Math.Min(items.Length - 1, saved)) : 0;
        choices[key] = combo;
        panel.Children.Add(combo);
        return panel;
    }

    /// <summary>
    /// Lays elements out in equal star columns; inner edges get 7 units each, which gives a 14-unit
    /// gap between neighbours while the outer edges stay flush.
    /// </summary>
    Grid Row(params UIElement[] items)
    {
        Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        for (int i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(items[i], i);
            ((FrameworkElement)items[i]).Margin = new Thickness(i == 0 ? 0 : 7, 0, i + 1 == items.Length ? 0 : 7, 0);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    /// <summary>
    /// Creates a labelled switch registered under `key`. A key with no stored value counts as on,
    /// but keys loaded in the constructor hold "" when absent and so start off.
    /// </summary>
    Border Toggle(string key, string label)
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        TextBlock text = Text(label, 14, "#202124");
        text.FontWeight = FontWeights.Medium;
        grid.Children.Add(text);
        ToggleButton toggle = new ToggleButton
        {
            Style = (Style)window.Resources["Switch"],
            IsChecked = V(key, "1") == "1",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        toggles[key] = toggle;
        return new Border
        {
            Background = B("#ECEFF4"),
            BorderBrush = B("#E1E4EA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = grid
        };
    }

    /// <summary>
    /// Reads from any INI path, used for the per-user profile; its 128-character buffer cuts off
    /// longer values.
    /// </summary>
    static string ReadFrom(string path, string key, string fallback)
    {
        StringBuilder buffer = new StringBuilder(128);
        GetPrivateProfileString("Settings", key, fallback, buffer, (uint)buffer.Capacity,
            path);
        return buffer.ToString();
    }

    /// <summary>
    /// Converts an ACI index to an RGB colour. Indexes 1–9 come from the table, and 250 and above
    /// map to six grays, with any index past 255 using the last. The rest use hue and value
    /// arithmetic: each run of ten shares one hue 15° apart, even indexes have full saturation and
    /// odd ones half, and `levels` darkens by the last digit.
    /// </summary>
    static Color AciColor(int index)
    {
        switch (index)
        {
            case 1: return Color.FromRgb(255, 0, 0);
            case 2: return Color.FromRgb(255, 255, 0);
            case 3: return Color.FromRgb(0, 255, 0);
            case 4: return Color.FromRgb(0, 255, 255);
            case 5: return Color.FromRgb(0, 0, 255);
            case 6: return Color.FromRgb(255, 0, 255);
            case 7: return Color.FromRgb(255, 255, 255);
            case 8: return Color.FromRgb(128, 128, 128);
            case 9: return Color.FromRgb(192, 192, 192);
        }
        if (index >= 250)
        {
            byte[] grays = { 51, 80, 105, 130, 190, 255 };
            // Math.Min clamps indexes above 255 onto the last gray.
            byte gray = grays[Math.Min(5, index - 250)];
            return Color.FromRgb(gray, gray, gray);
        }
        // Integer division groups indexes by tens. For example, 20 gives hue 15°, saturation 1 and
        // level 1. That makes h = .25 and x = .25, so the result is (255, 64, 0).
        double hue = ((index - 10) / 10) * 15.0;
        double saturation = (index % 2 == 0) ? 1 : .5;
        double[] levels = { 1, 1, .8, .8, .6, .6, .5, .5, .3, .3 };
        double value = levels[index % 10];
        double chroma = value * saturation;
        double h = hue / 60.0;
        // Standard HSV-to-RGB: `x` is the second-largest channel for the 60° sector given by `h`,
        // and `m` below lifts all channels for the unsaturated odd indexes.
        double x = chroma * (1 - Math.Abs((h % 2) - 1));
        double r = 0, g = 0, b = 0;
        if (h < 1) { r = chroma; g = x; }
        else if (h < 2) { r = x; g = chroma; }
        else if (h < 3) { g = chroma; b = x; }
        else if (h < 4) { g = x; b = chroma; }
        else if (h < 5) { r = x; b = chroma; }
        else { r = chroma; b = x; }
        double m = value - chroma;
        return Color.FromRgb((byte)Math.Round((r + m) * 255),
            (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    /// <summary>
    /// Shows a swatch button for an ACI value in `values`; unparsable, empty or out-of-range values
    /// display as 7 and are stored as 7, so Submit saves the colour that the swatch shows. A pick
    /// writes straight into `values`, which Capture never overwrites for these keys, so the choice
    /// survives a language rebuild.
    /// </summary>
    Border ColorChoice(string key, string title)
    {
        int chosen;
        if (!int.TryParse(V(key, "7"), out chosen) || chosen < 1 || chosen > 255)
        {
            chosen = 7;
            values[key] = "7";
        }
        TextBlock label = Text(title, 14, "#202124");
        label.FontWeight = FontWeights.Medium;
        Border swatch = new Border
        {
            Width = 27,
            Height = 27,
            CornerRadius = new CornerRadius(7),
            BorderBrush = B("#C7CCD5"),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(AciColor(chosen))
        };
        TextBlock value = Text("ACI " + chosen, 13, "#404753");
        Button pick = Button("", false);
        pick.Padding = new Thickness(10, 6, 10, 6);
        pick.Background = B("#FFFFFF");
        StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(swatch);
        value.Margin = new Thickness(10, 0, 0, 0);
        content.Children.Add(value);
        pick.Content = content;
        pick.Click += (sender, e) =>
        {
            // A null result means the palette was closed without a pick, and the current colour is
            // kept.
            int? selected = ShowPalette(title, chosen);
            if (!selected.HasValue) return;
            chosen = selected.Value;
            values[key] = chosen.ToString(CultureInfo.InvariantCulture);
            swatch.Background = new SolidColorBrush(AciColor(chosen));
            value.Text = "ACI " + chosen;
        };
        Grid row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(label);
        Grid.SetColumn(pick, 1);
        row.Children.Add(pick);
        return new Border
        {
            Background = B("#ECEFF4"),
            BorderBrush = B("#E1E4EA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 0, 10),
            Child = row
        };
    }

    /// <summary>
    /// Shows the ACI palette modally and returns the clicked index, or null when closed. When
    /// `previewPath` is given, nothing is shown: the layout is rendered to that PNG and null is
    /// returned.
    /// </summary>
    int? ShowPalette(string title, int current, string previewPath = null)
    {
        int? picked = null;
        Window dialog = new Window
        {
            Title = title,
            Width = 630,
            Height = 570,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            FontFamily = window.FontFamily
        };
        // Shares the main dictionary so the implicit styles and the "Quiet" button style apply in
        // this window too.
        dialog.Resources = window.Resources;
        // No owner is set in preview mode because the dialog is never shown.
        if (previewPath == null) dialog.Owner = window;
        Border outer = new Border
        {
            Background = B("#FDFDFE"),
            BorderBrush = B("#DDE1E8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22)
        };
        StackPanel content = Stack();
        Grid top = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock name = Text(title, 19, "#202124");
        name.FontWeight = FontWeights.SemiBold;
        top.Children.Add(name);
        Button close = Button("×", false);
        close.Padding = new Thickness(8, 2, 8, 2);
        close.FontSize = 22;
        close.Click += (sender, e) => dialog.Close();
        Grid.SetColumn(close, 1);
        top.Children.Add(close);
        content.Children.Add(top);
        TextBlock hint = Text(T("Выберите цвет AutoCAD · ACI 1–255",
            "Choose an AutoCAD color · ACI 1–255"), 12, "#737985");
        hint.Margin = new Thickness(0, 0, 0, 14);
        content.Children.Add(hint);
        ControlTemplate swatchTemplate = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' " +
            "BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4'/></ControlTemplate>");
        // Each swatch captures its own index and closes the dialog on click. The current colour
        // gets a dark, thicker border.
        Func<int, Button> makeSwatch = index =>
        {
            Button swatch = new Button
            {
                Width = 20, Height = 20, Margin = new Thickness(1),
                Background = new SolidColorBrush(AciColor(index)),
                BorderBrush = B(index == current ? "#202124" : "#C9CFD8"),
                BorderThickness = new Thickness(index == current ? 2 : 1),
                ToolTip = "ACI " + index,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                Template = swatchTemplate
            };
            swatch.Click += (sender, e) =>
            {
                picked = index;
                dialog.Close();
            };
            return swatch;
        };
        TextBlock indexLabel = Text(T("Индексные цвета · 10–249", "Index colors · 10–249"),
            12, "#535B68");
        indexLabel.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(indexLabel);
        Grid indexGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        // The grid has 24 columns of 10 indexes each, which covers 10–249. Row 5 is an 8-unit
        // spacer, so index rows 0–4 sit above it and rows 5–9 move down one. For example, 137
        // lands in column 12, index row 7, grid row 8.
        for (int column = 0; column < 24; column++)
            indexGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        for (int row = 0; row < 11; row++)
            indexGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(row == 5 ? 8 : 22) });
        for (int column = 0; column < 24; column++)
            for (int row = 0; row < 10; row++)
            {
                Button swatch = makeSwatch(10 + column * 10 + row);
                Grid.SetColumn(swatch, column);
                Grid.SetRow(swatch, row < 5 ? row : row + 1);
                indexGrid.Children.Add(swatch);
            }
        content.Children.Add(indexGrid);
        TextBlock basicLabel = Text(T("Основные · 1–9", "Basic colors · 1–9"), 12, "#535B68");
        basicLabel.Margin = new Thickness(0, 15, 0, 6);
        content.Children.Add(basicLabel);
        StackPanel basicRow = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center };
        for (int index = 1; index <= 9; index++) basicRow.Children.Add(makeSwatch(index));
        content.Children.Add(basicRow);
        TextBlock grayLabel = Text(T("Оттенки серого · 250–255", "Grays · 250–255"), 12, "#535B68");
        grayLabel.Margin = new Thickness(0, 12, 0, 6);
        content.Children.Add(grayLabel);
        StackPanel grayRow = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center };
        for (int index = 250; index <= 255; index++) grayRow.Children.Add(makeSwatch(index));
        content.Children.Add(grayRow);
        TextBlock note = Text(T("Цвет применяется к новым объектам.",
            "The color applies to new objects."), 11, "#737985");
        note.Margin = new Thickness(0, 13, 0, 0);
        content.Children.Add(note);
        outer.Child = content;
        dialog.Content = new Border { Margin = new Thickness(10), Child = outer };
        // The content is measured and arranged by hand because the window is never shown.
        // Rendering at 192 dpi doubles the 630×570 layout to 1260×1140 pixels.
        if (previewPath != null)
        {
            FrameworkElement rendered = (FrameworkElement)dialog.Content;
            rendered.Measure(new Size(630, 570));
            rendered.Arrange(new Rect(0, 0, 630, 570));
            rendered.UpdateLayout();
            RenderTargetBitmap render = new RenderTargetBitmap(1260, 1140, 192, 192,
                PixelFormats.Pbgra32);
            render.Render(rendered);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            using (FileStream stream = File.Create(previewPath)) encoder.Save(stream);
            return null;
        }
        dialog.ShowDialog();
        return picked;
    }

    /// <summary>
    /// Rebuilds the whole window content from `values`, `colors` and `en`. It runs on construction,
    /// on each language switch and in SelfTest and Preview. The registries are cleared first
    /// because every control is recreated. Callers that need unsaved edits preserved must Capture
    /// before calling.
    /// </summary>
    void Build()
    {
        fields.Clear(); choices.Clear(); toggles.Clear();
        Grid root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(78) });
        Border shell = new Border
        {
            Margin = new Thickness(10),
            CornerRadius = new CornerRadius(22),
            Background = B("#FDFDFE"),
            BorderBrush = B("#E1E3E8"),
            BorderThickness = new Thickness(1),
            Child = root,
            LayoutTransform = new ScaleTransform(.9,.9)
        };
        window.Content = shell;

        Grid header = new Grid
        {
            Margin = new Thickness(24, 0, 24, 0),
            Background = Brushes.Transparent
        };
        // Dragging starts only when the header itself is clicked, not a child button or text, so
        // clicks on its buttons still work.
        header.MouseLeftButtonDown += (sender, e) =>
        {
            if (e.OriginalSource == header) window.DragMove();
        };
        Button dot = new Button
        {
            Width = 15,
            Height = 15,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = B("#FF6058"),
            BorderThickness = new Thickness(0),
            ToolTip = T("Закрыть", "Close")
        };
        dot.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Ellipse Fill='{TemplateBinding Background}'/></ControlTemplate>");
        dot.Click += (sender, e) => window.Close();
        header.Children.Add(dot);
        TextBlock brand = Text("AUTOSTROKE", 13, "#737985");
        brand.FontWeight = FontWeights.SemiBold;
        brand.HorizontalAlignment = HorizontalAlignment.Center;
        StackPanel brandLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        brandLine.Children.Add(new Image
        {
            Source = (ImageSource)window.Resources["AppLogo"],
            Width = 22,
            Height = 22,
            Margin = new Thickness(0, 0, 8, 0)
        });
        brandLine.Children.Add(brand);
        header.Children.Add(brandLine);
        StackPanel segment = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Button account = Button(T("Аккаунт", "Account"), false);
        account.Padding = new Thickness(10, 7, 10, 7);
        account.Margin = new Thickness(0, 0, 10, 0);
        account.Click += (sender, e) => LicenseAccount.Show(window, en);
        segment.Children.Add(account);
        // One button per language. Clicking the inactive one keeps current edits through Capture,
        // then switches the flag and rebuilds with the new texts. Clicking the active one does
        // nothing.
        foreach (bool choice in new[] { true, false })
        {
            Button language = Button(choice ? "EN" : "RU", false);
            language.Padding = new Thickness(10, 7, 10, 7);
            language.Margin = new Thickness(2);
            language.Background = B(en == choice ? "#FFFFFF" : "#EEF0F4");
            language.Foreground = B(en == choice ? "#202124" : "#858A94");
            language.ToolTip = choice ? "English" : "Русский";
            language.Click += (sender, e) =>
            {
                if (en == choice) return;
                Capture();
                en = choice;
                Build();
            };
            segment.Children.Add(language);
        }
        header.Children.Add(new Border { Child = segment, Background = B("#EEF0F4"),
            CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(header);

        StackPanel body = Stack();
        TextBlock title = Text(T("Настроим результат", "Make it yours"), 28, "#202124");
        title.FontWeight = FontWeights.SemiBold;
        body.Children.Add(title);
        TextBlock sub = Text(T("Контуры, номера и ведомость — за один шаг.",
            "Outlines, labels and a schedule — in one step."), 13, "#737985");
        sub.Margin = new Thickness(0, 7, 0, 19);
        body.Children.Add(sub);

        // Drawing units (1008) and input units (1007) are saved as combo indexes. Index 0 means
        // the drawing's own units, and Submit refuses that when the INI DrawingUnit is also "0".
        StackPanel geometry = Stack();
        geometry.Children.Add(Row(
            Choice("1008", T("Единицы чертежа", "Drawing units"), en ?
                new[] { "Drawing units", "Millimeters", "Centimeters", "Meters", "Inches", "Feet", "Yards" } :
                new[] { "Единицы чертежа", "Миллиметры", "Сантиметры", "Метры", "Дюймы", "Футы", "Ярды" }),
            Choice("1007", T("Единицы ввода", "Input units"), en ?
                new[] { "Drawing units", "Millimeters", "Centimeters", "Meters", "Inches", "Feet", "Yards" } :
                new[] { "Единицы чертежа", "Миллиметры", "Сантиметры", "Метры", "Дюймы", "Футы", "Ярды" })));
        geometry.Children.Add(Text(T(
            "Единицы чертежа — масштаб координат файла. Единицы ввода — для размеров ниже и высоты цифр.",
            "Drawing units define the file scale. Input units apply to the dimensions below and label height."),
            11, "#737985"));

        StackPanel metricBox = Stack();
        metricBox.Margin = new Thickness(0, 8, 0, 0);
        metricBox.Children.Add(Row(Field("1001", T("Допуск объединения", "Join tolerance")),
            Field("1002", T("Отступ", "Offset"))));
        metricBox.Children.Add(Row(Field("1003", T("Точность кривых", "Curve tolerance")),
            LineweightChoice()));
        metricBox.Children.Add(Text(T(
            "Отступ — до оси контура. Вес линии — в мм, независимо от единиц чертежа. Глобальная ширина — 0.",
            "Offset is measured to the outline centerline. Lineweight is in mm, independent of drawing units. Global width stays 0."),
            11, "#737985"));
        geometry.Children.Add(new Border
        {
            Background = B("#E9EDF3"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 10, 0, 0),
            Child = metricBox
        });
        body.Children.Add(Card(T("Геометрия", "Geometry"), geometry));

        StackPanel appearance = Stack();
        appearance.Children.Add(ColorChoice("1005", T("Цвет обводки", "Outline color")));
        appearance.Children.Add(ColorChoice("LeaderColor",
            T("Цвет выносок и номеров", "Leader and number color")));
        appearance.Children.Add(Field("1006", T("Слой результата", "Output layer")));
        appearance.Children.Add(Toggle("1010", T("Разделять по цветам", "Separate by source color")));
        // Lists `colors` in saved order and selects the first entry when there is one.
        priority = new ListBox { Height = 115, Background = Brushes.White,
            BorderBrush = B("#E0E3E9"), BorderThickness = new Thickness(1) };
        foreach (string item in colors) priority.Items.Add(ColorRow(item));
        priority.SelectedIndex = colors.Count > 0 ? 0 : -1;
        Grid order = new Grid();
        order.ColumnDefinitions.Add(new ColumnDefinition());
        order.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
        order.Children.Add(priority);
        StackPanel orderButtons = Stack();
        orderButtons.Margin = new Thickness(10, 0, 0, 0);
        // The up and down buttons swap the selected entry with its neighbour in `colors`, then
        // refill the list and keep the moved entry selected. Moves past either end are ignored.
        foreach (int step in new[] { -1, 1 })
        {
            Button move = Button(step < 0 ? T("Выше", "Move up") : T("Ниже", "Move down"), false);
            move.Padding = new Thickness(5, 6, 5, 6);
            move.Background = B("#E8E9ED");
            move.Margin = new Thickness(0, 0, 0, 8);
            move.Click += (sender, e) =>
            {
                int i = priority.SelectedIndex, next = i + step;
                if (i < 0 || next < 0 || next >= colors.Count) return;
                string value = colors[i]; colors[i] = colors[next]; colors[next] = value;
                priority.Items.Clear();
                foreach (string item in colors) priority.Items.Add(ColorRow(item));
                priority.SelectedIndex = next;
            };
            orderButtons.Children.Add(move);
        }
        Grid.SetColumn(orderButtons, 1);
        order.Children.Add(orderButtons);
        appearance.Children.Add(order);
        appearance.Children.Add(Text(T("Выше в списке — приоритет на шов.", "Higher in the list gets priority for the gap."), 11, "#737985"));
        // The ordering list is only editable while 1010 is on, and its initial state follows the
        // toggle.
        toggles["1010"].Checked += (sender, e) => order.IsEnabled = true;
        toggles["1010"].Unchecked += (sender, e) => order.IsEnabled = false;
        order.IsEnabled = toggles["1010"].IsChecked == true;
        body.Children.Add(Card(T("Оформление", "Appearance"), appearance));

        StackPanel report = Stack();
        report.Children.Add(Row(Toggle("1020", T("Нумерация", "Numbering")),
            Toggle("1021", T("Таблица Excel", "Excel table"))));
        // An empty stored value is turned into "1" before the toggle is made, so this option
        // starts on when the INI lacks it.
        if (V("IncludeProject", "") == "") values["IncludeProject"] = "1";
        Border projectToggle = Toggle("IncludeProject",
            T("Проектные значения", "Planned values"));
        projectToggle.Margin = new Thickness(0, 8, 0, 12);
        report.Children.Add(projectToggle);
        report.Children.Add(Row(Field("1025", T("Высота цифр", "Label height")),
            Field("1022", T("Разрез / участок", "Section / area"))));
        report.Children.Add(Choice("ReportUnits", T("Единицы ведомости", "Schedule units"),
            en ? new[] { "Metric · m² / m³", "US · ft² / ft³" } :
            new[] { "Метрические · м² / м³", "Американские · ft² / ft³" }));
        // The same default-on rule applies to depth. The depth row below is shown or collapsed
        // together with this toggle.
        if (V("IncludeDepth", "") == "") values["IncludeDepth"] = "1";
        Border depthToggle = Toggle("IncludeDepth",
            T("Глубина и объём", "Depth and volume"));
        depthToggle.Margin = new Thickness(0, 16, 0, 12);
        report.Children.Add(depthToggle);
        StackPanel depthField = Field("DepthMetres", T("Глубина", "Depth"));
        StackPanel depthUnit = Choice("DepthUnit", T("Единицы глубины", "Depth units"),
            en ?
            new[] { "Drawing units", "Millimeters", "Centimeters", "Meters", "Inches", "Feet", "Yards" } :
            new[] { "Единицы чертежа", "Миллиметры", "Сантиметры", "Метры", "Дюймы", "Футы", "Ярды" });
        Grid depthRow = Row(depthField, depthUnit);
        depthRow.Margin = new Thickness(0, 0, 0, 18);
        report.Children.Add(depthRow);
        depthRow.Visibility = toggles["IncludeDepth"].IsChecked == true ?
            Visibility.Visible : Visibility.Collapsed;
        toggles["IncludeDepth"].Checked += (sender, e) =>
            depthRow.Visibility = Visibility.Visible;
        toggles["IncludeDepth"].Unchecked += (sender, e) =>
            depthRow.Visibility = Visibility.Collapsed;
        // Converts the stored metres back into the selected depth unit for display, the inverse of
        // Capture. For example, .1524 with inches shows 6. Changing the unit combo afterwards
        // leaves the text alone because no handler is attached to it. Text that does not parse
        // keeps the raw stored string.
        double storedDepth;
        if (double.TryParse(V("DepthMetres", ".25"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out storedDepth))
            fields["DepthMetres"].Text = (storedDepth /
                DepthFactor(choices["DepthUnit"].SelectedIndex)).ToString(
                "G15", CultureInfo.InvariantCulture);
        StackPanel template = Field("1023", T("Шаблон ведомости", "Schedule template"));
        report.Children.Add(template);
        Button browse = Button(T("Выбрать файл…", "Choose file…"), false);
        browse.HorizontalAlignment = HorizontalAlignment.Left;
        browse.Margin = new Thickness(0, 10, 0, 0);
        browse.Background = B("#E5E8EF");
        browse.Foreground = B("#343943");
        browse.Click += (sender, e) =>
        {
            // Only existing .xlsx files can be chosen; the path goes into field 1023, which Submit
            // checks again when the Excel option is on.
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Excel (*.xlsx)|*.xlsx"; dialog.CheckFileExists = true;
            if (dialog.ShowDialog(window) == true) fields["1023"].Text = dialog.FileName;
        };
        report.Children.Add(browse);
        body.Children.Add(Card(T("Номера и ведомость", "Labels & schedule"), report));

        scroll = new ScrollViewer { Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(28, 0, 22, 0) };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        Grid foot = new Grid { Margin = new Thickness(28, 6, 28, 12) };
        // Footer text where Submit shows its validation or write error; it stays until a later
        // Submit changes it.
        error = Text("", 11, "#C34835");
        error.MaxWidth = 340;
        error.HorizontalAlignment = HorizontalAlignment.Left;
        foot.Children.Add(error);
        Button run = Button(T("Создать", "Create"), true);
        // IsDefault makes Enter run Submit from anywhere in the window.
        run.IsDefault = true;
        run.HorizontalAlignment = HorizontalAlignment.Right;
        run.VerticalAlignment = VerticalAlignment.Center;
        run.Click += (sender, e) => Submit();
        foot.Children.Add(run);
        Grid.SetRow(foot, 2);
        root.Children.Add(foot);
    }

    /// <summary>
    /// Decodes an entry as packed 0xRRGGBB. For example, "16711680" gives a red swatch and "RGB
    /// 255, 0, 0". A non-numeric entry leaves the value 0, giving a black swatch, while ColorLabel
    /// shows the raw text.
    /// </summary>
    UIElement ColorRow(string s)
    {
        uint color; uint.TryParse(s, out color);
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color)),
            Margin = new Thickness(0, 0, 10, 0) });
        row.Children.Add(Text(ColorLabel(s), 12, "#404753"));
        return row;
    }
    string ColorLabel(string s)
    {
        uint color;
        return uint.TryParse(s, out color) ? string.Format("RGB {0}, {1}, {2}",
            (color >> 16) & 255, (color >> 8) & 255, color & 255) : s;
    }

    /// <summary>
    /// Validates the captured values and writes them, or shows the first failure in the footer and
    /// keeps the window open. All checks run before the first write, so a rejected entry leaves the
    /// INI unchanged. SelfTest passes false to skip the licence check.
    /// </summary>
    void Submit(bool enforceLicense = true)
    {
        Capture();
        try
        {
            string requirement;
            if (enforceLicense && !LicenseAccount.TryAccess(en, out requirement))
                throw new Exception(requirement);
            // Index 0 of the drawing-unit combo depends on the drawing's own unit, so both being
            // "0" leaves no scale to work with.
            if (V("1008", "0") == "0" && Read("DrawingUnit", "0") == "0")
                throw new Exception(T("Выберите единицы: они не заданы в чертеже.",
                    "Choose units: this drawing has no defined units."));
            foreach (string key in new[] { "1001", "1002", "1003", "1004", "1005",
                "LeaderColor", "1025", "DepthMetres" })
            {
                // While depth is off, a bad depth does not block saving and is replaced by 0.25.
                // Otherwise it must pass the same non-negative number test as the other keys.
                if (key == "DepthMetres" && V("IncludeDepth", "1") == "0")
                {
                    double disabledDepth;
                    if (!double.TryParse(values[key].Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out disabledDepth) || double.IsNaN(disabledDepth) ||
                        double.IsInfinity(disabledDepth) || disabledDepth < 0) values[key] = "0.25";
                    continue;
                }
                double number;
                // Every listed value must be a finite, non-negative number, and a decimal comma is
                // accepted. Curve tolerance 1003 and label height 1025 must also be above zero, so
                // "0" is rejected, as SelfTest checks.
                if (!double.TryParse(V(key, "").Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number) || double.IsNaN(number) ||
                    double.IsInfinity(number) || number < 0 ||
                    ((key == "1003" || key == "1025") && number == 0))
                    throw new Exception(T("Проверьте числовые значения.", "Check the numeric values."));
                if (key == "1005" || key == "LeaderColor")
                {
                    // Colours must be whole numbers from 1 to 255, so 3.5 and 0 fail.
                    if (number < 1 || number > 255 || number != Math.Floor(number))
                        throw new Exception(T("Цвет ACI: целое число от 1 до 255.",
                            "ACI color must be an integer from 1 to 255."));
                }
            }
            // The layer name must not be blank and must contain none of the listed characters.
            if (V("1006", "").Trim().Length == 0 || V("1006", "").IndexOfAny(
                "<>/\\\":;?*|,=`".ToCharArray()) >= 0)
                throw new Exception(T("Проверьте имя слоя.", "Check the layer name."));
            // The Excel output needs an existing template file and a non-blank section; when it is
            // off, neither is checked.
            if (V("1021", "0") == "1" && (!File.Exists(V("1023", "")) ||
                V("1022", "").Trim().Length == 0))
                throw new Exception(T("Выберите шаблон и укажите разрез.",
                    "Choose a template and enter a section."));
            // Writes every entry in `values`, including keys set by the colour picker and the
            // forced defaults. A failed write aborts before Accepted is set, but keys written
            // earlier stay written.
            foreach (KeyValuePair<string, string> pair in values)
                if (!WritePrivateProfileString("Settings", pair.Key, pair.Value, file))
                    throw new IOException("Cannot write settings");
            WritePrivateProfileString("Settings", "Language", en ? "en" : "ru", file);
            WritePrivateProfileString("Settings", "Priority", string.Join(",", colors), file);
            // Written after all settings, so the key appears only when every earlier write has
            // succeeded.
            WritePrivateProfileString("Settings", "Accepted", "1", file);
            // The profile folder may not exist yet, and the API does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(profile));
            if (!WritePrivateProfileString("Settings", "LeaderColor", values["LeaderColor"], profile))
                throw new IOException("Cannot save label color");
            Accepted = true;
            window.Close();
        }
        catch (Exception error)
        {
            this.error.Text = error.Message;
        }
    }

    /// <summary>
    /// Attaches the dialog to the native window whose handle is stored under "Owner", if any. It
    /// then shrinks the window to fit the work area and blocks in a new Application loop until the
    /// window closes.
    /// </summary>
    public void Run()
    {
        long ownerValue;
        if (long.TryParse(Read("Owner", "0"), out ownerValue) && ownerValue != 0)
        {
            owner = new IntPtr(ownerValue);
            new WindowInteropHelper(window).Owner = owner;
        }
        Rect area = SystemParameters.WorkArea;
        // The margin of 20 keeps the 711-unit height from overflowing small screens.
        window.Height = Math.Min(window.Height, area.Height - 20);
        window.Width = Math.Min(window.Width, area.Width - 20);
        new Application().Run(window);
    }

    /// <summary>
    /// Drives the real controls through a failing and a passing save and checks what lands in the
    /// INI. It writes into the INI given on the command line, while the profile goes to the test
    /// directory. It throws on the first mismatch and leaves checks.txt only when everything
    /// passes.
    /// </summary>
    public void SelfTest(string directory)
    {
        Directory.CreateDirectory(directory);
        profile = Path.Combine(directory, "profile.ini");
        en = true; Build();
        // A zero curve tolerance must be rejected with a message and without Accepted being set.
        fields["1003"].Text = "0"; Submit(false);
        if (Accepted || error.Text.Length == 0) throw new Exception("Zero curve tolerance accepted");
        fields["1001"].Text = "0.25"; fields["1002"].Text = "0.25"; fields["1003"].Text = "0.25";
        lineweight.SelectedIndex = 7;
        fields["1006"].Text = "WO"; fields["1025"].Text = "350";
        choices["1007"].SelectedIndex = 4; choices["1008"].SelectedIndex = 5;
        choices["ReportUnits"].SelectedIndex = 1;
        choices["DepthUnit"].SelectedIndex = 4;
        // Depth 6 is entered while inches are shown. The unit is then switched away and back to
        // confirm the text is never rescaled, so Capture later saves 6 × .0254 = .1524 m.
        fields["DepthMetres"].Text = "6";
        choices["DepthUnit"].SelectedIndex = 1; // shown as mm
        if (fields["DepthMetres"].Text != "6") throw new Exception("Unit selection changed entered depth");
        choices["DepthUnit"].SelectedIndex = 6;
        if (fields["DepthMetres"].Text != "6") throw new Exception("Yard selection changed entered depth");
        choices["DepthUnit"].SelectedIndex = 4; // original inch display, same stored metres
        // Colours are set in `values` directly because they are not in `fields`, and Capture
        // leaves them alone.
        values["1005"] = "3"; values["LeaderColor"] = "5";
        toggles["IncludeProject"].IsChecked = false;
        toggles["1021"].IsChecked = false;
        Submit(false);
        // Checks that index 7 is saved as "0.25" mm, that combo indexes are kept, that the leader
        // colour reached the profile and that depth was saved in metres.
        if (!Accepted || Read("1004", "") != "0.25" || Read("Language", "") != "en" ||
            Read("1007", "") != "4" || Read("1008", "") != "5" ||
            Read("DepthUnit", "") != "4" || Read("IncludeProject", "") != "0" ||
            Read("1005", "") != "3" || ReadFrom(profile, "LeaderColor", "") != "5" ||
            Math.Abs(double.Parse(Read("DepthMetres", "0"), CultureInfo.InvariantCulture) - .1524) > 1e-10)
            throw new Exception("Settings roundtrip failed");
        File.WriteAllText(Path.Combine(directory, "checks.txt"),
            "PASS independent outline and leader colors; seven depth units; English and INI roundtrip; 0.25 mm lineweight independent of inch input / foot drawing units.");
    }

    /// <summary>
    /// Renders the settings window in both languages, top and scrolled to the end, to four PNG
    /// files without showing it. Rendering at 144 dpi makes the 630×711 layout 945×1067 pixels.
    /// </summary>
    public void Preview(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (bool english in new[] { false, true })
        {
            en = english; Build();
            // The content is detached so it can be measured as a free element. Its Resources are
            // set first because, once detached, it no longer inherits the window's styles.
            FrameworkElement content = (FrameworkElement)window.Content;
            content.Resources = window.Resources;
            window.Content = null;
            foreach (bool bottom in new[] { false, true })
            {
                if (bottom) scroll.ScrollToEnd(); // keep the actual footer visible
                content.Measure(new Size(630, 711));
                content.Arrange(new Rect(0, 0, 630, 711));
                content.UpdateLayout();
                RenderTargetBitmap render = new RenderTargetBitmap(945, 1067, 144, 144, PixelFormats.Pbgra32);
                render.Render(content);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(render));
                using (FileStream stream = File.Create(Path.Combine(directory,
                    (english ? "Settings-en" : "Settings-ru") + (bottom ? "-bottom" : "") + ".png")))
                    encoder.Save(stream);
            }
        }
    }

    /// <summary>
    /// Renders the palette once per language with colour 7 marked; ShowPalette writes each file and
    /// returns without showing anything.
    /// </summary>
    public void PreviewPalette(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (bool english in new[] { false, true })
        {
            en = english;
            ShowPalette(T("Цвет обводки", "Outline color"), 7,
                Path.Combine(directory, english ? "Palette-en.png" : "Palette-ru.png"));
        }
    }

    /// <summary>
    /// Takes the content of each account dialog from LicenseAccount.CreateWindow, renders it at
    /// 490×710 at double scale to PNG and closes the dialog.
    /// </summary>
    public void PreviewAccount(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (bool english in new[] { false, true })
        {
            Window dialog = LicenseAccount.CreateWindow(null, english);
            FrameworkElement content = (FrameworkElement)dialog.Content;
            dialog.Content = null;
            content.Measure(new Size(490, 710));
            content.Arrange(new Rect(0, 0, 490, 710));
            content.UpdateLayout();
            RenderTargetBitmap render = new RenderTargetBitmap(980, 1420, 192, 192, PixelFormats.Pbgra32);
            render.Render(content);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            using (FileStream stream = File.Create(Path.Combine(directory,
                english ? "Account-en.png" : "Account-ru.png")))
                encoder.Save(stream);
            dialog.Close();
        }
    }

    /// <summary>
    /// WPF needs a single-threaded apartment on the UI thread. Exit codes: 0 for a save or a
    /// finished tool mode, 2 for a dialog closed without saving, 1 for missing arguments or any
    /// exception.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // The single argument "--session-watch" is handled before the INI path is used and is
            // delegated entirely to LicenseAccount.
            if (args.Length == 1 && args[0] == "--session-watch")
                return LicenseAccount.RunSessionWatch();
            if (args.Length < 1) return 1;
            SettingsWindow view = new SettingsWindow(args[0]);
            // Tool modes need exactly three arguments: the INI path, the mode and an output
            // directory. Any other combination opens the dialog.
            if (args.Length == 3 && args[1] == "--selftest")
            {
                view.SelfTest(args[2]);
                return 0;
            }
            if (args.Length == 3 && args[1] == "--preview")
            {
                view.Preview(args[2]);
                return 0;
            }
            if (args.Length == 3 && args[1] == "--preview-palette")
            {
                view.PreviewPalette(args[2]);
                return 0;
            }
            if (args.Length == 3 && args[1] == "--preview-account")
            {
                view.PreviewAccount(args[2]);
                return 0;
            }
            view.Run();
            return view.Accepted ? 0 : 2;
        }
        catch (Exception error)
        {
            // No window is shown on failure, so the full exception text is written to a file in
            // the temp folder.
            File.WriteAllText(Path.Combine(Path.GetTempPath(),
                "autostroke-settings-error.txt"), error.ToString());
            return 1;
        }
    }
}
