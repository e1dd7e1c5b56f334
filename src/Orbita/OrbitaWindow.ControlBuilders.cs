/*
 * Builds the styled WPF buttons and rounded panels used in the window. NavBtn starts from a plain
 * Btn, then swaps its text content for a two-column grid holding an icon glyph and the label. Btn
 * and NavBtn both look up help text for the label through ButtonHelp.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Compression;
using System.Runtime.InteropServices;

using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Net.Sockets;


public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// A chained conditional maps the icon key to a Segoe MDL2 Assets glyph, and any unmatched key
    /// falls through to the last glyph. The fixed 28-pixel first column keeps labels aligned across
    /// nav buttons. The tooltip shows the help text, or the label itself when ButtonHelp returns
    /// null.
    /// </summary>
    static Button NavBtn(string icon,string label,Action action){var b=Btn(label,action,false);b.Height=44;b.Margin=new Thickness(0);b.Padding=new Thickness(16,0,16,0);b.BorderBrush=Brushes.Transparent;b.HorizontalAlignment=HorizontalAlignment.Stretch;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;Grid g=new();g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(28)});g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});var i=Text(icon=="sounds"?"\uE8D6":icon=="▦"?"\uE80A":icon=="⚙"?"\uE713":icon=="▤"?"\uE8B7":icon=="study"?"\uE82D":icon=="overlays"?"\uE91B":icon=="hands"?"\uE8B7":icon=="history"?"\uE9D2":icon=="mosaic"?"\uE80A":icon=="moments"?"\uE718":icon=="manual"?"\uE897":"\uE787",17,"#EDEAF5",false);i.FontFamily=new FontFamily("Segoe MDL2 Assets");i.VerticalAlignment=VerticalAlignment.Center;g.Children.Add(i);b.ToolTip=ButtonHelp(label)??label;AutomationProperties.SetName(b,label);var t=Text(label,14,"#EDEAF5",false);t.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(t,1);g.Children.Add(t);b.Content=g;return b;}
    /// <summary>
    /// Only the exact default color string gets the vertical purple gradient, so passing "#181C27"
    /// explicitly still yields the gradient rather than that flat color. Any other string goes
    /// through B.
    /// </summary>
    static Border Box(UIElement child,string color="#181C27",double radius=16)=>new(){Child=child,Background=color=="#181C27"?new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#262033"),(Color)ColorConverter.ConvertFromString("#181622"),90):B(color),BorderBrush=B("#473A57"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(radius),Padding=new Thickness(20)};
    /// <summary>
    /// Explain is attached only when ButtonHelp returns text. Every click runs the given action
    /// with no arguments.
    /// </summary>
    static Button Btn(string title,Action action,bool primary=false){var b=new Button{Content=title,HorizontalAlignment=HorizontalAlignment.Left,MinHeight=40,Padding=new Thickness(18,10,18,10),Margin=new Thickness(0,0,10,10),Background=primary?new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#A27AFF"),(Color)ColorConverter.ConvertFromString("#7045E8"),25):B("#232838"),Foreground=Brushes.White};var explanation=ButtonHelp(title);if(explanation!=null)Explain(b,explanation);b.Click+=(_,_)=>action();return b;}
}
