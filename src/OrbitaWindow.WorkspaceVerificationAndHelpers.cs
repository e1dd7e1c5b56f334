/*
 * Holds a self-check routine for the window, along with the helpers the window uses for balance
 * views, backups, history cards, sample hands and visual-tree searches. VerifyWorkspaceIntegration
 * drives the real UI through home, streaming, statistics, video, library, mosaic, setup, language
 * and sidebar states in a fixed order. It writes one OK line per passed check and stops at the
 * first failure. The balance and chart selection handlers all funnel into LoadRoomBalance or
 * DrawBalanceChart. The remaining members are static tables and small builders: preference-backup
 * validation, PNG rendering, overlay and help catalogs, hand-history text, summary cards, and two
 * tree walkers that visit nodes in different orders.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks; using System.Diagnostics; using System.IO; using System.Text.Json; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using WinForms=System.Windows.Forms; using System.Windows.Media.Animation; using System.Windows.Documents; using System.Globalization; using System.Timers; using System.Text; using System.Text.RegularExpressions; using System.Net.WebSockets; using System.Security.Cryptography; using Microsoft.Win32; using System.IO.Compression;
using Table=Orbita.Table;
public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Fixed Argentine Spanish culture, so values formatted with it use comma decimals and dot
    /// thousands whatever the machine locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo HandCulture=System.Globalization.CultureInfo.GetCultureInfo("es-AR");
    /// <summary>
    /// Runs every check in sequence on the live window and shared state. Because check throws, the
    /// exception message names the failing step, and the report then lists only the steps that
    /// passed before it.
    /// </summary>
    internal async Task VerifyWorkspaceIntegration()
    {
        string report=System.IO.Path.Combine(AppContext.BaseDirectory,"workspace-integration-validation.txt");
        // Empties the report first, so lines from an earlier run cannot be mistaken for results of
        // this one.
        System.IO.File.WriteAllText(report,"");
        // On failure throws with the label as message; on success appends "OK workspace " plus the
        // label, one line per check.
        void check(bool c,string l){if(!c)throw new Exception(l);System.IO.File.AppendAllText(report,"OK workspace "+l+"\n");}
        // Saves the whole window as name.png beside the executable at 96 DPI. UpdateLayout runs
        // first so the image shows the page chosen by the navigation call just before it.
        void shot(string n)
        {
            UpdateLayout();
            // Actual sizes are truncated to whole pixels, e.g. 1280.7 wide renders as 1280.
            var image=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
            image.Render(this);
            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using var output=System.IO.File.Create(System.IO.Path.Combine(AppContext.BaseDirectory,n+".png"));
            encoder.Save(output);
        }
        ShowHomeWorkspace();
        // The home view must list exactly nine navigation groups, with the workspace panel shown
        // and the session panel hidden.
        check(workspaceNav.Count==9&&workspacePanel.Visibility==Visibility.Visible&&session.Visibility==Visibility.Collapsed,"home groups work without original panels overlapping");shot("orbita-7nov-inicio");
        ShowStreamingWorkspace();
        check(workspaceTabs.Children.OfType<Button>().Any(b=>b.Content as string=="Principal y miniaturas"),"streaming exposes mosaic and connection inside section");shot("orbita-7nov-streaming");
        // ShowPage alone does not refresh the tabs; UpdateWorkspaceNavigation must follow before
        // the tab buttons are inspected.
        ShowPage(false);UpdateWorkspaceNavigation();
        check(workspacePanel.Visibility==Visibility.Collapsed&&session.Visibility==Visibility.Visible&&workspaceTabs.Children.OfType<Button>().Any(b=>b.Content as string=="Lobbys"),"original table organizer and auxiliary lobbies remain reachable");
        ShowHandAnalysis();UpdateWorkspaceNavigation();
        // The stats entry counts as selected when its background is anything other than
        // Transparent; the section must offer exactly two tabs.
        check(workspaceNav["stats"].Background!=Brushes.Transparent&&workspaceTabs.Children.OfType<Button>().Count()==2,"statistics groups hands and tournament history");
        ShowStreamMoments();UpdateWorkspaceNavigation();
        check(replayInitialized&&streamMomentsPanel.Visibility==Visibility.Visible,"video controls and original timeline markers coexist");shot("orbita-7nov-videos");
        // The previous in-memory preferences are kept and put back after the read-back, which
        // reads the saved file rather than memory.
        var originalReplay=replayPreferences;SaveReplayPreferences(60,5);
        var savedReplay=JsonSerializer.Deserialize<ReplayPreferences>(System.IO.File.ReadAllText(ReplayPreferencesPath));
        check(savedReplay!.Before==60&&savedReplay.Reaction==5,"video duration persists without changing OBS");
        replayPreferences=originalReplay;
        string testVideo=System.IO.Path.Combine(root,"owned-sample.mp4");
        // Four known bytes make the import comparison exact: the copy must exist and match the
        // source byte for byte.
        System.IO.File.WriteAllBytes(testVideo,new byte[]{1,2,3,4});
        string imported=await VideoLibrary.Import(root,testVideo);
        check(System.IO.File.Exists(imported)&&System.IO.File.ReadAllBytes(imported).SequenceEqual(System.IO.File.ReadAllBytes(testVideo)),"video import preserves original and copies complete bytes");
        // Index 2 of studyKind is the filter the next check expects to return only video entries;
        // exactly one must match, the record added here.
        studyRecords.Add(new StudyCapture{File=imported,Title="Video de muestra",Room="OBS"});SaveStudy();ShowStudyPanel();studyKind.SelectedIndex=2;
        check(FilteredStudy().All(c=>c.IsVideo)&&FilteredStudy().Length==1,"video filter retains compatible library entries");shot("orbita-7nov-biblioteca");studyKind.SelectedIndex=0;
        var deletion=new List<StudyCapture>{new StudyCapture{Id="v",File=imported}};
        // Deletion runs against its own JSON store, so the library saved by SaveStudy is not
        // rewritten by this step.
        string deletionStore=System.IO.Path.Combine(root,"qa-video-delete.json");StudyRules.Save(deletionStore,deletion);bool recycled=false;
        // The callback only sets a flag, so nothing is moved; the check then requires the imported
        // file to still exist and "v" to be the only removed id.
        var deleteResult=StudyDeletion.Delete(deletionStore,deletion,new HashSet<string>{"v"},_=>recycled=true);
        check(recycled&&deleteResult.Saved&&deleteResult.RemovedIds.SequenceEqual(new[]{"v"})&&System.IO.File.Exists(imported),"video deletion uses recycle callback and backup without touching unselected originals");
        // Three real windows that do not take focus or show in the taskbar act as poker tables
        // with genuine window handles.
        var fixtures=Enumerable.Range(0,3).Select(i=>new Window{Title="Orbita focus QA "+i,Width=600,Height=450,ShowActivated=false,ShowInTaskbar=false}).ToArray();
        try
        {
            // A mock OBS connection replaces obs, and the source is named "Mesa" to match the
            // Prepare call below.
            foreach(var w in fixtures)w.Show();var mock=new MosaicMockConnection();obs=mock;obsOptions.Source="Mesa";
            // Handles come from the fixture windows, so window lookups such as the process-id
            // query below work on real windows.
            state.Tables=fixtures.Select(w=>new Orbita.Table{Handle=new System.Windows.Interop.WindowInteropHelper(w).Handle.ToInt64(),Title=w.Title,Room="GG"}).ToArray();
            // Three tables in one column with focus layout means one large main cell and smaller
            // cells for the rest.
            var profile=new StreamMosaicProfile{Count=3,Columns=1,FocusLayout=true};
            var identities=state.Tables.Select(t=>WindowObsIdentity(new IntPtr(t.Handle))).ToArray();
            var driver=new MosaicDriver(mock);string foreign=mock.Fixture.Foreign();
            await driver.Prepare(profile,identities,"Mesa",()=>{});await driver.Show(profile);
            // Focus layout is confirmed when the first cell is taller than the second.
            check(profile.LastCells[0].Height>profile.LastCells[1].Height,"focus layout has one main table and small thumbnails");
            MosaicSettings().Profiles.Add(profile);
            // Each fixture gets a watch for its slot with its owning process id, which
            // TryPromoteMosaicTable can use to find the table in the mosaic.
            for(int i=0;i<3;i++){GetWindowThreadProcessId(new IntPtr(state.Tables[i].Handle),out uint pid);mosaicWatches.Add(new MosaicWatch{Profile=profile,Slot=i,Handle=state.Tables[i].Handle,Pid=pid,Provider=BroadcastName});}
            bool toggled=await TryPromoteMosaicTable(state.Tables[2]);
            // Promoting the third table must put slot 2 first in the order while the mosaic keeps
            // showing.
            check(toggled&&MosaicRules.Order(profile)[0]==2&&profile.Showing,"Mostrar Mesa promotes selected thumbnail while mosaic stays visible");
            // Node transforms are snapshotted as JSON so that, after rebinding to the same windows
            // in reverse order, any change in geometry shows up as a string difference.
            string transforms=JsonSerializer.Serialize(mock.Fixture.Nodes.Select(n=>n.Transform));
            await driver.Rebind(profile,identities.Reverse().ToArray(),()=>{});
            check(transforms==JsonSerializer.Serialize(mock.Fixture.Nodes.Select(n=>n.Transform))&&mock.Fixture.Foreign()==foreign,"changing mosaic windows preserves geometry, camera and banners");
            await driver.Return(profile);
            // Returning must hide the mosaic and re-enable the node whose source is "individual".
            check(!profile.Showing&&mock.Fixture.Nodes.Single(n=>n.Source=="individual").Enabled,"return to individual restores original capture");
        }
        finally
        {
            // Runs even when a check throws, so closed fixture handles are never left in obs,
            // mosaicWatches or state.Tables.
            foreach(var w in fixtures)w.Close();obs=null;mosaicWatches.Clear();state.Tables=Array.Empty<Orbita.Table>();
        }
        SaveStreamSetup(new OriginalStreamSetup{Step=1,Paused=true});
        // Step and Paused are read back through ReadStreamSetup, the same path the guided setup
        // uses to resume.
        check(ReadStreamSetup().Step==1&&ReadStreamSetup().Paused,"streaming setup resumes from saved step");
        ShowStreamSetup();check(workspacePanel.Visibility==Visibility.Visible&&ReadStreamSetup().Step==1,"guided setup stays in original workspace");
        // "es" comes last, so the interface is left in Spanish. Spanish must return the key
        // unchanged, while English and Portuguese must return something different.
        foreach(var code in new[]{"en","pt","es"})
        {
            OrbitaLanguage.Set(code);string translated=OrbitaLanguage.T("Guardar esta mano");
            check(code=="es"?translated=="Guardar esta mano":translated!="Guardar esta mano","new video action translated in "+code);
        }
        check(languageChoice.Items.Count==3,"three interface languages available");
        ShowHomeWorkspace();SetSidebarCompact(true);
        // In compact mode the stream button's grid collapses its second column to width 0, hiding
        // the label.
        check(workspaceNav["stream"].Content is Grid g&&g.ColumnDefinitions[1].Width.Value==0,"grouped navigation supports compact sidebar");
        SetSidebarCompact(false);
        // Passing requires that no license file exists under root after all earlier steps.
        check(!System.IO.File.Exists(System.IO.Path.Combine(root,"license.orbita-license")),"workspace integration does not issue or change a license");
    }
    /// <summary>
    /// A room change is ignored while balanceSync is set; otherwise it reloads the balance,
    /// re-renders rows and syncs story details. List and period changes only reload.
    /// </summary>
    private void OnBalanceListChanged(object a,SelectionChangedEventArgs b)=>LoadRoomBalance();private void OnBalanceRoomChanged(object a,SelectionChangedEventArgs b){if(!balanceSync){LoadRoomBalance();RenderBalanceRows();SyncStoryDetails();}}private void OnBalancePeriodChanged(object a,SelectionChangedEventArgs b)=>LoadRoomBalance();
    /// <summary>
    /// Every chart filter change redraws the whole chart from scratch.
    /// </summary>
    private void OnChartRangeChanged(object a,SelectionChangedEventArgs b)=>DrawBalanceChart();private void OnChartRoomChanged(object a,SelectionChangedEventArgs b)=>DrawBalanceChart();private void OnChartCurrencyChanged(object a,SelectionChangedEventArgs b)=>DrawBalanceChart();private void OnChartModeChanged(object a,SelectionChangedEventArgs b)=>DrawBalanceChart();private void OnChartGroupingChanged(object a,SelectionChangedEventArgs b)=>DrawBalanceChart();
    /// <summary>
    /// Resizing also redraws, since the chart is drawn to the current size.
    /// </summary>
    private void OnChartSizeChanged(object a,SizeChangedEventArgs b)=>DrawBalanceChart();
    /// <summary>
    /// Thirteen room names, in the order they are offered.
    /// </summary>
    private static readonly string[] BalanceRooms={"GG","PokerStars","CoinPoker","ACR","888Poker","Chico","iPoker","PartyPoker","WPT Global","ChampionPoker","Ignition","KKPoker","BCPoker"};
    /// <summary>
    /// Returns normally only if every part of a backup's preferences is usable. Otherwise it throws
    /// IOException at the first bad part, with a Spanish message naming that part.
    /// </summary>
    static void ValidatePreferenceBackup(JsonElement value,JsonSerializerOptions? options){
        // A JSON null deserializes to null and is rejected here, before any field is read.
        var item=JsonSerializer.Deserialize<Preferences>(value.GetRawText(),options)??throw new System.IO.IOException("Preferencias inválidas.");
        // Shortcuts are normalized before validation, so a backup is judged in the same form it
        // would be used in.
        ShortcutRules.Validate(ShortcutRules.Normalize(item.Shortcuts));
        // FeaturedPercent must lie in 25..65 inclusive; 24 or 66 fails. Every collection read
        // below must be non-null.
        if(item.Columns<0||item.FeaturedPercent is<25 or>65||item.Slots==null||item.Subprofiles==null||item.Monitors==null||item.ExcludedRooms==null)throw new System.IO.IOException("El respaldo contiene preferencias inválidas.");
        // Each lobby design needs a non-blank name of at most 80 characters, a Kind of exactly
        // "Torneo" or "Sala", and between 1 and 64 slots.
        if(item.LobbyDesigns==null||item.LobbyDesigns.Any(d=>d==null||string.IsNullOrWhiteSpace(d.Name)||d.Name.Length>80||d.Kind is not "Torneo" and not "Sala"||d.Slots==null||d.Slots.Length<1||d.Slots.Length>64))throw new System.IO.IOException("Diseños de lobbys inválidos.");
        // Positions are fractions of the screen. Summing the four values catches NaN or infinity
        // in any one of them. Edges may exceed 1 by 0.001 for rounding: X 0.5 with Width 0.5005
        // passes, X 0.6 with Width 0.5 fails.
        foreach(var p in item.LobbyDesigns.SelectMany(d=>d.Slots))if(p==null||!double.IsFinite(p.X+p.Y+p.Width+p.Height)||p.X<0||p.Y<0||p.Width<=0||p.Height<=0||p.X+p.Width>1.001||p.Y+p.Height>1.001)throw new System.IO.IOException("Posiciones de lobbys inválidas.");
        // Main-profile slots and all subprofile slots share one rule; a subprofile with null Slots
        // fails with its own message before any position is checked.
        foreach(var p in item.Slots.Concat(item.Subprofiles.SelectMany(x=>x.Slots??throw new System.IO.IOException("Subperfil inválido."))))
            if(p==null||!double.IsFinite(p.X+p.Y+p.Width+p.Height)||p.X<0||p.Y<0||p.Width<=0||p.Height<=0||p.X+p.Width>1.001||p.Y+p.Height>1.001)throw new System.IO.IOException("El respaldo contiene posiciones de mesas inválidas.");
    }
    /// <summary>
    /// Unlike the window screenshots, this renders any visual at the caller's pixel size, writing
    /// name.png beside the executable.
    /// </summary>
    internal static void RenderToPng(System.Windows.Media.Visual visual,string name,int width,int height)
    {
        var image=new System.Windows.Media.Imaging.RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);image.Render(visual);
        var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var output=System.IO.File.Create(Path.Combine(AppContext.BaseDirectory,name+".png"));encoder.Save(output);
    }
    /// <summary>
    /// Each entry holds an id, a display name and a description; there are eight designs.
    /// </summary>
    private static readonly OverlayDesign[] OverlayDesigns=[new("collage","Collage de papel","Texturas de papel y una paleta cálida con acentos azules."),new("art-deco","Art déco esmeralda","Geometría dorada sobre verde esmeralda."),new("tropical","Tropical","Hojas de monstera, flores y colores de atardecer."),new("industrial","Industrial","Metal oscuro y detalles en naranja encendido."),new("futurista","Futurista Órbita","Marcos tecnológicos con luz violeta."),new("orbital","Orbital violeta","Órbitas luminosas y profundidad espacial."),new("minimalista","Minimalista grafito","Líneas limpias en grafito y violeta."),new("clasico","Órbita clásico","Identidad Órbita con curvas violetas sutiles.")];
    /// <summary>
    /// Keys are exact button captions, compared ordinally and case-sensitively. That is why
    /// "Acomodar mesas" and "Acomodar mesas →" each need their own entry with the same text.
    /// </summary>
    private static readonly Dictionary<string,string> HelpTexts=new()
    {
        ["Agregar un lugar"]="Agrega un espacio al diseño; no abre una mesa en la sala.",["Empezar un diseño vacío"]="Vacía el editor para diseñar una distribución nueva.",["Guardar perfil principal"]="Guarda este diseño como tu perfil principal y lo deja elegido para crear subperfiles.",["Guardar subperfil"]="Guarda el diseño del editor dentro del perfil principal para las cantidades indicadas.",["Abrir editor del subperfil"]="Prepará otro diseño y después volvé al paso 3 para guardarlo.",
        ["Acomodar mesas"]="Ordena las mesas seleccionadas con el perfil y los monitores elegidos.",["Acomodar mesas →"]="Ordena las mesas seleccionadas con el perfil y los monitores elegidos.",["Fijar"]="Conserva el lugar de esta mesa durante los reacomodos automáticos. Volvé a pulsar para liberarla.",["Destacar"]="Da más espacio a esta mesa dentro de la distribución automática.",["Captura"]="Guarda una imagen de esta mesa en tu carpeta de capturas.",["Mostrar Mesa"]="Envía esta mesa a la fuente configurada en OBS, sin cambiar de escena.",["Mostrar"]="Restaura este lobby si está minimizado y lo trae al frente.",["Seleccionar todas"]="Marca todas las mesas detectadas; los lobbys y chats quedan fuera.",["Seleccionar visibles"]="Marca los lobbys que coinciden con los filtros de sala y tipo.",["Quitar selección"]="Desmarca los lobbys visibles sin cerrar sus ventanas.",["Organizar lobbys →"]="Distribuye los lobbys seleccionados en la pantalla elegida.",["Deshacer lobbys"]="Devuelve los lobbys a las posiciones anteriores al último acomodo.",
        ["Actualizar mesas"]="Busca las mesas abiertas y actualiza el listado.",["↻ Actualizar"]="Vuelve a buscar las ventanas abiertas de las salas compatibles.",["Deshacer"]="Recupera el acomodo anterior y pausa el acomodo automático.",
        ["Guardar preferencias"]="Guarda tus opciones para la próxima vez que abras Órbita.",["Guardar perfil"]="Guarda el diseño y sus preferencias con el nombre indicado.",["Cargar perfil"]="Carga las posiciones y opciones del perfil elegido.",["Guardar setup como perfil"]="Guarda los lugares del editor para ocuparlos en su orden al abrir mesas.",
        ["Aplicar a mesas"]="Usa el diseño del editor para acomodar las mesas seleccionadas.",["Agregar mesa"]="Agrega un lugar al setup. No abre una mesa en la sala.",["Quitar seleccionada"]="Elimina del setup el lugar seleccionado.",["Nuevo setup"]="Vacía el editor para diseñar una nueva distribución.",["Desde mesas actuales"]="Copia las posiciones de tus mesas al editor de distribución.",["Crear cuadrícula"]="Crea los lugares indicados en filas y columnas, respetando el espacio disponible.",["Ajustar filas"]="Ajusta las filas del diseño para evitar superposiciones.",["Actualizar lugar"]="Aplica los valores de posición y tamaño al lugar seleccionado.",["Prioridad anterior"]="Adelanta este lugar en el orden de asignación de las mesas.",["Prioridad siguiente"]="Atrasa este lugar en el orden de asignación de las mesas.",
        ["Guardar atajos"]="Activa y guarda las combinaciones elegidas. Avisa si alguna está ocupada.",["Restaurar predeterminados"]="Carga las combinaciones originales; pulsá Guardar atajos para aplicarlas.",["Exportar configuración"]="Guarda perfiles, preferencias y atajos en un archivo de respaldo.",["Importar configuración"]="Recupera perfiles, preferencias y atajos desde un respaldo.",
        ["Iniciar sesión"]="Empieza a registrar el tiempo y la actividad de una nueva sesión.",["Pausar"]="Pausa el contador del tiempo jugado.",["Finalizar"]="Cierra y guarda la sesión actual para consultar su resumen.",["Crear aviso"]="Guarda el recordatorio para que avise al cumplirse el tiempo indicado.",["Dictar aviso"]="Escucha el tiempo y el motivo durante hasta 12 segundos. Revisá y confirmá para crear el aviso.",["Cancelar escucha"]="Detiene el micrófono de la orden de voz actual.",
        ["Mis mesas"]="Seleccioná, fijá, capturá y acomodá tus mesas abiertas.",["Mi sesión"]="Consultá tu actividad, registrá saldos y creá recordatorios.",["Lobbys"]="Organizá por separado los lobbys de salas y torneos.",["Para estudiar"]="Revisá tus capturas, notas y etiquetas de estudio.",["Preferencias"]="Configurá pantallas, perfiles, atajos y conexiones."
    };
    /// <summary>
    /// Reuses the button hand text and only swaps names. Seat 1 becomes D, and Hero moves to seat
    /// 3, the big-blind seat. The replacement order matters, because "Seat 1: Hero (1000" must be
    /// renamed before seat 3 becomes Hero. The search strings must match Hand's text
    /// exactly, or the swap silently does nothing.
    /// </summary>
    internal static string BigBlindHand(string pre,string post="")=>Hand(pre,post).Replace("Seat 1: Hero (1000","Seat 1: D (1000").Replace("Seat 3: B (1000","Seat 3: Hero (1000").Replace("B: posts big blind","Hero: posts big blind");
    /// <summary>
    /// Builds a 4-max tournament hand: Hero on seat 1 is the button, A posts 5 and B posts 10, and
    /// Hero holds As Ad. pre and post each sit on their own line after the deal, so an empty post
    /// still leaves a blank line before the summary.
    /// </summary>
    internal static string Hand(string pre,string post="",string summary="")=>"Poker Hand #TEST: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:50:09\nTable '1' 4-max Seat #1 is the button\nSeat 1: Hero (1000 in chips)\nSeat 2: A (1000 in chips)\nSeat 3: B (1000 in chips)\nSeat 4: C (1000 in chips)\nA: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [As Ad]\n"+pre+"\n"+post+"\n*** SUMMARY ***\n"+summary;
    /// <summary>
    /// Same PNG capture as the self-check screenshots: layout is refreshed, then the window is
    /// rendered at its current size.
    /// </summary>
    private void CaptureWindow(string name){UpdateLayout();var image=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);image.Render(this);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));using var output=File.Create(Path.Combine(AppContext.BaseDirectory,name+".png"));encoder.Save(output);}
    /// <summary>
    /// Currency comes first, then two decimals in es-AR style, e.g. Money(1234.5m,"$") gives
    /// "$1.234,50".
    /// </summary>
    string Money(decimal n,string currency)=>currency+n.ToString("N2",CultureInfo.GetCultureInfo("es-AR"));
    /// <summary>
    /// Adds a heading and an empty card panel to the history content, returning the panel so
    /// callers can add cards to it.
    /// </summary>
    private void AddCardGroup(string title,out WrapPanel cards)
    {
        historyContent.Children.Add(Text(title,19,"#E6DCF7",true));
        // A local copy is needed because the out parameter cannot be used inside the lambda below.
        var groupCards=cards=new WrapPanel{Margin=new Thickness(0,14,0,20)};
        // Fits one column per 245 px, at least one, then sizes each card to fill, never below 210.
        // A 760 px panel gives 3 columns of about 241 px. Cards added later keep their 260 px
        // width until the next resize.
        groupCards.SizeChanged+=(_,_)=>{int columns=Math.Max(1,(int)(groupCards.ActualWidth/245));foreach(var card in groupCards.Children.OfType<Border>())card.Width=Math.Max(210,groupCards.ActualWidth/columns-12);};
        historyContent.Children.Add(groupCards);
    }
    /// <summary>
    /// Builds one summary card: an accent dot with the label, the value in large accent text, then
    /// the note.
    /// </summary>
    private void AddCard(WrapPanel cards,string label,string value,string? note=null,string accent="#AF8AFF")
    {
        var body=new StackPanel();var top=new DockPanel();
        top.Children.Add(new Border{Width=7,Height=7,CornerRadius=new CornerRadius(4),Background=B(accent),Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center});top.Children.Add(Text(label,10,"#ADA7BF",true));body.Children.Add(top);
        var amount=Text(value,29,accent,true);amount.Margin=new Thickness(0,14,0,8);body.Children.Add(amount);
        // A missing note becomes a single space, so the note line still takes height and cards
        // keep matching layouts.
        body.Children.Add(new TextBlock{Text=note??" ",TextWrapping=TextWrapping.Wrap,Foreground=B("#A49CB7"),FontSize=11});
        var gradient=new LinearGradientBrush();gradient.StartPoint=new Point(0,0);gradient.EndPoint=new Point(1,1);gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#242033"),0));gradient.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#191C29"),1));
        var card=new Border{Child=body,Width=260,MinHeight=143,Padding=new Thickness(20),Margin=new Thickness(0,0,12,12),CornerRadius=new CornerRadius(16),Background=gradient,BorderBrush=B("#3C334F"),BorderThickness=new Thickness(1)};
        cards.Children.Add(card);
    }
    /// <summary>
    /// Depth-first search below parent, not including parent. Children are visited from last index
    /// to first, each yielded before its own descendants.
    /// </summary>
    internal static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T:DependencyObject
    {
        for(int i=VisualTreeHelper.GetChildrenCount(parent)-1;i>=0;i--)
        {
            var child=VisualTreeHelper.GetChild(parent,i);
            if(child is T typed)yield return typed;
            foreach(var descendant in FindVisualChildren<T>(child))yield return descendant;
        }
    }
    /// <summary>
    /// Unlike FindVisualChildren, this yields the starting node itself, then its descendants in
    /// forward index order; null yields nothing.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualDescendants(DependencyObject value)
    {
        if(value==null)yield break;
        yield return value;
        // GetChildrenCount throws InvalidOperationException for objects that are not visuals; such
        // nodes are treated as leaves with zero children.
        int count=0;try{count=VisualTreeHelper.GetChildrenCount(value);}catch(InvalidOperationException){}
        for(int i=0;i<count;i++)foreach(var child in VisualDescendants(VisualTreeHelper.GetChild(value,i)))yield return child;
    }
}
