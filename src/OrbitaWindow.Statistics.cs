using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using WinForms = System.Windows.Forms;

sealed partial class OrbitaWindow : Window
{
    void ShowStatistics()
    {
        Title = "ORBITA — Análisis miniATR";
        const double workspaceWidth = 1400;
        // The scale is clamped to at least 0.75, and both sides are divided by the same 1400
        // reference. A 1120×900 window gives min(0.8, 0.643) = 0.643, which is raised to 0.75.
        // Before the window is measured (ActualWidth is 0) the scale is 1.
        var scale = Math.Max(.75, ActualWidth > 0 ? Math.Min(ActualWidth / workspaceWidth, ActualHeight / workspaceWidth) : 1);
        // The workspace is widened only when the content is really shrunk. At 1050 px and scale
        // 0.75 it becomes 1050 / 0.75 = 1400. When the scale is 0.99 or more, NaN leaves the width
        // to layout.
        var scaledWidth = scale + .01 < 1 ? (ActualWidth > 0 ? ActualWidth / scale : workspaceWidth) : double.NaN;
        content.Content = OrbitaHeader.Chrome(this, "Análisis miniATR", "Carpeta conectada · manos y resultados", TitleActions(), Page(ref handsPage, () =>
        {
            var tabs = new TabControl { Background = Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
            tabs.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up from selectors nested inside the tab content, so
                // only this TabControl's own changes update the remembered tab.
                if (Equals(e.Source, tabs))
                {
                    handsTabIndex = tabs.SelectedIndex;
                }
            };
            tabs.Items.Add(new TabItem{Header="Análisis",Content=State.ActionScroll(StadiumContent(()=>StadiumHands())),Style=ResourceOrStyle(typeof(TabItem),Application.Current.TryFindResource(typeof(TabItem)) as Style??AppTabStyle())});
            if(OrbitaPermissions.Has(configuration,OrbitaPermissions.OpenStudio,State.Locale))tabs.Items.Add(new TabItem{Header="Analizar partidas",Content=State.ActionScroll(new HandStudioView()),Style=ResourceOrStyle(typeof(TabItem),Application.Current.TryFindResource(typeof(TabItem)) as Style??AppTabStyle())});
            // The studio tab only exists with the OpenStudio permission, so a remembered index of
            // 1 is clamped to 0 when just one tab is present.
            tabs.SelectedIndex = Math.Clamp(handsTabIndex, 0, tabs.Items.Count - 1);
            return new ScrollViewer{Content=tabs,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Media.Brushes.Transparent};
        }), null, scale: scale, workspaceWidth: scaledWidth);
    }
}
