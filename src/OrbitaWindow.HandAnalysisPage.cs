/*
 * Builds and runs the hand-analysis page of the main window. It also toggles the advanced settings
 * tools and holds a self-check of the first-use guide. BuildHandAnalysis loads the stored hand
 * book, adds a nav button and the page layout, then renders. ImportHands imports into a copy of
 * the book, computes results and saves, and only then swaps it into handsBook and re-renders.
 * HandSelection applies the filter controls to handsBook, while HandStatRow and HandStatHeader
 * build matching column grids. The handsBusy and handsFailed flags block imports while one is
 * running or after the stored file could not be read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Shows or hides settings tabs 4 and 5 and the shark and pot advanced panels together. The
    /// null checks let it run when those controls are null.
    /// </summary>
    void SetAdvancedTools(bool visible)
    {
        advancedVisible=visible;
        // The checkbox is written only when its state differs from the requested one.
        if(advancedChoice!=null && advancedChoice.IsChecked!=visible)advancedChoice.IsChecked=visible;
        if(settingsTabs!=null)foreach(var i in new[]{4,5})((TabItem)settingsTabs.Items[i]).Visibility=visible?Visibility.Visible:Visibility.Collapsed;
        if(sharkAdvanced!=null)sharkAdvanced.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
        if(potAdvanced!=null)potAdvanced.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
    }
    /// <summary>
    /// Drives the first-use guide against an emptied state and throws on the first step that
    /// misbehaves; on success it writes a PASS file under root. The finally block restores
    /// profiles, active profile and draft slots, ends guiding and hides advanced tools whatever the
    /// outcome.
    /// </summary>
    void VerifyGettingStarted()
    {
        // Draft slots are copied one by one so that clearing the live list during the check does
        // not lose them.
        var originalProfiles=state.Profiles;var originalActive=activeProfile;var originalDraft=draftSlots.Select(s=>s.Copy()).ToArray();
        try
        {
            state.Profiles=Array.Empty<string>();activeProfile="";draftSlots.Clear();UpdateGettingStarted();
            if(!startTitle.Text.Contains("Bienvenido"))throw new Exception("First-use prompt missing");
            StartGuidedSetup();if(!guiding||settingsTabs.SelectedIndex!=0)throw new Exception("Guide did not open monitors");
            // With no slots, two advances must leave the guide at step 1, proving an empty layout
            // is refused.
            NextSetupStep();NextSetupStep();if(guideStep!=1)throw new Exception("Empty layout accepted");
            draftSlots.Add(new LayoutSlot{Monitor="Test",Width=.3,Height=.3});NextSetupStep();if(guideStep!=2)throw new Exception("Design step failed");
            NextSetupStep();if(guideStep!=3)throw new Exception("Trial step failed");
            // No profile is saved yet, so the guide must stay on step 3; the next line fakes a
            // saved profile so the following advance can finish.
            NextSetupStep();if(guideStep!=3)throw new Exception("Unsaved layout accepted");
            state.Profiles=new[]{"Test layout"};activeProfile="Test layout";
            NextSetupStep();if(guideStep!=4||session.Visibility!=Visibility.Visible)throw new Exception("Guide did not return to tables");
            OpenSettingsStep(3);
            if(settingsTabs.SelectedIndex!=2||profilePages.SelectedIndex!=1)throw new Exception("Variants not nested inside profiles");
            SetAdvancedTools(false);
            // Index 5 is one of the two tabs SetAdvancedTools toggles.
            if(((TabItem)settingsTabs.Items[5]).Visibility!=Visibility.Collapsed)throw new Exception("Advanced controls visible by default");
            SetAdvancedTools(true);
            if(((TabItem)settingsTabs.Items[5]).Visibility!=Visibility.Visible)throw new Exception("Advanced controls inaccessible");
            File.WriteAllText(Path.Combine(root,"orbita-first-use-validation.txt"),"PASS: first-use prompt, five-step guide with trial, empty and unsaved design guards, profiles and variants together, advanced tools accessible.");
        }
        finally
        {
            state.Profiles=originalProfiles;activeProfile=originalActive;draftSlots.Clear();draftSlots.AddRange(originalDraft);guiding=false;
            SetAdvancedTools(false);RefreshSetupGuide();UpdateGettingStarted();ShowPage(false);
        }
    }
    string HandsPath{get{return Path.Combine(root,"AnalisisManos","manos.json.gz");}}
    void BuildHandAnalysis(Grid body,StackPanel nav)
    {
        // On a read failure handsFailed is set, which makes ImportHands return at once, so Save
        // never replaces the unreadable file.
        try{handsBook=HandAnalysisStore.Load(HandsPath);}catch{handsFailed=true;handsMessage.Text="No se pudo leer el historial de manos. Se conserva el archivo y no se sobrescribirá.";}
        handsNav=NavBtn("hands","Manos",ShowHandAnalysis);handsNav.ToolTip="Análisis de manos · Preflop y postflop";handsNav.Background=Brushes.Transparent;
        // The button goes right after historyNav; if historyNav is not in the panel, IndexOf gives
        // -1 and the button lands at position 0.
        nav.Children.Insert(nav.Children.IndexOf(historyNav)+1,handsNav);body.Children.Add(handsPanel);
        var book=new StackPanel{Margin=new Thickness(0,0,16,0)};var page=new ScrollViewer{Content=book,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};handsPanel.Children.Add(page);
        book.Children.Add(new TextBlock{Text="Historiales de GG y CoinPoker · Hero · Resultados en BB y estadísticas verificables. Importá un TXT o ZIP y elegí el período que querés estudiar.",Foreground=B("#A9B3C8"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
        var commands=new WrapPanel();commands.Children.Add(Btn("Importar manos · TXT / ZIP",ImportHands,true));commands.Children.Add(Btn("Exportar imagen · Todas las stats",ExportHandStatsImage));commands.Children.Add(Btn("Definiciones y límites",delegate{MessageBox.Show(this,HandsCriteria,"Criterios de análisis",MessageBoxButton.OK,MessageBoxImage.Information);}));
        book.Children.Add(commands);book.Children.Add(handsMessage);
        var filters=new WrapPanel{};
        // Each filter is a caption over its control, added to this page's own filter bar.
        void HistoryContainer(string label,Control control){var field=new StackPanel{Margin=new Thickness(0,0,14,12)};field.Children.Add(Text(label,10,"#ADA7BF",true));field.Children.Add(control);filters.Children.Add(field);}
        StyleHistoryCalendar(handsFrom);StyleHistoryCalendar(handsTo);
        HistoryContainer("DESDE",handsFrom);HistoryContainer("HASTA",handsTo);HistoryContainer("SALA",handsRoom);HistoryContainer("POSICIÓN",handsPosition);HistoryContainer("STACK INICIAL",handsDepth);
        var filterApply=Btn("Aplicar filtros",RenderHands);filterApply.VerticalAlignment=VerticalAlignment.Bottom;filterApply.Margin=new Thickness(0,0,12,12);
        filters.Children.Add(filterApply);
        // Index 0 of each combo box is the "all" choice, since HandSelection ignores a filter
        // whose SelectedIndex is 0 or less.
        var filterReset=Btn("Ver todas",delegate{handsFrom.SelectedDate=null;handsTo.SelectedDate=null;handsRoom.SelectedIndex=0;handsPosition.SelectedIndex=0;handsDepth.SelectedIndex=0;RenderHands();});filterReset.VerticalAlignment=VerticalAlignment.Bottom;filterReset.Margin=new Thickness(0,0,12,12);
        filters.Children.Add(filterReset);
        book.Children.Add(new Border{Child=filters,Padding=new Thickness(18,16,4,4),CornerRadius=new CornerRadius(14),Background=B("#181B29"),BorderBrush=B("#363047"),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,0,22)});
        // Combo box changes re-render at once, while date changes take effect only through the
        // apply button.
        handsRoom.SelectionChanged+=delegate{RenderHands();};handsPosition.SelectionChanged+=delegate{RenderHands();};handsDepth.SelectionChanged+=delegate{RenderHands();};
        book.Children.Add(handsContent);
        var about=new Expander();about.Header="Cómo se calcula cada estadística";about.Content=new TextBlock{Text=HandsCriteria,Foreground=B("#A9A1B8"),TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,12,0,20)};
        about.Margin=new Thickness(0,14,0,20);book.Children.Add(about);
        RenderHands();
    }
    async void ImportHands()
    {
        // No import while another runs or after the stored book failed to load.
        if(handsBusy||handsFailed)return;
        var dialog=new OpenFileDialog{Filter="Historiales GG y CoinPoker (*.txt;*.zip)|*.txt;*.zip",Multiselect=true};
        if(dialog.ShowDialog(this)!=true)return;
        handsBusy=true;handsPanel.IsEnabled=false;handsMessage.Text="Leyendo y analizando manos…";
        try{
            // Hands are copied into a candidate book so handsBook stays untouched if any later
            // step throws.
            var candidate=new HandAnalysisBook{Hands=handsBook.Hands.Select(h=>h.Copy()).ToList()};int added=0,duplicates=0,discarded=0;var issues=new List<string>();
            // Each file's new hands are appended before the next file is imported, so a hand
            // repeated across files in one batch is checked against the hands already added.
            foreach(var file in dialog.FileNames){var result=await Task.Run(()=>HandAnalysisStore.Import(file,candidate));candidate.Hands.AddRange(result.Added);added+=result.Added.Count;duplicates+=result.Duplicates;discarded+=result.Discarded;issues.AddRange(result.Issues);}
            // Results are recalculated over every hand in the candidate, old and new.
            handsMessage.Text="Calculando resultados y all-in EV…";await Task.Run(()=>CalculateHandResults(candidate));
            await Task.Run(()=>HandAnalysisStore.Save(HandsPath,candidate));
            // The visible book is replaced only after the save has returned.
            handsBook=candidate; RenderHands();
            handsMessage.Text=HandN(added)+" manos nuevas · "+HandN(duplicates)+" repetidas omitidas · "+HandN(candidate.Hands.Count)+" guardadas · "+HandN(discarded)+" descartadas (modalidad o formato).";
            // A failure to write the log file is ignored. The dialog lists the first 15 issues and
            // adds the log path only when there are more than 15.
            if(issues.Count>0){string log=Path.Combine(Path.GetDirectoryName(HandsPath),"ultima-importacion.txt");try{File.WriteAllLines(log,issues);}catch{}
                MessageBox.Show(this,string.Join("\n",issues.Take(15))+(issues.Count>15?"\nMás detalles en: "+log:""),"Avisos de importación");}
        }catch(Exception e){handsMessage.Text="No se guardó la importación: "+e.Message;}
        finally{handsBusy=false;handsPanel.IsEnabled=true;}
    }
    List<HandAnalysisRecord> HandSelection()
    {
        // Both bounds are reduced to whole days and compared inclusively with each hand's start
        // date.
        DateTime? start=handsFrom.SelectedDate==null?null:handsFrom.SelectedDate.Value.Date,end=handsTo.SelectedDate==null?null:handsTo.SelectedDate.Value.Date;
        // A start date after the end date throws instead of returning an empty list.
        if(start!=null&&end!=null&&start.Value>end.Value)throw new System.IO.IOException("La fecha desde debe ser anterior a la fecha hasta.");
        // Hands with a non-empty Exclusion are always dropped. Depth indexes 1 to 4 select StackBB
        // at most 15, above 15 up to 30, above 30 up to 60, and above 60. For example, 15 falls in
        // index 1 and 15.5 falls in index 2.
        return handsBook.Hands.Where(h=>h.Exclusion.Length==0&&(handsRoom.SelectedIndex<=0||h.Room==(string)handsRoom.SelectedItem)&&(start==null||h.Started.Date>=start)&&(end==null||h.Started.Date<=end)&&(handsPosition.SelectedIndex<=0||h.Position==(string)handsPosition.SelectedItem)&&(handsDepth.SelectedIndex<=0||(handsDepth.SelectedIndex==1&&h.StackBB<=15)||(handsDepth.SelectedIndex==2&&h.StackBB>15&&h.StackBB<=30)||(handsDepth.SelectedIndex==3&&h.StackBB>30&&h.StackBB<=60)||(handsDepth.SelectedIndex==4&&h.StackBB>60))).ToList();
    }
    /// <summary>
    /// Formats counts with Argentine grouping, so 12345 becomes "12.345".
    /// </summary>
    static string HandN(int n){return n.ToString("N0",System.Globalization.CultureInfo.GetCultureInfo("es-AR"));}
    /// <summary>
    /// Only hands whose Rates contain the key count as opportunities; the result is the share that
    /// are true. For example, 3 true out of 8 gives "37,5 %", and no opportunities give "—".
    /// </summary>
    static string HandRate(IEnumerable<HandAnalysisRecord> hands,string key){var xs=hands.Where(h=>h.Rates.ContainsKey(key)).Select(h=>h.Rates[key]).ToArray();return xs.Length==0?"—":((decimal)xs.Count(v=>v)/xs.Length*100m).ToString("0.0",System.Globalization.CultureInfo.GetCultureInfo("es-AR"))+" %";}
    Button HandStatRow(string label,string key,bool post=false,string category=null)
    {
        // Postflop rows use six star-sized columns and preflop rows use three. The widths must
        // match HandStatHeader so the columns line up.
        var grid=new Grid();foreach(var w in (post?new[]{2.2,.9,1.3,.8,.8,.8}:new[]{2.2,1,1.3}).Select(w=>new GridLength(w,GridUnitType.Star)))grid.ColumnDefinitions.Add(new ColumnDefinition{Width=w});
        // total counts the opportunities and count counts the hands where the stat was true.
        int total=currentHands.Count(h=>h.Rates.ContainsKey(key));int count=currentHands.Count(h=>h.Rates.TryGetValue(key,out bool v)&&v);
        // The HU, IP and OOP columns read separate keys formed by appending those suffixes to the
        // base key.
        var values=new[]{label,HandRate(currentHands,key),HandN(count)+" / "+HandN(total),post?HandRate(currentHands,key+".HU"):"",post?HandRate(currentHands,key+".IP"):"",post?HandRate(currentHands,key+".OOP"):""};
        // Column 1, the rate, is drawn larger, bold and in the accent colour.
        for(int i=0;i<(post?6:3);i++){var t=Text(values[i],i==1?15:12,i==1?"#C2A3FF":"#C3BBCF",i==1);t.VerticalAlignment=VerticalAlignment.Center;t.TextTrimming=TextTrimming.CharacterEllipsis;Grid.SetColumn(t,i);grid.Children.Add(t);}
        // Clicking the row opens InspectHands for this key, with the category prepended to the
        // title when one is given.
        var b=Btn(label,delegate{InspectHands((category==null?"":category+" · ")+label,key);});b.Content=grid;b.HorizontalAlignment=HorizontalAlignment.Stretch;b.HorizontalContentAlignment=HorizontalAlignment.Stretch;b.Height=36;b.MinHeight=36;b.Padding=new Thickness(8,4,8,4);b.Margin=new Thickness(0);b.Background=Brushes.Transparent;b.BorderThickness=new Thickness(0,0,0,1);b.BorderBrush=B("#302B40");b.ToolTip="Ver casos, oportunidades y manos originales de "+label;return b;
    }
    Grid HandStatHeader(bool post)
    {
        // The widths are the same arrays HandStatRow uses, so header and rows line up.
        var grid=new Grid();grid.Margin=new Thickness(8,0,8,8);var names=post?new[]{2.2,.9,1.3,.8,.8,.8}:new[]{2.2,1,1.3};var labels=new[]{"Estadística","Total","Casos / oportunidades",post?"HU":"",post?"IP":"",post?"OOP":""};
        for(int i=0;i<names.Length;i++){grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(names[i],GridUnitType.Star)});var t=Text(labels[i],11,"#9E91B5");Grid.SetColumn(t,i);grid.Children.Add(t);}return grid;
    }
}
