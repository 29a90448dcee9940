/*
 * Builds the whole window in code: a fixed sidebar of page buttons, a header, a status bar, and
 * one content grid that ShowPage clears and refills with the result of a page-builder method. Each
 * page creates fresh input controls and wires its buttons to calls on a single FlexonEngine.
 * Results go to a read-only output box and the status bar through Show and SetStatus. Settings,
 * the last ScanSnapshot, the observable collections, the activity log and the gauge dictionary
 * outlive page switches; the page controls do not. Scan refreshes that shared state on load, on a
 * timer and after every writing command, while ReportActivity feeds progress to the gauges, the
 * pet window and the status bar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Flexon;
using FlexonForgeUltimate.Controls;

namespace FlexonForgeUltimate;

/// <summary>
/// Owns the tray, OSD and pet windows, creating each only when it is needed and disposing or
/// closing them in CloseApp.
/// </summary>
public sealed class MainWindow : Window
{
    TrayIconService? tray;
    ForgeOsdWindow? osd;
    ResourcePetWindow? pet;
    /// <summary>
    /// Guards against overlapping scans: Scan returns at once while this is true, and clears it in
    /// a finally block.
    /// </summary>
    bool scanning;
    /// <summary>
    /// Set only by the tray's exit action; while it is false and CloseToTray is on, closing the
    /// window only hides it.
    /// </summary>
    bool allowExit;
    readonly FlexonEngine engine = new();
    /// <summary>
    /// Loaded once and changed in place by the Settings page; the other pages read defaults only
    /// when they are built, so saved changes show up after the page is rebuilt.
    /// </summary>
    ForgeSettings settings = SettingsStore.Load();
    /// <summary>
    /// Most recent scan result; a newly created OSD window is filled from it before any new scan
    /// completes.
    /// </summary>
    ScanSnapshot snap = new();
    /// <summary>
    /// Grids bind to these collection instances directly, so Fill replaces their contents and never
    /// the instances themselves.
    /// </summary>
    readonly ObservableCollection<Finding> findings = new();
    readonly ObservableCollection<ActionRecord> history = new();
    readonly ObservableCollection<BenchmarkResult> benchmarks = new();
    /// <summary>
    /// Activity lines, newest first, written by SetStatus and shown in the Settings page's activity
    /// list.
    /// </summary>
    readonly ObservableCollection<string> log = new();
    /// <summary>
    /// Keyed by gauge label and rebuilt every time Dashboard runs; UpdateGauges does nothing while
    /// it is empty.
    /// </summary>
    readonly Dictionary<string, RadialGauge> gauges = new();
    /// <summary>
    /// The only container ShowPage swaps pages into; it always holds exactly one page element.
    /// </summary>
    readonly Grid content = new();
    readonly TextBlock title = new();
    readonly TextBlock subtitle = new();
    readonly TextBlock clock = new();
    readonly TextBlock status = new();
    readonly DispatcherTimer timer = new();
    /// <summary>
    /// Matched by title against ScenarioGallery when Bundle Forge is built; a title with no match
    /// falls back to the first scenario.
    /// </summary>
    string selectedScenario = "Media-rich records";
    /// <summary>
    /// Latest progress report; the PROGRESS gauge and the pet window both read it.
    /// </summary>
    ForgeActivity currentActivity = ForgeActivity.ReadyState;
    public MainWindow()
    {
        Title = "FlexonForge Ultimate"; Width = 1530; Height = 940; MinWidth = 1180; MinHeight = 760; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // History and benchmarks are loaded before Build and ShowPage, so the first page already
        // shows stored data. The tray is created after the UI exists.
        Fill(history, SettingsStore.LoadHistory()); Fill(benchmarks, SettingsStore.LoadBenchmarks()); Build(); CreateTray();
        // For example, the arguments "--page Inspector" select "Inspector". If the flag is absent
        // or is the last argument, Command Center is used. The flag is matched case-insensitively,
        // but the page name must match a ShowPage case exactly or the Settings page opens.
        var args = Environment.GetCommandLineArgs(); int pos = Array.FindIndex(args, x => x.Equals("--page", StringComparison.OrdinalIgnoreCase)); var page = pos >= 0 && pos + 1 < args.Length ? args[pos + 1] : "Command Center";
        ShowPage(page);
        // The first scan waits until the window has loaded and reports its activity visibly.
        Loaded += async (_,_) => await Scan();
        // The interval is clamped to 1–1440 minutes. Timer ticks run quiet scans that skip
        // progress reporting, and the timer starts only when monitoring is enabled.
        timer.Interval = TimeSpan.FromMinutes(Math.Clamp(settings.RefreshMinutes, 1, 1440)); timer.Tick += async (_,_) => await Scan(false); if (settings.Monitor) timer.Start();
        Closing += CloseApp;
        if (settings.OsdEnabled) ShowOsd();
        if (settings.PetEnabled) ShowPet();
    }
    void Build()
    {
        // The root grid has a fixed 245-pixel sidebar column and a star column for the main area.
        Background=B("#080B12"); Foreground=B("#F4F7FB"); var root=new Grid{Background=B("#080B12")}; root.ColumnDefinitions.Add(new(){Width=new GridLength(245)}); root.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); Content=root;
        var side=new DockPanel{Background=B("#0A0F19")}; root.Children.Add(side);
        var brand=new StackPanel{Margin=new Thickness(20,24,12,18)}; brand.Children.Add(T("FLEXONFORGE",23,FontWeights.Bold)); brand.Children.Add(T("U L T I M A T E",10,FontWeights.SemiBold,"#2DE2E6")); brand.Children.Add(T("SECURE DATA COMMAND",10,FontWeights.Normal,"#8E9CB2")); DockPanel.SetDock(brand,Dock.Top); side.Children.Add(brand);
        // Each of these names must equal a case in ShowPage's switch, or the button opens the
        // Settings page.
        var nav=new StackPanel(); string[] pages={ "Command Center","Package Forge","Bundle Forge","Inspector","Security","Batch Queue","Benchmarks","Inventory","Action History","Settings"};
        // The name is copied into a local on each iteration so that every button's lambda captures
        // its own page.
        for(int i=0;i<pages.Length;i++){var p=pages[i]; var b=Btn(p,()=>ShowPage(p),false); b.Style=(Style)FindResource("NavButtonStyle"); nav.Children.Add(b);} side.Children.Add(nav);
        // The badge text and color reflect whether the process is running elevated.
        var badge=T(Environment.IsPrivilegedProcess?"ADMINISTRATOR • VALDETIX SOFTWARE":"STANDARD USER • VALDETIX SOFTWARE",10,FontWeights.SemiBold,Environment.IsPrivilegedProcess?"#66F2B5":"#FFB454"); badge.Margin=new Thickness(16); DockPanel.SetDock(badge,Dock.Bottom); side.Children.Add(badge);
        // The main area has rows for an 82-pixel header, the scrolling page content and a 38-pixel
        // status bar.
        var main=new Grid{Background=B("#080B12")}; main.RowDefinitions.Add(new(){Height=new GridLength(82)}); main.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)}); main.RowDefinitions.Add(new(){Height=new GridLength(38)}); Grid.SetColumn(main,1); root.Children.Add(main);
        var top=new Grid{Background=B("#080B12"),Margin=new Thickness(22,10,22,10)}; top.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); top.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var titles=new StackPanel{VerticalAlignment=VerticalAlignment.Center}; title.FontSize=24; title.FontWeight=FontWeights.Bold; subtitle.Foreground=B("#8E9CB2"); titles.Children.Add(title); titles.Children.Add(subtitle); top.Children.Add(titles);
        // REFRESH runs a scan that reports visible progress, unlike the timer's quiet scans.
        var actions=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center}; clock.FontSize=17;clock.Margin=new Thickness(12);actions.Children.Add(clock);actions.Children.Add(Btn("REFRESH",async()=>await Scan(),true)); Grid.SetColumn(actions,1); top.Children.Add(actions); main.Children.Add(top);
        var scroll=new ScrollViewer{Background=B("#080B12"),Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; Grid.SetRow(scroll,1); main.Children.Add(scroll);
        var bar=new Border{Background=B("#0B111C"),BorderBrush=B("#263247"),BorderThickness=new Thickness(1,1,0,0),Padding=new Thickness(16,8,16,8),Child=status}; status.Foreground=B("#9FB8D8");Grid.SetRow(bar,2);main.Children.Add(bar);
    }
    /// <summary>
    /// Rebuilds the page from scratch on every call, so values typed into a page's fields are lost
    /// when the user switches away.
    /// </summary>
    void ShowPage(string p)
    {
        title.Text=p.ToUpperInvariant();content.Children.Clear();content.Background=B("#080B12");
        // The default arm also covers "Settings", so any unrecognised name lands on the Settings
        // page.
        content.Margin=new Thickness(22,18,22,28);content.Children.Add(
           p switch { "Command Center"=>Dashboard(), "Package Forge"=>PackageForge(), "Bundle Forge"=>BundleForge(), "Inspector"=>Inspector(), "Security"=>Security(), "Batch Queue"=>Batch(), "Benchmarks"=>Benchmarks(), "Inventory"=>Inventory(), "Action History"=>History(), _=>Settings()});
    }
    UIElement Dashboard()
    {
        subtitle.Text="See what one verified FLEXON package can carry, protect and restore";
        var panel=new StackPanel();

        var hero=new Grid(); hero.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); hero.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var copy=new StackPanel(); copy.Children.Add(T("ONE STRUCTURED PACKAGE. NATIVE FILES INTACT.",20,FontWeights.Bold)); copy.Children.Add(T("FLEXON can keep JSON meaning beside the exact binary files it references—then compress, encrypt, sign, transport and verify the result without pretending the binaries are JSON or Base64.",14,FontWeights.Normal,"#AFC0D8")); hero.Children.Add(copy);
        // This button always resets the scenario to the first gallery entry before opening Bundle
        // Forge.
        var actions=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};actions.Children.Add(Btn("BUILD A BUNDLE",()=>{selectedScenario="Media-rich records";ShowPage("Bundle Forge");},true)); actions.Children.Add(Btn("INSPECT A PACKAGE",()=>ShowPage("Inspector"),false)); Grid.SetColumn(actions,1); hero.Children.Add(actions);
        panel.Children.Add(Card("FLEXON IN PRACTICE",hero));

        // Old gauges are dropped and new ones registered here, so later UpdateGauges calls target
        // the gauges now on screen.
        var g=new System.Windows.Controls.Primitives.UniformGrid{Columns=4};gauges.Clear();
        // Each gauge is stored under its label; UpdateGauges and G look gauges up by exactly these
        // four strings.
        foreach(var name in new[]{"PROGRESS","THROUGHPUT","BEST RATIO","INTEGRITY"}){var rg=new RadialGauge{Width=245,Height=166,Label=name,ValueText="—",Detail="No evidence yet",Accent=B("#2DE2E6")};gauges[name]=rg;g.Children.Add(new Border{Style=(Style)FindResource("CardStyle"),Margin=new Thickness(5),Padding=new Thickness(2),Child=rg});}
        panel.Children.Add(Card("LIVE, MEASURED EVIDENCE",g));

        var scenarios=new WrapPanel();foreach(var scenario in ScenarioGallery)scenarios.Children.Add(ScenarioCard(scenario));
        // UpdateGauges runs after the gauges exist, so the dashboard opens with current benchmark
        // and history figures.
        panel.Children.Add(Card("CHOOSE A REAL-WORLD TRANSPORT",scenarios));UpdateGauges();return panel;
    }
    UIElement ScenarioCard(FlexonScenario scenario)
    {
        var c=new StackPanel();
        var tag=T("USE CASE",10,FontWeights.Bold,scenario.Accent);tag.Margin=new Thickness(0,0,0,4);c.Children.Add(tag);
        c.Children.Add(T(scenario.Title,18,FontWeights.Bold));
        var desc=T(scenario.Description,12,FontWeights.Normal,"#AFC0D8"); desc.MinHeight=54; c.Children.Add(desc);
        // Shows the scenario's JSON sketch in a monospace font with its own background, set apart
        // from the prose above it.
        var json=T("JSON REFERENCE\n"+scenario.JsonReference,11,FontWeights.Normal,"#D7E6FA");json.FontFamily=new FontFamily("Cascadia Mono, Consolas");json.Background=B("#0D1420");json.Padding=new Thickness(9);c.Children.Add(json);
        c.Children.Add(T("ATTACHED AS NATIVE FILES\n"+scenario.Attachments,11,FontWeights.Normal,"#8FD8E8"));
        c.Children.Add(T("↓  ONE .FLEXON  ↓\n"+scenario.Outcome,11,FontWeights.SemiBold,"#66F2B5"));
        // Records the scenario title before rebuilding the page, because BundleForge reads
        // selectedScenario to pick its defaults.
        c.Children.Add(Btn("CONFIGURE IN BUNDLE FORGE",()=>{selectedScenario=scenario.Title;ShowPage("Bundle Forge");}));
        return new Border{Style=(Style)FindResource("CardStyle"),Width=378,MinHeight=320,Margin=new Thickness(6),Child=c};
    }
    UIElement PackageForge()
    {
        subtitle.Text="JSON ↔ FLEXON v2 with authenticated encryption and atomic output";var panel=new StackPanel();
        // The output path starts in the default output folder, for example <output
        // folder>\package.flexon.
        var input=Box(""); var output=Box(DefaultOutput("package.flexon"));
        // If the saved default is not one of the enum names, Combo selects the first item instead.
        var compression=Combo(Enum.GetNames<CompressionMethod>(),settings.DefaultCompression); var encryption=Combo(Enum.GetNames<EncryptionAlgorithm>(),settings.DefaultEncryption);
        var password=new PasswordBox{Width=280,Padding=new Thickness(10,7,10,7),Background=B("#0E1420"),Foreground=Brushes.White};
        var kdf=Box(settings.KdfIterations.ToString(),150);var replace=Check("Allow replacing an existing output file",false);var result=Output(260);
        panel.Children.Add(Card("PACKAGE INPUT",new StackPanel{Children={Row(L("JSON / FLEXON input"),input,Btn("BROWSE",()=>PickFile(input,"JSON or FLEXON|*.json;*.flexon|All files|*.*"),false)),Row(L("Output file"),output,Btn("SAVE AS",()=>PickSave(output,"FLEXON|*.flexon|JSON|*.json"),false))}}));
        panel.Children.Add(Card("FORGE PROFILE",new StackPanel{Children={Row(L("Compression"),compression,L("Encryption"),encryption,L("Password (never saved)"),password),Row(L("PBKDF2 iterations"),kdf,replace)}}));
        // Both commands refuse to run when the output exists and replacement is unchecked. A KDF
        // value that does not parse falls back to 210000 and, unlike in Settings, is not clamped.
        // SWAP PATHS exchanges the two boxes with a tuple assignment.
        panel.Children.Add(Card("COMMANDS",new WrapPanel{Children={Btn("ENCODE JSON → FLEXON",async()=>{if(!CanWrite(output.Text,replace.IsChecked==true))return;int iter=int.TryParse(kdf.Text,out var n)?n:210000;Show(result,await engine.EncodeAsync(input.Text,output.Text,compression.Text,encryption.Text,password.Password,iter));await RefreshAfter();}),Btn("DECODE FLEXON → JSON",async()=>{if(!CanWrite(output.Text,replace.IsChecked==true))return;Show(result,await engine.DecodeAsync(input.Text,output.Text,password.Password));await RefreshAfter();}),Btn("SWAP PATHS",()=>{(input.Text,output.Text)=(output.Text,input.Text);},false)}}));
        panel.Children.Add(Card("RESULT",result,310));return panel;
    }
    UIElement BundleForge()
    {
        // The scenario chosen on the dashboard sets the subtitle, the sample text and the default
        // file names below.
        var scenario=ScenarioGallery.FirstOrDefault(x=>x.Title==selectedScenario)??ScenarioGallery[0];
        subtitle.Text="FLEXON 3.1 • "+scenario.Title+" • Explicit, Marked or Discover";
        var panel=new StackPanel();
        var manifest=Box("",650); var binaries=Box("",650);binaries.AcceptsReturn=true;binaries.Height=88;binaries.TextWrapping=TextWrapping.Wrap;
        // Slug builds the names; "Media-rich records" gives media-rich-records.flexon and the
        // folder media-rich-records-extracted.
        var package=Box(DefaultOutput(Slug(scenario.Title)+".flexon"),650); var extract=Box(DefaultOutput(Slug(scenario.Title)+"-extracted"),650);
        // The mode starts at Explicit and the per-attachment limit at 512 MB.
        var modes=Enum.GetNames<BundleAttachmentMode>(); var mode=Combo(modes,BundleAttachmentMode.Explicit.ToString()); var baseDir=Box("",520);var maxMb=Box("512",120);
        var compression=Combo(Enum.GetNames<CompressionMethod>(),settings.DefaultCompression); var encryption=Combo(Enum.GetNames<EncryptionAlgorithm>(),settings.DefaultEncryption);
        var password=new PasswordBox{Width=260,Padding=new Thickness(10,7,10,7),Background=B("#0E1420"),Foreground=Brushes.White};var replace=Check("Allow replacing package or extracted outputs",false);var dryRun=Check("Dry run: resolve and hash attachments without writing a package",false);var result=Output(320);
        var selected=new StackPanel();
        selected.Children.Add(T(scenario.Title,18,FontWeights.Bold));
        selected.Children.Add(T(scenario.Description,12,FontWeights.Normal,"#AFC0D8"));
        var sample=T("JSON: "+scenario.JsonReference+"\nFILES: "+scenario.Attachments+"\nRESULT: "+scenario.Outcome,11,FontWeights.Normal,"#8FD8E8");
        sample.FontFamily=new FontFamily("Cascadia Mono, Consolas");selected.Children.Add(sample);
        panel.Children.Add(Card("SELECTED USE CASE",selected));
        panel.Children.Add(Card("REFERENCE-AWARE CONTENT",new StackPanel{Children={
            Row(L("JSON manifest"),manifest,Btn("BROWSE",()=>PickFile(manifest,"JSON|*.json|All files|*.*"),false)),
            Row(L("Mode"),mode,L("Base directory (blank = JSON folder)"),baseDir,Btn("BROWSE",()=>PickFolder(baseDir),false)),
            Row(L("Explicit attachments"),binaries,Btn("ADD FILES",()=>PickFiles(binaries),false)),
            T("One attachment per line: source path or logical/path=source path. Marked resolves exact { \"$flexonFile\": \"assets/file.ext\" } objects. Discover attaches existing safe relative file strings. URLs, missing discover candidates and unsafe paths are not followed.",12,FontWeights.Normal,"#8E9CB2")}}));
        panel.Children.Add(Card("TRANSPORT & SAFETY",new StackPanel{Children={
            Row(L("Bundle file"),package,Btn("SAVE / BROWSE",()=>PickAny(package),false)),
            Row(L("Extraction folder"),extract,Btn("BROWSE",()=>PickFolder(extract),false)),
            Row(L("Compression"),compression,L("Encryption"),encryption,L("Password (never saved)"),password),
            Row(L("Maximum MB per attachment"),maxMb),dryRun,replace}}));
        panel.Children.Add(Card("BUNDLE COMMANDS",new WrapPanel{Children={
            Btn("BUILD / DRY-RUN BUNDLE",async()=>{if(dryRun.IsChecked!=true&&!CanWrite(package.Text,replace.IsChecked==true))return;
                // Rejects non-numeric input, zero, negative and overflowing sizes before any request is built.
                if(!long.TryParse(maxMb.Text,out var mb)||mb<1||mb>long.MaxValue/(1024*1024)){SetStatus("Maximum attachment MB must be a positive whole number.",true);return;}
                // A blank base directory is passed as null. The mode is parsed case-insensitively
                // from the combo text. The iterations come from settings, not from a page field.
                // The checked multiplication turns 512 MB into 536,870,912 bytes; the check above
                // keeps it within a long.
                var request=new BundleBuildRequest(manifest.Text,ParseAttachmentSpecs(binaries.Text),package.Text,compression.Text,encryption.Text,password.Password,settings.KdfIterations,Enum.Parse<BundleAttachmentMode>(mode.Text,true),string.IsNullOrWhiteSpace(baseDir.Text)?null:baseDir.Text,checked(mb*1024*1024),dryRun.IsChecked==true);
                // Progress callbacks from the engine update the gauges, pet and status bar while
                // the build runs.
                Show(result,await engine.BuildBundleAsync(request,default,ActivityProgress()));await RefreshAfter();}),
            Btn("EXTRACT + VERIFY BUNDLE",async()=>{Show(result,await engine.ExtractBundleAsync(package.Text,extract.Text,password.Password,replace.IsChecked==true,default,ActivityProgress()));await RefreshAfter();})}}));
        panel.Children.Add(Card("TRANSPORT EVIDENCE",result,370));return panel;
    }
    UIElement Inspector()
    {
        subtitle.Text="Header evidence, integrity, decoded preview and JSON Schema validation";var panel=new StackPanel();
        var input=Box("",720); var password=new PasswordBox{Width=280,Padding=new Thickness(10,7,10,7),Background=B("#0E1420"),Foreground=Brushes.White};var schema=Box("",720);var result=Output(430);
        panel.Children.Add(Card("TARGET PACKAGE",new StackPanel{Children={Row(L("FLEXON file"),input,Btn("BROWSE",()=>PickFile(input,"FLEXON|*.flexon|All files|*.*"),false)),Row(L("Password (if encrypted)"),password)}}));
        panel.Children.Add(Card("OPTIONAL SCHEMA",Row(L("JSON Schema"),schema,Btn("BROWSE",()=>PickFile(schema,"JSON Schema|*.json|All files|*.*"),false))));
        // INSPECT serializes the engine's result to indented JSON. COPY SHA-256 awaits
        // InspectAsync, and any exception only sets the status bar.
        panel.Children.Add(Card("INSPECTION COMMANDS",new WrapPanel{Children={Btn("INSPECT PACKAGE",async()=>{try{var info=await engine.InspectAsync(input.Text,password.Password);result.Text=System.Text.Json.JsonSerializer.Serialize(info,new System.Text.Json.JsonSerializerOptions{WriteIndented=true});SetStatus("Package inspection complete.");}catch(Exception ex){SetStatus(ex.Message,true);result.Text=ex.Message;}}),Btn("VALIDATE SCHEMA",async()=>Show(result,await engine.ValidateAsync(input.Text,schema.Text,password.Password))),Btn("COPY SHA-256",async()=>{try{Clipboard.SetText((await engine.InspectAsync(input.Text,password.Password)).Sha256);SetStatus("SHA-256 copied.");}catch(Exception ex){SetStatus(ex.Message,true);}},false)}}));
        panel.Children.Add(Card("EVIDENCE",result,480));return panel;
    }
    UIElement Security()
    {
        subtitle.Text="ECDSA P-256 key management, detached signing and authenticity verification";var panel=new StackPanel();
        var file=Box("",580);var priv=Box(DefaultOutput("flexon-private.pem"),580);var pub=Box(DefaultOutput("flexon-public.pem"),580);var sig=Box(DefaultOutput("package.sig"),580);var replace=Check("Allow replacing existing key/signature files",false);var result=Output(270);
        panel.Children.Add(Card("SECURITY PATHS",new StackPanel{Children={Row(L("File to sign / verify"),file,Btn("BROWSE",()=>PickFile(file,"All files|*.*"),false)),Row(L("Private key"),priv,Btn("SAVE / BROWSE",()=>PickAny(priv),false)),Row(L("Public key"),pub,Btn("SAVE / BROWSE",()=>PickAny(pub),false)),Row(L("Detached signature"),sig,Btn("SAVE / BROWSE",()=>PickAny(sig),false)),replace}}));
        // Key generation needs both key paths to pass CanWrite. Signing checks only the signature
        // path, and verifying writes nothing, so it checks none.
        panel.Children.Add(Card("CRYPTOGRAPHIC COMMANDS",new WrapPanel{Children={Btn("GENERATE KEY PAIR",async()=>{if(!CanWrite(priv.Text,replace.IsChecked==true)||!CanWrite(pub.Text,replace.IsChecked==true))return;Show(result,await engine.GenerateKeysAsync(priv.Text,pub.Text));await RefreshAfter();}),Btn("SIGN FILE",async()=>{if(!CanWrite(sig.Text,replace.IsChecked==true))return;Show(result,await engine.SignAsync(file.Text,priv.Text,sig.Text));await RefreshAfter();}),Btn("VERIFY SIGNATURE",async()=>{Show(result,await engine.VerifyAsync(file.Text,pub.Text,sig.Text));await RefreshAfter();})}}));
        panel.Children.Add(Card("SECURITY RESULT",result,320));return panel;
    }
    UIElement Batch()
    {
        subtitle.Text="Unattended folder queue with explicit source, destination and profile";var panel=new StackPanel();
        var source=Box("",650);var dest=Box(DefaultOutput("Batch"),650);var compression=Combo(Enum.GetNames<CompressionMethod>(),settings.DefaultCompression);var encryption=Combo(Enum.GetNames<EncryptionAlgorithm>(),settings.DefaultEncryption);
        var password=new PasswordBox{Width=280,Padding=new Thickness(10,7,10,7),Background=B("#0E1420"),Foreground=Brushes.White};var result=Output(330);
        panel.Children.Add(Card("QUEUE",new StackPanel{Children={Row(L("JSON source folder"),source,Btn("BROWSE",()=>PickFolder(source),false)),Row(L("FLEXON output folder"),dest,Btn("BROWSE",()=>PickFolder(dest),false)),Row(L("Compression"),compression,L("Encryption"),encryption,L("Password"),password)}}));
        // The preview counts *.json files in the top folder only, because EnumerateFiles defaults
        // to TopDirectoryOnly, and gives 0 when the folder is missing. After a run, the status is
        // marked as an error whenever any file failed, for example "Batch complete: 8/10
        // succeeded."
        panel.Children.Add(Card("BATCH CONTROL",new WrapPanel{Children={Btn("PREVIEW QUEUE",()=>{int count=Directory.Exists(source.Text)?Directory.EnumerateFiles(source.Text,"*.json").Count():0;result.Text=$"DRY RUN — {count} JSON file(s) would be encoded.\nNo files changed.";SetStatus("Batch preview complete.");},false),Btn("RUN BATCH",async()=>{try{var r=await engine.BatchEncodeAsync(source.Text,dest.Text,compression.Text,encryption.Text,password.Password,settings.KdfIterations);result.Text=System.Text.Json.JsonSerializer.Serialize(r,new System.Text.Json.JsonSerializerOptions{WriteIndented=true});SetStatus($"Batch complete: {r.Succeeded}/{r.Total} succeeded.",r.Failed>0);await RefreshAfter();}catch(Exception ex){result.Text=ex.Message;SetStatus(ex.Message,true);}})}}));
        panel.Children.Add(Card("QUEUE RESULT",result,380));return panel;
    }
    UIElement Benchmarks()
    {
        subtitle.Text="Measured encode/decode performance—no fabricated throughput";var panel=new StackPanel();
        // The slider allows 1–50 rounds, and its label starts from the saved default.
        var input=Box("",650);var rounds=new Slider{Minimum=1,Maximum=50,Value=settings.BenchmarkRounds,Width=280};var rl=L($"{settings.BenchmarkRounds} rounds");var comp=Combo(Enum.GetNames<CompressionMethod>(),settings.DefaultCompression);var enc=Combo(Enum.GetNames<EncryptionAlgorithm>(),settings.DefaultEncryption);var password=new PasswordBox{Width=260,Padding=new Thickness(10,7,10,7),Background=B("#0E1420"),Foreground=Brushes.White};var result=Output(245);
        // The cast truncates the slider's double value, matching the count later passed to
        // BenchmarkAsync.
        rounds.ValueChanged+=(_,_)=>rl.Text=$"{(int)rounds.Value} rounds";
        panel.Children.Add(Card("BENCHMARK INPUT",new StackPanel{Children={Row(L("JSON input"),input,Btn("BROWSE",()=>PickFile(input,"JSON|*.json|All files|*.*"),false)),Row(rl,rounds,L("Compression"),comp,L("Encryption"),enc,L("Password"),password)}}));
        // After a run, the history is reloaded from the store rather than appended to, and the
        // gauges are updated to show the new throughput and ratio.
        panel.Children.Add(Btn("RUN MEASURED BENCHMARK",async()=>{try{var b=await engine.BenchmarkAsync(input.Text,(int)rounds.Value,comp.Text,enc.Text,password.Password,settings.KdfIterations);result.Text=System.Text.Json.JsonSerializer.Serialize(b,new System.Text.Json.JsonSerializerOptions{WriteIndented=true});Fill(benchmarks,SettingsStore.LoadBenchmarks());SetStatus($"Benchmark complete: {b.ThroughputMbPerSecond:N1} MB/s.");UpdateGauges();}catch(Exception ex){result.Text=ex.Message;SetStatus(ex.Message,true);}}));
        panel.Children.Add(Card("LATEST RESULT",result,290));
        // Each binding path is a property name on the benchmark records; a misspelled path leaves
        // that column blank rather than throwing.
        var grid=GridFor(benchmarks); grid.Columns.Add(C("Time","At",160));grid.Columns.Add(C("Input","Input",280));grid.Columns.Add(C("Rounds","Rounds",75));grid.Columns.Add(C("Compression","Compression",110));grid.Columns.Add(C("Encryption","Encryption",150));grid.Columns.Add(C("Ratio","Ratio",80));grid.Columns.Add(C("Encode ms","EncodeMs",100));grid.Columns.Add(C("Decode ms","DecodeMs",100));grid.Columns.Add(C("MB/s","ThroughputMbPerSecond",100));
        panel.Children.Add(Card("BENCHMARK HISTORY",grid,360));return panel;
    }
    UIElement Inventory()
    {
        // The category list is built from the findings present when the page is built, so
        // categories added by a later scan appear only after the page is rebuilt.
        subtitle.Text="Verified Flexon.Core capabilities and discovered packages";var panel=new StackPanel();var search=Box("",330);var cat=Combo(new[]{"All"}.Concat(findings.Select(x=>x.Category).Distinct()),"All");var grid=GridFor(findings);
        // APPLY installs a filter that matches the search text case-insensitively against Name,
        // Value, Details and Path joined together, combined with an exact category match. CLEAR
        // keeps that filter installed, but an empty search and "All" let every row pass.
        panel.Children.Add(Card("FILTERS",Row(L("Search"),search,L("Category"),cat,Btn("APPLY",()=>{grid.Items.Filter=o=>{var x=(Finding)o;return (string.IsNullOrWhiteSpace(search.Text)||(x.Name+x.Value+x.Details+x.Path).Contains(search.Text,StringComparison.OrdinalIgnoreCase))&&(cat.Text=="All"||x.Category==cat.Text);};},false),Btn("CLEAR",()=>{search.Clear();cat.SelectedIndex=0;grid.Items.Refresh();},false))));
        grid.Columns.Add(C("Category","Category",150));grid.Columns.Add(C("Name","Name",230));grid.Columns.Add(C("Status","Status",110));grid.Columns.Add(C("Value","Value",190));grid.Columns.Add(C("Risk","Risk",100));grid.Columns.Add(C("Details","Details",430));grid.Columns.Add(C("Path / target","Path",390));
        panel.Children.Add(Card("CORE AND PACKAGE INVENTORY",grid,650));return panel;
    }
    UIElement History()
    {
        // Every column binds to a property of the recorded actions; "Tool" holds the operation
        // name that UpdateGauges also tests.
        subtitle.Text="Recorded package, security and validation outcomes";var grid=GridFor(history);grid.Columns.Add(C("Time","At",170));grid.Columns.Add(C("Operation","Tool",180));grid.Columns.Add(C("Target","Target",360));grid.Columns.Add(C("Success","Success",75));grid.Columns.Add(C("Message","Message",540));return Card("ACTION HISTORY",grid,700);
    }
    UIElement Settings()
    {
        subtitle.Text="Defaults, monitoring, startup, OSD and Resource Pet";var panel=new StackPanel();
        var start=Check("Start quietly with Windows",settings.StartWithWindows);var admin=Check("Always start dashboard as Administrator",settings.AlwaysAdmin);var close=Check("Close to notification area",settings.CloseToTray);var monitor=Check("Monitor package folder automatically",settings.Monitor);var osdC=Check("Enable OSD",settings.OsdEnabled);var petC=Check("Enable Resource Pet",settings.PetEnabled);
        // The label tracks the slider live, but the timer changes only when settings are saved.
        var mins=new Slider{Minimum=1,Maximum=1440,Value=settings.RefreshMinutes};var ml=L($"Refresh every {settings.RefreshMinutes} minutes");mins.ValueChanged+=(_,_)=>ml.Text=$"Refresh every {(int)mins.Value} minutes";
        var root=Box(settings.Root,650);var output=Box(settings.OutputDirectory,650);var comp=Combo(Enum.GetNames<CompressionMethod>(),settings.DefaultCompression);var enc=Combo(Enum.GetNames<EncryptionAlgorithm>(),settings.DefaultEncryption);var kdf=Box(settings.KdfIterations.ToString(),170);var chars=Combo(new[]{"Robot","Nova","Skye","Atlas","Teddy","Cyberfox"},settings.PetCharacter);
        panel.Children.Add(Card("SYSTEM",new StackPanel{Children={start,admin,close,monitor,ml,mins}}));panel.Children.Add(Card("PACKAGE DEFAULTS",new StackPanel{Children={Row(L("Watched package folder"),root,Btn("BROWSE",()=>PickFolder(root),false)),Row(L("Default output folder"),output,Btn("BROWSE",()=>PickFolder(output),false)),Row(L("Compression"),comp,L("Encryption"),enc,L("PBKDF2 iterations"),kdf)}}));
        panel.Children.Add(Card("DISPLAY",new StackPanel{Children={osdC,petC,Row(L("Character"),chars,Btn("TEST PET",()=>{settings.PetCharacter=chars.Text;ShowPet();},false))}}));
        // Writes every control back into settings before saving, then applies the results at once:
        // startup registration, timer interval and start or stop, and opening or closing the OSD
        // and pet. KDF iterations are clamped to 100,000–10,000,000, so "50000" becomes 100000 and
        // text that does not parse becomes 210000.
        panel.Children.Add(Btn("SAVE SETTINGS",()=>{settings.StartWithWindows=start.IsChecked==true;settings.AlwaysAdmin=admin.IsChecked==true;settings.CloseToTray=close.IsChecked==true;settings.Monitor=monitor.IsChecked==true;settings.OsdEnabled=osdC.IsChecked==true;settings.PetEnabled=petC.IsChecked==true;settings.PetCharacter=chars.Text;settings.RefreshMinutes=(int)mins.Value;settings.Root=root.Text;settings.OutputDirectory=output.Text;settings.DefaultCompression=comp.Text;settings.DefaultEncryption=enc.Text;settings.KdfIterations=int.TryParse(kdf.Text,out var n)?Math.Clamp(n,100000,10000000):210000;SettingsStore.Save(settings);SettingsStore.SetStartup(settings.StartWithWindows,"FlexonForge Ultimate");timer.Interval=TimeSpan.FromMinutes(settings.RefreshMinutes);if(settings.Monitor)timer.Start();else timer.Stop();if(settings.OsdEnabled)ShowOsd();else{osd?.Close();osd=null;}if(settings.PetEnabled)ShowPet();else{pet?.Close();pet=null;}SetStatus("Settings saved.");}));
        // Binds straight to the shared log collection, so status messages keep appearing while the
        // page is open.
        var activityList=new ListBox{ItemsSource=log,Height=210};panel.Children.Add(Card("ACTIVITY",activityList));return panel;
    }
    /// <summary>
    /// Only one scan runs at a time; a second call made during a scan returns at once without
    /// waiting for it.
    /// </summary>
    async Task Scan(bool show=true)
    {
        // When show is false, start and completion are not reported, but failures still are.
        if(scanning)return;scanning=true;if(show)ReportActivity(new(ForgeActivityStage.ScanningReferences,"Scanning references",0,0));
        // A successful scan replaces findings, history and benchmarks and then pushes the snapshot
        // to the tray and OSD. A non-empty snap.Error is reported as a warning rather than as
        // completion.
        try{snap=await engine.ScanAsync(settings);Fill(findings,snap.Findings);Fill(history,SettingsStore.LoadHistory());Fill(benchmarks,SettingsStore.LoadBenchmarks());clock.Text=DateTime.Now.ToString("HH:mm:ss");tray?.Update(snap);osd?.Update(snap,"FLEXONFORGE");if(show)ReportActivity(string.IsNullOrWhiteSpace(snap.Error)?new(ForgeActivityStage.Complete,$"Scan complete • {findings.Count} verified findings",findings.Count,findings.Count):new(ForgeActivityStage.Warning,"Warning: "+snap.Error,0,0));UpdateGauges();}
        catch(Exception ex){ReportActivity(new(ForgeActivityStage.Failed,"Failed: "+ex.Message,0,0));} finally{scanning=false;}
    }
    /// <summary>
    /// History is reloaded again after the scan because Scan returns early if another scan is
    /// already running; this keeps a just-recorded action visible either way.
    /// </summary>
    async Task RefreshAfter(){await Scan(false);Fill(history,SettingsStore.LoadHistory());}
    /// <summary>
    /// Recomputes all four gauges from the current activity, the benchmark list and the history; it
    /// is called after scans, benchmarks and every progress report.
    /// </summary>
    void UpdateGauges()
    {
        if(gauges.Count==0)return;
        // The throughput gauge uses the first item, in whatever order the store returned the
        // benchmarks.
        var last=benchmarks.FirstOrDefault();
        double best=benchmarks.Count==0?0:benchmarks.Min(x=>x.Ratio);
        // A smaller ratio means more saving: a best ratio of 0.35 fills the gauge to 65, and
        // ratios above 1 clamp to 0.
        double bestPercent=benchmarks.Count==0?0:Math.Clamp((1-best)*100,0,100);
        var integrityChecks=history.Where(x=>x.Tool is "Verify signature" or "Extract bundle").ToList();
        // Only "Verify signature" and "Extract bundle" records count; 3 successes out of 4 give
        // 75.
        double integrity=integrityChecks.Count==0?0:integrityChecks.Count(x=>x.Success)*100.0/integrityChecks.Count;
        // Shows a count such as "3/10" when the activity has a total, and otherwise the
        // upper-cased stage name.
        string progress=currentActivity.Total>0?$"{currentActivity.Current}/{currentActivity.Total}":currentActivity.Stage.ToString().ToUpperInvariant();
        G("PROGRESS",progress,currentActivity.Percent,currentActivity.Message,currentActivity.IsError||currentActivity.IsWarning);
        // The throughput gauge is drawn full whenever any benchmark exists, because it has no
        // scale to compare against.
        G("THROUGHPUT",last==null?"—":$"{last.ThroughputMbPerSecond:N1}",last==null?0:100,last==null?"Run a measured benchmark":"MB/s • latest measured run");
        G("BEST RATIO",benchmarks.Count==0?"—":benchmarks.Min(x=>x.Ratio).ToString("P0"),bestPercent,benchmarks.Count==0?"Run a measured benchmark":"Smallest measured package ratio");
        // A single failed check switches the integrity gauge to the warning accent, even when the
        // percentage is high.
        G("INTEGRITY",integrityChecks.Count==0?"NO CHECKS":$"{integrity:N0}%",integrity,integrityChecks.Count==0?"Verify or extract a package":$"{integrityChecks.Count(x=>x.Success)}/{integrityChecks.Count} recorded checks passed",integrityChecks.Any(x=>!x.Success));
    }
    /// <summary>
    /// Forwards to the string overload after formatting the integer value.
    /// </summary>
    void G(string n,int v,double p,string d,bool warn=false)=>G(n,v.ToString(),p,d,warn);
    /// <summary>
    /// A name with no registered gauge is ignored, which happens when the dashboard has never been
    /// built.
    /// </summary>
    void G(string n,string v,double p,string d,bool warn=false){if(gauges.TryGetValue(n,out var g)){g.Value=p;g.ValueText=v;g.Detail=d;g.Accent=B(warn?"#FFB454":"#2DE2E6");}}
    /// <summary>
    /// Turns the attachment text box into specs. Lines are split on CR, LF and ';', trimmed, and
    /// blank entries are dropped.
    /// </summary>
    static IReadOnlyList<BundleAttachmentSpec> ParseAttachmentSpecs(string text)
    {
        var values=new List<BundleAttachmentSpec>();
        foreach(var raw in text.Split(['\r','\n',';'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
        {
            // Only an '=' after the first character splits a line, so a line that begins with '='
            // is taken whole as a source path.
            int separator=raw.IndexOf('=');
            // "assets/cover.png=D:\src\cover.png" gives the logical path assets/cover.png; a bare
            // path uses its file name as the logical name.
            if(separator>0)values.Add(new BundleAttachmentSpec(raw[..separator].Trim(),raw[(separator+1)..].Trim()));
            else values.Add(new BundleAttachmentSpec(Path.GetFileName(raw),raw));
        }
        return values;
    }
    /// <summary>
    /// Progress&lt;T&gt; captures the UI synchronization context when it is created here, so engine
    /// reports run ReportActivity on the UI thread.
    /// </summary>
    IProgress<ForgeActivity> ActivityProgress()=>new Progress<ForgeActivity>(ReportActivity);
    void ReportActivity(ForgeActivity activity)
    {
        // Stores the activity first, because UpdateGauges and the pet both read currentActivity.
        currentActivity=activity;UpdateGauges();pet?.Narrate(activity);SetStatus(activity.Message,activity.IsError);
    }
    /// <summary>
    /// Lower-cases the value, splits it on invalid file-name characters and spaces, and joins the
    /// parts with '-', so "AI / ML datasets" becomes "ai-ml-datasets".
    /// </summary>
    static string Slug(string value)=>string.Join("-",value.ToLowerInvariant().Split(Path.GetInvalidFileNameChars().Append(' ').ToArray(),StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// The output, when present, follows the message after a blank line, and a failed result marks
    /// the status as an error.
    /// </summary>
    void Show(TextBox box,ToolResult r){box.Text=string.IsNullOrWhiteSpace(r.Output)?r.Message:r.Message+Environment.NewLine+Environment.NewLine+r.Output;SetStatus(r.Message,!r.Success);}
    /// <summary>
    /// Checks only for an existing file; a path that names an existing directory passes.
    /// </summary>
    bool CanWrite(string path,bool replace){if(string.IsNullOrWhiteSpace(path)){SetStatus("Choose an output path.",true);return false;}if(File.Exists(path)&&!replace){SetStatus("Output already exists. Enable replacement or choose a new path.",true);return false;}return true;}
    /// <summary>
    /// A blank output setting falls back to a fixed subfolder of the user's Documents folder.
    /// </summary>
    string DefaultOutput(string name)=>Path.Combine(string.IsNullOrWhiteSpace(settings.OutputDirectory)?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"FlexonForge"):settings.OutputDirectory,name);
    void PickFile(TextBox b,string filter){OpenFileDialog d=new(){Filter=filter};if(d.ShowDialog()==true)b.Text=d.FileName;}
    void PickFiles(TextBox b){OpenFileDialog d=new(){Filter="All files|*.*",Multiselect=true};if(d.ShowDialog()==true)b.Text=string.Join(Environment.NewLine,d.FileNames);}
    /// <summary>
    /// The dialog opens on the folder and file name already in the box.
    /// </summary>
    void PickSave(TextBox b,string filter){SaveFileDialog d=new(){Filter=filter,FileName=Path.GetFileName(b.Text),InitialDirectory=Path.GetDirectoryName(b.Text)};if(d.ShowDialog()==true)b.Text=d.FileName;}
    /// <summary>
    /// An existing file opens a file picker; any other path opens a save dialog, so new key and
    /// signature files can be named.
    /// </summary>
    void PickAny(TextBox b){if(File.Exists(b.Text))PickFile(b,"All files|*.*");else PickSave(b,"All files|*.*");}
    /// <summary>
    /// The dialog starts in the current folder only when that folder exists.
    /// </summary>
    void PickFolder(TextBox b){OpenFolderDialog d=new(){InitialDirectory=Directory.Exists(b.Text)?b.Text:null};if(d.ShowDialog()==true)b.Text=d.FolderName;}
    /// <summary>
    /// Creates the folder first, so the shell always has a folder to open.
    /// </summary>
    void OpenPath(string p){Directory.CreateDirectory(p);Process.Start(new ProcessStartInfo(p){UseShellExecute=true});}
    /// <summary>
    /// Each tray action runs through Dispatcher.Invoke on the window's thread. The exit action sets
    /// allowExit before Close, so CloseApp shuts the app down instead of hiding it. The
    /// pet-visibility query is passed uninvoked.
    /// </summary>
    void CreateTray(){tray=new("FlexonForge Ultimate",()=>Dispatcher.Invoke(Open),()=>Dispatcher.Invoke(async()=>await Scan()),()=>Dispatcher.Invoke(()=>ShowPage("Package Forge")),()=>Dispatcher.Invoke(TogglePet),()=>pet?.IsVisible==true,()=>Dispatcher.Invoke(()=>{allowExit=true;Close();}));}
    /// <summary>
    /// Restores a hidden or minimized window and brings it to the front.
    /// </summary>
    void Open(){Show();WindowState=WindowState.Normal;Activate();}
    /// <summary>
    /// A closed window cannot be shown again, so a new OSD is created when the old one is missing
    /// or no longer loaded.
    /// </summary>
    void ShowOsd(){if(osd==null||!osd.IsLoaded)osd=new();osd.Update(snap,"FLEXONFORGE");osd.Show();}
    /// <summary>
    /// The character and current activity are applied before showing, so a reopened pet reflects
    /// the present state.
    /// </summary>
    void ShowPet(){if(pet==null||!pet.IsLoaded)pet=new();pet.SetCharacter(settings.PetCharacter);pet.Narrate(currentActivity);pet.Show();}
    void TogglePet(){if(pet?.IsVisible==true)pet.Hide();else ShowPet();}
    /// <summary>
    /// Hides instead of closing when closing to the tray is enabled and the exit did not come from
    /// the tray. Otherwise it stops the timer, disposes the tray, closes the helper windows and
    /// shuts the application down.
    /// </summary>
    void CloseApp(object? s,CancelEventArgs e){if(!allowExit&&settings.CloseToTray){e.Cancel=true;Hide();return;}timer.Stop();tray?.Dispose();osd?.Close();pet?.Close();System.Windows.Application.Current.Shutdown();}
    /// <summary>
    /// Every status message is also stamped with the time and inserted at the top of the activity
    /// log, which has no size limit.
    /// </summary>
    void SetStatus(string x,bool err=false){status.Text=x;status.Foreground=B(err?"#FF7C8B":"#9FB8D8");log.Insert(0,$"{DateTime.Now:HH:mm:ss}  {x}");}
    static void Fill<T>(ObservableCollection<T> c,IEnumerable<T> x){c.Clear();foreach(var i in x)c.Add(i);}
    /// <summary>
    /// Each card is a styled border holding a caption and one child; the optional height fixes the
    /// card's size.
    /// </summary>
    static Border Card(string n,UIElement child,double? h=null){var p=new StackPanel();var t=L(n);t.Foreground=B("#2DE2E6");t.FontWeight=FontWeights.SemiBold;t.Margin=new Thickness(0,0,0,10);p.Children.Add(t);p.Children.Add(child);var b=new Border{Style=(Style)System.Windows.Application.Current.FindResource("CardStyle"),Margin=new Thickness(0,0,0,12),Child=p};if(h!=null)b.Height=h.Value;return b;}
    static TextBlock T(string s,double z=14,FontWeight? w=null,string c="#F4F7FB")=>new(){Text=s,FontSize=z,FontWeight=w??FontWeights.Normal,Foreground=B(c),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(7)};
    static TextBlock L(string s)=>new(){Text=s,Foreground=B("#AFC0D8"),Margin=new Thickness(7),VerticalAlignment=VerticalAlignment.Center};
    static TextBox Box(string text="",double width=640)=>new(){Text=text,Width=width,Margin=new Thickness(5)};
    static TextBox Output(double h)=>new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Height=h};
    /// <summary>
    /// The item list is copied once, and a selection not found in the list falls back to the first
    /// item.
    /// </summary>
    static ComboBox Combo(IEnumerable<string> x,string selected){var b=new ComboBox{ItemsSource=x.ToList(),SelectedItem=selected,Width=180,Margin=new Thickness(5)};if(b.SelectedIndex<0)b.SelectedIndex=0;return b;}
    static WrapPanel Row(params UIElement[] x){var w=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};foreach(var i in x)w.Children.Add(i);return w;}
    static Button Btn(string s,Action a,bool p=true){var b=new Button{Content=s,Style=(Style)System.Windows.Application.Current.FindResource(p?"PrimaryButtonStyle":"SecondaryButtonStyle")};b.Click+=(_,_)=>a();return b;}
    /// <summary>
    /// The button stays disabled and reads "WORKING…" until the task finishes, which blocks repeat
    /// clicks; the finally block restores it even when the task throws.
    /// </summary>
    static Button Btn(string s,Func<Task> a,bool p=true){var b=new Button{Content=s,Style=(Style)System.Windows.Application.Current.FindResource(p?"PrimaryButtonStyle":"SecondaryButtonStyle")};b.Click+=async(_,_)=>{b.IsEnabled=false;var old=b.Content;b.Content="WORKING…";try{await a();}finally{b.Content=old;b.IsEnabled=true;}};return b;}
    static CheckBox Check(string s,bool v)=>new(){Content=s,IsChecked=v};
    /// <summary>
    /// Builds a new brush on every call; ColorConverter throws on a string it cannot parse.
    /// </summary>
    static SolidColorBrush B(string h)=>new((Color)ColorConverter.ConvertFromString(h));
    static DataGrid GridFor(System.Collections.IEnumerable s)=>new(){ItemsSource=s,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,MinHeight=180};
    /// <summary>
    /// The binding path is a property name on the grid's row objects.
    /// </summary>
    static DataGridTextColumn C(string h,string p,double w)=>new(){Header=h,Binding=new System.Windows.Data.Binding(p),Width=w};
    /// <summary>
    /// The order matters: the first entry is the fallback in BundleForge, and its title is the
    /// default value of selectedScenario.
    /// </summary>
    static readonly IReadOnlyList<FlexonScenario> ScenarioGallery=
    [
        new("Media-rich records","Keep JSON metadata beside referenced images, documents, audio, or local model files.","{ assetId, title, files:[…] }","cover.png • contract.pdf • voice.wav • model.gguf","one media-record.flexon → verified native files","#2DE2E6"),
        new("Game saves","Transport player state, world metadata, screenshots, and mod-specific binary state together.","{ player, world, checkpoint }","save.dat • world.bin • preview.png","one game-save.flexon → restorable checkpoint","#8C7CFF"),
        new("AI / ML datasets","Store dataset metadata, labels, shards, embeddings, and model artifacts. Storage only—no AI processing claims.","{ dataset, split, labels }","train.parquet • labels.jsonl • weights.gguf","one dataset.flexon → hash-verified dataset","#49D6A3"),
        new("Business cases & claims","Keep structured case facts together with supporting forms, photos, correspondence, and evidence.","{ caseId, claimant, events:[…] }","claim.pdf • damage.jpg • email.eml","one case.flexon → complete evidence bundle","#FFB454"),
        new("App backup & deployment","Move application configuration, templates, databases, certificates, and deployment assets as one unit.","{ app, version, environment }","settings.json • app.db • templates.zip","one deployment.flexon → verified restore","#5FB3FF"),
        new("CMS & offline API jobs","Queue structured CMS/API instructions with media and import files for disconnected or delayed delivery.","{ endpoint, operation, payload }","hero.webp • import.csv • page.html","one offline-job.flexon → replayable payload","#F783D7"),
        new("3D scenes","Package scene metadata with meshes, materials, textures, animation, and preview assets.","{ scene, units, nodes:[…] }","scene.glb • albedo.png • motion.fbx","one scene.flexon → reconstructed asset set","#56D4FF"),
        new("IoT capture batches","Preserve capture metadata beside sensor logs, images, firmware traces, and raw acquisition blocks.","{ device, window, samples }","telemetry.bin • frame.jpg • trace.log","one capture.flexon → verified batch","#7EE081"),
        new("Signed audit & evidence","Combine an audit index with native evidence, then apply detached ECDSA signing for authenticity proof.","{ auditId, custodian, chain:[…] }","events.csv • photo.jpg • report.pdf","one evidence.flexon + signature → verifiable extraction","#FF7C8B")
    ];
    /// <summary>
    /// Accent is a color string passed to T for the card's tag, and Title also serves as the lookup
    /// key for selectedScenario.
    /// </summary>
    sealed record FlexonScenario(string Title,string Description,string JsonReference,string Attachments,string Outcome,string Accent);
}
