/*
 * Supplies the desktop shell around the forge: a splash window that animates a progress bar and
 * closes itself, a floating topmost companion window that shows activity messages, a tray icon
 * whose menu only calls back into actions the caller supplies, and a static store that keeps
 * settings, history, benchmarks and the latest scan snapshot as indented JSON in one data
 * directory. A scan snapshot is passed to both Update methods, which reduce it to a status line or
 * tooltip text. The store reads whole files and rewrites them on each add, keeping lists
 * newest-first and capped.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace FlexonForgeUltimate;

/// <summary>
/// Borderless, transparent, topmost window that never appears in the taskbar; right-click hides it
/// rather than closing it, so the same instance can be shown again.
/// </summary>
public sealed class ResourcePetWindow : Window {
    readonly Image image = new() { Width = 150, Height = 170, Stretch = System.Windows.Media.Stretch.Uniform };
    /// <summary>
    /// Wraps at 210 px so text stays inside the 230 px wide window.
    /// </summary>
    readonly TextBlock status = new() { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 210 };
    /// <summary>
    /// Position is computed once from the work area: on a 1920×1040 work area, Left = 1920 − 230 −
    /// 22 = 1668 and Top = 1040 − 245 − 22 = 773, and later work-area changes do not move it. The
    /// bob runs on a render transform, from −7 to +8 px over 1.2 s and back, forever, so layout is
    /// never recomputed.
    /// </summary>
    public ResourcePetWindow() { Width = 230; Height = 245; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize; var panel = new StackPanel(); panel.Children.Add(image); panel.Children.Add(status); Content = panel; var area = SystemParameters.WorkArea; Left = area.Right - Width - 22; Top = area.Bottom - Height - 22; var t = new System.Windows.Media.TranslateTransform(); panel.RenderTransform = t; t.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-7, 8, TimeSpan.FromMilliseconds(1200)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = new System.Windows.Media.Animation.SineEase() }); MouseRightButtonUp += (_, _) => Hide(); }
    /// <summary>
    /// Unknown names map to an empty file name, which selects the idle fallback image; if loading
    /// throws, the exception is swallowed and the previous image stays.
    /// </summary>
    public void SetCharacter(string name) { var file = name switch { "Nova" => "nova-poses.png", "Skye" => "skye-poses.png", "Atlas" => "atlas-poses.png", "Teddy" => "teddy-poses.png", "Cyberfox" => "cyberfox-poses.png", _ => "" }; var uri = file == "" ? "pack://application:,,,/Assets/PixelRobot/robot-idle.gif" : "pack://application:,,,/Assets/ResourcePets/" + file; try { image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri)); } catch { } }
    public void Narrate(ForgeActivity activity) {
        status.Text = activity.Message;
        // Colour precedence is error, then warning, then completion, then the default, so an error
        // at the Complete stage still shows as an error.
        status.Foreground = new System.Windows.Media.SolidColorBrush(activity.IsError ? System.Windows.Media.Color.FromRgb(255, 124, 139) : activity.IsWarning ? System.Windows.Media.Color.FromRgb(255, 180, 84) : activity.Stage == ForgeActivityStage.Complete ? System.Windows.Media.Color.FromRgb(102, 242, 181) : System.Windows.Media.Color.FromRgb(45, 226, 230));
        ToolTip = $"{activity.Stage}: {activity.Message}";
    }

    /// <summary>
    /// A blank or whitespace-only error counts as healthy and shows the ready state; otherwise the
    /// error text is shown as a Warning-stage activity.
    /// </summary>
    public void Update(ScanSnapshot snapshot) => Narrate(string.IsNullOrWhiteSpace(snapshot.Error) ? ForgeActivity.ReadyState : new ForgeActivity(ForgeActivityStage.Warning, "Warning: " + snapshot.Error, 0, 0));
}

public static class SettingsStore {
    /// <summary>
    /// The FLEXONFORGE_DATA environment variable overrides the per-user local application data
    /// folder; it is read once at type initialisation, so changing it later has no effect.
    /// </summary>
    static readonly string Dir = Environment.GetEnvironmentVariable("FLEXONFORGE_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALDETIX Software", "FlexonForge Ultimate");
    static readonly string Settings = Path.Combine(Dir, "settings.json"), History = Path.Combine(Dir, "history.json"), SnapshotFile = Path.Combine(Dir, "snapshot.json"), Benchmarks = Path.Combine(Dir, "benchmarks.json");
    public static string DataDirectory => Dir;
    /// <summary>
    /// A missing file or a JSON null yields defaults, and a blank output directory becomes
    /// Documents\FlexonForge; any read or parse failure also returns defaults and leaves the bad
    /// file in place until Save overwrites it.
    /// </summary>
    public static ForgeSettings Load() { try { var s = File.Exists(Settings) ? System.Text.Json.JsonSerializer.Deserialize<ForgeSettings>(File.ReadAllText(Settings)) ?? new() : new(); if (string.IsNullOrWhiteSpace(s.OutputDirectory)) s.OutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FlexonForge"); return s; } catch { return new() { OutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FlexonForge") }; } }
    /// <summary>
    /// Unlike the loaders, writes do not catch exceptions, so I/O failures reach the caller.
    /// </summary>
    public static void Save(ForgeSettings s) { Directory.CreateDirectory(Dir); File.WriteAllText(Settings, System.Text.Json.JsonSerializer.Serialize(s, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
    /// <summary>
    /// Missing or unreadable history gives an empty list, never null.
    /// </summary>
    public static List<ActionRecord> LoadHistory() { try { return File.Exists(History) ? System.Text.Json.JsonSerializer.Deserialize<List<ActionRecord>>(File.ReadAllText(History)) ?? [] : []; } catch { return []; } }
    /// <summary>
    /// Read-modify-write with the newest record first: 1000 stored records plus one new one makes
    /// 1001, and Take(1000) drops only the oldest. Because an unreadable file loads as empty, it is
    /// replaced by a list holding just the new record.
    /// </summary>
    public static void Add(ActionRecord a) { var list = LoadHistory(); list.Insert(0, a); if (list.Count > 1000) list = list.Take(1000).ToList(); Directory.CreateDirectory(Dir); File.WriteAllText(History, System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
    public static List<BenchmarkResult> LoadBenchmarks() { try { return File.Exists(Benchmarks) ? System.Text.Json.JsonSerializer.Deserialize<List<BenchmarkResult>>(File.ReadAllText(Benchmarks)) ?? [] : []; } catch { return []; } }
    /// <summary>
    /// Same newest-first pattern as history, capped at 500 entries.
    /// </summary>
    public static void AddBenchmark(BenchmarkResult b) { var list = LoadBenchmarks(); list.Insert(0, b); if (list.Count > 500) list = list.Take(500).ToList(); Directory.CreateDirectory(Dir); File.WriteAllText(Benchmarks, System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
    /// <summary>
    /// Overwrites the single snapshot file each time; earlier snapshots are not kept.
    /// </summary>
    public static void Snapshot(ScanSnapshot s) { Directory.CreateDirectory(Dir); File.WriteAllText(SnapshotFile, System.Text.Json.JsonSerializer.Serialize(s, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
    /// <summary>
    /// The Run value holds the quoted process path plus a --startup argument, so a sign-in launch
    /// can be told apart from a manual one. If the Run key cannot be opened, k is null and nothing
    /// happens; deleting a missing value does not throw.
    /// </summary>
    public static void SetStartup(bool on, string name) { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true); if (on) k?.SetValue(name, "\"" + Environment.ProcessPath + "\" --startup"); else k?.DeleteValue(name, false); }
}



/// <summary>
/// All visuals are built in code: 24 dots get random sizes, alpha values, positions inside the
/// 720×410 window and pulse periods. RunAsync animates the bar from 0 to 100 over 1350 ms but waits
/// 1450 ms, so the bar finishes before Close, and the awaiting caller resumes only after the window
/// has closed.
/// </summary>
public sealed class SplashWindow : Window { readonly ProgressBar _bar; public SplashWindow() { _bar = new() { Height = 7, Minimum = 0, Maximum = 100, Margin = new Thickness(34, 22, 34, 0) }; Width = 720; Height = 410; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent; ShowInTaskbar = false; Topmost = true; var root = new Border { CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(1), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 226, 230)), Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(5, 10, 20), System.Windows.Media.Color.FromRgb(16, 29, 50), 45), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(45, 226, 230), BlurRadius = 30, ShadowDepth = 0, Opacity = .35 } }; var grid = new Grid(); root.Child = grid; for (var i = 0; i < 24; i++) { var dot = new System.Windows.Shapes.Ellipse { Width = Random.Shared.Next(2, 7), Height = Random.Shared.Next(2, 7), Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Random.Shared.Next(55, 190), 45, 226, 230)), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(Random.Shared.Next(20, 690), Random.Shared.Next(20, 340), 0, 0) }; grid.Children.Add(dot); dot.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.15, 1, TimeSpan.FromMilliseconds(Random.Shared.Next(600, 1700))) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever }); } var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center }; stack.Children.Add(new TextBlock { Text = "◆", FontSize = 86, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 226, 230)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(45, 226, 230), BlurRadius = 26, ShadowDepth = 0 } }); stack.Children.Add(new TextBlock { Text = "FLEXONFORGE", FontSize = 48, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center }); stack.Children.Add(new TextBlock { Text = "U  L  T  I  M  A  T  E", FontSize = 15, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 226, 230)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center }); stack.Children.Add(new TextBlock { Text = "SECURE DATA FORGING AND PACKAGE CONTROL…", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(142, 156, 178)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 25, 0, 0) }); stack.Children.Add(_bar); grid.Children.Add(stack); Content = root; } public async Task RunAsync() { Show(); var a = new System.Windows.Media.Animation.DoubleAnimation(0, 100, TimeSpan.FromMilliseconds(1350)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } }; _bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, a); await Task.Delay(1450); Close(); } }

/// <summary>
/// Owns the NotifyIcon and its menu; Dispose must run at exit, because hiding the icon before
/// disposing it removes it from the tray at once.
/// </summary>
public sealed class TrayIconService : IDisposable { readonly WinForms.NotifyIcon icon; readonly WinForms.ToolStripMenuItem pet;
 /// <summary>
 /// The pet item's label is re-read from visible() each time the menu opens, so it matches the
 /// window state without separate tracking. Double-clicking the icon does the same as the Open
 /// item.
 /// </summary>
 public TrayIconService(string product, Action open, Action scan, Action tools, Action togglePet, Func<bool> visible, Action exit) { var m = new WinForms.ContextMenuStrip(); m.Items.Add("Open " + product, null, (_, _) => open()); m.Items.Add("Scan now", null, (_, _) => scan()); m.Items.Add("Open tools", null, (_, _) => tools()); m.Items.Add(new WinForms.ToolStripSeparator()); pet = new("Show Resource Pet", null, (_, _) => togglePet()); m.Items.Add(pet); m.Items.Add(new WinForms.ToolStripSeparator()); m.Items.Add("Exit", null, (_, _) => exit()); m.Opening += (_, _) => pet.Text = visible() ? "Hide Resource Pet" : "Show Resource Pet"; icon = new() { Visible = true, Text = product, Icon = System.Drawing.SystemIcons.Application, ContextMenuStrip = m }; icon.DoubleClick += (_, _) => open(); }
 /// <summary>
 /// Counts findings whose Risk is Warning, Critical or Review: 5 findings with 2 Critical and 3
 /// Info give "Forge • 5 findings • 2 review".
 /// </summary>
 public void Update(ScanSnapshot s) { var c = s.Findings.Count(x => x.Risk is "Warning" or "Critical" or "Review"); icon.Text = $"Forge • {s.Findings.Count} findings • {c} review"; }
 public void Dispose() { icon.Visible = false; icon.Dispose(); } }
