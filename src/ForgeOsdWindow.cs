/*
 * Builds a borderless, transparent, always-on-top banner and fills it from a scan snapshot. The
 * constructor fixes size, look and position once; Update only rewrites the two text lines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FlexonForgeUltimate;

public sealed class ForgeOsdWindow : Window
{
    private readonly TextBlock title=new(){FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(45,226,230))};
    private readonly TextBlock detail=new(){Foreground=Brushes.White,Margin=new Thickness(0,4,0,0)};
    public ForgeOsdWindow()
    {
        Width=700;Height=78;WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;
        // Kept out of the taskbar, not activated when shown, and not hit-testable, so showing it
        // does not pull focus from other windows.
        Topmost=true;ShowInTaskbar=false;ShowActivated=false;IsHitTestVisible=false;
        var border=new Border{Background=new SolidColorBrush(Color.FromArgb(235,8,14,24)),BorderBrush=new SolidColorBrush(Color.FromRgb(45,226,230)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(14),Padding=new Thickness(18,11,18,11),Effect=new DropShadowEffect{Color=Color.FromRgb(45,226,230),BlurRadius=18,Opacity=.3}};
        var stack=new StackPanel();stack.Children.Add(title);stack.Children.Add(detail);border.Child=stack;Content=border;
        // Centres horizontally in the work area, 24 units below its top, e.g. width 1920 at left 0
        // gives Left (1920-700)/2 = 610; computed once here only.
        var area=SystemParameters.WorkArea;Left=area.Left+(area.Width-Width)/2;Top=area.Top+24;
    }
    public void Update(ScanSnapshot s,string brand)
    {
        // Exact, case-sensitive matches; Review and Warning share one count, and any other risk
        // value appears only in the total.
        var review=s.Findings.Count(x=>x.Risk=="Review"||x.Risk=="Warning");
        var critical=s.Findings.Count(x=>x.Risk=="Critical");
        title.Text=$"{brand} • {s.Findings.Count} FINDINGS • {review} REVIEW • {critical} CRITICAL";
        detail.Text=$"{s.Findings.Select(x=>x.Category).Distinct().Count()} evidence categories • measured {s.At:T}";
    }
}
