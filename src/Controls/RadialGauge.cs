/*
 * The dashboard's radial gauge: a ring track, an arc of Value percent (0–100) in the Accent brush,
 * ValueText large in the ring's middle, and Label and Detail small beneath it. Every property
 * affects rendering, so the gauge redraws whenever one changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace FlexonForgeUltimate.Controls;

public sealed class RadialGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty=Register(nameof(Value),typeof(double),0d);
    public static readonly DependencyProperty LabelProperty=Register(nameof(Label),typeof(string),"");
    public static readonly DependencyProperty ValueTextProperty=Register(nameof(ValueText),typeof(string),"");
    public static readonly DependencyProperty DetailProperty=Register(nameof(Detail),typeof(string),"");
    public static readonly DependencyProperty AccentProperty=Register(nameof(Accent),typeof(Brush),Brushes.Cyan);
    public double Value { get=>(double)GetValue(ValueProperty); set=>SetValue(ValueProperty,value); }
    public string Label { get=>(string)GetValue(LabelProperty); set=>SetValue(LabelProperty,value); }
    public string ValueText { get=>(string)GetValue(ValueTextProperty); set=>SetValue(ValueTextProperty,value); }
    public string Detail { get=>(string)GetValue(DetailProperty); set=>SetValue(DetailProperty,value); }
    public Brush Accent { get=>(Brush)GetValue(AccentProperty); set=>SetValue(AccentProperty,value); }
    static DependencyProperty Register(string name,Type type,object value)=>DependencyProperty.Register(name,type,typeof(RadialGauge),new FrameworkPropertyMetadata(value,FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The ring fills the space above two text lines; the arc starts at the top and runs clockwise.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double r=Math.Max(4,Math.Min(ActualWidth,ActualHeight-44)/2-8);var c=new Point(ActualWidth/2,r+10);double v=Math.Clamp(Value,0,100);
        dc.DrawEllipse(null,new Pen(new SolidColorBrush(Color.FromRgb(0x26,0x32,0x47)),9),c,r,r);
        if(v>=100)dc.DrawEllipse(null,new Pen(Accent,9),c,r,r);
        else if(v>0)
        {
            double a=v/100*2*Math.PI;var arc=new StreamGeometry();
            using(var g=arc.Open()){g.BeginFigure(new Point(c.X,c.Y-r),false,false);g.ArcTo(new Point(c.X+r*Math.Sin(a),c.Y-r*Math.Cos(a)),new Size(r,r),0,v>50,SweepDirection.Clockwise,true,false);}
            dc.DrawGeometry(null,new Pen(Accent,9){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},arc);
        }
        Text(dc,ValueText,r/2.4,Brushes.White,c.Y,true);Text(dc,Label,11,Accent,c.Y+r+18,true);Text(dc,Detail,10,new SolidColorBrush(Color.FromRgb(0x8E,0x9C,0xB2)),c.Y+r+34,false);
    }

    /// <summary>
    /// Draws one line centred horizontally on the gauge and vertically on y, trimmed to its width.
    /// </summary>
    void Text(DrawingContext dc,string text,double size,Brush brush,double y,bool bold)
    {
        var t=new FormattedText(text??"",CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal),Math.Max(1,size),brush,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,ActualWidth-8),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center};
        dc.DrawText(t,new Point(4,y-t.Height/2));
    }
}
