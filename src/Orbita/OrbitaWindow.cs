/*
 * Holds the instance state of the main WPF window as fields. This covers controls built in code
 * with fixed sizes, ranges and labels; flags, sentinel timestamps and string keys for each feature
 * area; dispatcher timers; a XAML style dictionary; two Spanish explanatory texts; and user32
 * imports for window placement, hotkeys, display affinity and monitor bounds. Field initializers
 * run when the window is constructed, before any constructor body, so every control declared here
 * exists before any method places it in the visual tree. The readonly fields without initializers
 * can be assigned only in a constructor. Both System.Drawing and WPF namespaces are imported, so
 * several types below are qualified or aliased to pick the WPF one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text;
using System.Text.Json;
using System.Net.WebSockets;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OrbitaSchedule;
using Forms = System.Windows.Forms;
using Shapes = System.Windows.Shapes;
using Image = System.Windows.Controls.Image;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// The selected broadcast provider, held as a plain string that starts as "OBS Studio" until
    /// something assigns another value.
    /// </summary>
    private string broadcastProvider="OBS Studio";
    /// <summary>
    /// Minimum width of 260 and left alignment, so the box grows with its longest item but never
    /// shrinks below that width.
    /// </summary>
    private readonly ComboBox broadcastChoice=new(){MinWidth=260,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,8,0,16)};
    /// <summary>
    /// Two TextBlocks in one statement: the guide text wraps, and the secret label keeps default
    /// settings.
    /// </summary>
    private readonly TextBlock broadcastGuide=new(){TextWrapping=TextWrapping.Wrap},broadcastSecretLabel=new();
    /// <summary>
    /// The label text is set once here at construction, with an 8-pixel bottom margin separating it
    /// from the help text that follows.
    /// </summary>
    private readonly CheckBox streamlabsModernCapture=new(){Content="Captura moderna de Windows (excluye la botonera)",Margin=new(0,0,0,8)};
    /// <summary>
    /// Wrapped 11-point help text under the capture checkbox, with a 14-pixel gap below it.
    /// </summary>
    private readonly TextBlock streamlabsCaptureHelp=new(){TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new(0,0,0,14)};
    /// <summary>
    /// The only setting here is a bottom margin; the checkbox is given no content in this
    /// declaration.
    /// </summary>
    private readonly CheckBox broadcastKeepSize=new(){Margin=new(0,0,0,10)};
    /// <summary>
    /// A WrapPanel, so action buttons flow onto a new row when the available width runs out instead
    /// of being clipped.
    /// </summary>
    private readonly WrapPanel broadcastActions=new(){Margin=new(0,0,0,16)};
    /// <summary>
    /// Starts false, like every bool field without an initializer.
    /// </summary>
    private bool broadcastLoading;
    private readonly TextBlock broadcastStateTitle=new(){FontSize=15,FontWeight=FontWeights.SemiBold};
    /// <summary>
    /// Rounded card with a 1-pixel border; no brush is set here, so the border stays invisible
    /// until a BorderBrush is assigned.
    /// </summary>
    private readonly Border broadcastStateCard=new(){Padding=new(14),CornerRadius=new(12),BorderThickness=new(1),Margin=new(0,12,0,16)};
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool broadcastSourcesPending;
    /// <summary>
    /// One CaptureBadge per 64-bit key. The indexer overwrites an existing key, while Add throws on
    /// a duplicate.
    /// </summary>
    private readonly Dictionary<long,CaptureBadge> captureButtons=new();
    /// <summary>
    /// Two fields on one line. The slider runs from 20 to 100 and starts at 100, the top of its
    /// range. Its width is capped at 420 pixels.
    /// </summary>
    private readonly Slider tableBarOpacity=new(){Minimum=20,Maximum=100,Value=100,MaxWidth=420,HorizontalAlignment=HorizontalAlignment.Left};private readonly TextBlock tableBarOpacityLabel=new(){Foreground=B("#A99DB7")};
    /// <summary>
    /// Nullable so that "no preview value" can be told apart from any real opacity. Stays null
    /// until assigned.
    /// </summary>
    private double? tableBarPreviewOpacity;
    /// <summary>
    /// Receives a lambda rather than a value, so AppDir is read each time the delegate is invoked,
    /// not once when this field is built.
    /// </summary>
    private readonly CoinCaptureTitles coinCaptureTitles=new(()=>AppDir);
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool backupBusy;
    /// <summary>
    /// Text boxes keyed by an integer id. An id added twice with Add throws; assigning through the
    /// indexer replaces the box.
    /// </summary>
    private readonly Dictionary<int,TextBox> shortcutInputs=new();
    /// <summary>
    /// Starts from ShortcutRules.Defaults().
    /// </summary>
    private Dictionary<int,ShortcutBinding> registeredShortcuts=ShortcutRules.Defaults();
    /// <summary>
    /// Also starts from ShortcutRules.Defaults(), through a second, separate call to Defaults.
    /// </summary>
    private Dictionary<int,ShortcutBinding> draftShortcuts=ShortcutRules.Defaults();
    /// <summary>
    /// Empty rather than null, so comparing or concatenating it needs no null check.
    /// </summary>
    private string shortcutSignature="";
    private bool capturingShortcut;
    /// <summary>
    /// Three plain TextBlocks declared in one statement.
    /// </summary>
    private readonly TextBlock arrangeShortcutLabel=new(),profilesShortcutLabel=new(),dashboardShortcutLabel=new();
    /// <summary>
    /// Null until a grid is assigned.
    /// </summary>
    private Grid? dashboardGrid;
    private readonly Border distributionPanel=new();
    /// <summary>
    /// Horizontal, so children line up left to right instead of stacking.
    /// </summary>
    private readonly StackPanel displayDiagram=new(){Orientation=Orientation.Horizontal};
    /// <summary>
    /// The clock text plus two nullable buttons, which stay null until created.
    /// </summary>
    private readonly TextBlock dashboardClock=new();private Button? preserveButton,reflowButton;
    /// <summary>
    /// Starts empty, like the other key strings here, so it can be compared without a null check.
    /// </summary>
    private string diagramKey="";
    private readonly CheckBox dashboardSizeLock=new(){Content="Bloquear tamaño de mesas"};
    /// <summary>
    /// Two StackPanels in one statement.
    /// </summary>
    private readonly StackPanel layoutHealthRows=new(),profileOverview=new();
    private Border? layoutHealthBox;
    /// <summary>
    /// Two keys that both start as empty strings.
    /// </summary>
    private string layoutHealthKey="",profileOverviewKey="";
    /// <summary>
    /// Vertical StackPanel, the default orientation.
    /// </summary>
    private readonly StackPanel sessionCountRows=new();
    private readonly TextBlock sessionCountSummary=new();
    private readonly Border sessionCountBox=new();
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string sessionCountKey="";
    /// <summary>
    /// Null until a floating window is assigned.
    /// </summary>
    private Window? floatingProfiles;
    /// <summary>
    /// Two panels in one statement.
    /// </summary>
    private readonly StackPanel floatingProfileRows=new(),floatingSubRows=new();
    private readonly CheckBox floatingProfilesEnabled=new(){Content="Mostrar la botonera flotante de distribuciones"};
    /// <summary>
    /// Snaps to ticks every 5 units between 30 and 100, so only 15 values are possible. Dragging to
    /// 47 lands on 45, and dragging to 48 lands on 50. The fixed width is 240 pixels.
    /// </summary>
    private readonly Slider floatingOpacity=new(){Minimum=30,Maximum=100,Value=100,Width=240,IsSnapToTickEnabled=true,TickFrequency=5};
    private readonly TextBlock floatingOpacityLabel=new();
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string floatingProfileKey="";
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool floatingSync;
    /// <summary>
    /// Zero until assigned.
    /// </summary>
    private long floatingProfilePending;
    /// <summary>
    /// default(DateTime), which is DateTime.MinValue, so any current time compares as later.
    /// </summary>
    private DateTime floatingEnabledUntil;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool floatingWanted;
    /// <summary>
    /// The checkbox label is fixed here, with a 14-pixel gap below it.
    /// </summary>
    private readonly CheckBox mosaicFocus=new(){Content="Principal grande y miniaturas",Margin=new(0,0,0,14)};
    /// <summary>
    /// Four TextBlocks in one statement.
    /// </summary>
    private readonly TextBlock startTitle=new(),startHint=new(),guideTitle=new(),guideHint=new();
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? startButton;
    private Border? guideBox;
    /// <summary>
    /// Null until a TabControl is assigned.
    /// </summary>
    private TabControl? profilePages;
    /// <summary>
    /// Both false initially.
    /// </summary>
    private bool guiding,advancedVisible;
    /// <summary>
    /// Zero until advanced.
    /// </summary>
    private int guideStep;
    private Expander? sharkAdvanced;
    private CheckBox? advancedChoice;
    /// <summary>
    /// Collapsed, so until its Visibility changes the grid takes no layout space and does not
    /// render.
    /// </summary>
    private readonly Grid handsPanel=new(){Visibility=Visibility.Collapsed};
    private Button? handsNav;
    /// <summary>
    /// An empty book is created at construction; the field is not readonly, so it can be replaced
    /// later.
    /// </summary>
    private HandAnalysisBook handsBook=new();
    /// <summary>
    /// Three flags, all false at start.
    /// </summary>
    private bool handsFailed,handsBusy,handsSync;
    /// <summary>
    /// Two date pickers whose SelectedDate starts null.
    /// </summary>
    private readonly DatePicker handsFrom=new(),handsTo=new();
    // Plain strings, because HandSelection compares SelectedItem with the hand's room and position.
    private readonly ComboBox handsRoom=new(){MinWidth=150,ItemsSource=new[]{"Todas las salas","GG","CoinPoker"},SelectedIndex=0},handsPosition=new(){MinWidth=110,ItemsSource=new[]{"Todas","EP","MP","HJ","CO","BTN","SB","BB"},SelectedIndex=0},handsDepth=new(){MinWidth=150,ItemsSource=new[]{"Todos los stacks","Hasta 15 BB","15 a 30 BB","30 a 60 BB","Más de 60 BB"},SelectedIndex=0};
    /// <summary>
    /// Vertical container for the hands content.
    /// </summary>
    private readonly StackPanel handsContent=new();
    /// <summary>
    /// Wrapped message with a 10-pixel top margin and a 14-pixel bottom margin.
    /// </summary>
    private readonly TextBlock handsMessage=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#C5BDD4"),Margin=new Thickness(0,10,0,14)};
    /// <summary>
    /// Empty list; the field is not readonly, so it can be swapped for a new list.
    /// </summary>
    private List<HandAnalysisRecord> currentHands=new();
    /// <summary>
    /// A verbatim literal, so its line breaks stay in the text and the blank lines split it into
    /// paragraphs. Each paragraph defines one group of figures, for example a percentage as cases
    /// over opportunities, with an em dash where there are no opportunities.
    /// </summary>
    private const string HandsCriteria=
@"Versión inicial · Historiales de torneos GG y CoinPoker, Hold’em No Limit. Omaha, AoF, straddles, múltiples boards y manos incompletas no se mezclan. Se descartan al importar, sin guardarlas ni contarlas. Subidas incompletas preflop: solo VPIP/PFR; se excluyen de métricas avanzadas para no interpretar erróneamente la reapertura de la acción. No es una réplica certificada de otro tracker.

Cada porcentaje = casos / oportunidades. — significa que no hay oportunidades, nunca 0%. Pulsá una fila para revisar las manos y su texto original. Los archivos se procesan y guardan localmente, comprimidos. Sala + ID evita duplicados. Un mismo ID con texto distinto conserva el anterior y genera aviso.

VPIP: mano con call o raise voluntario preflop / manos con cartas de Hero. PFR: al menos un raise preflop / esas mismas manos. No cuentan ciegas ni antes como inversión voluntaria. Un all-in forzado no cuenta como acción voluntaria.

RFI: raise cuando llega la primera decisión de Hero sin limpers ni raises / esas oportunidades. 3bet: raise al enfrentar una única subida / oportunidades en las que Hero tiene fichas para una subida completa. Sin all-in previo excluye oportunidades con all-in declarado anterior, no es una recomendación estratégica. 4bet: raise al enfrentar una apertura y una resubida, incluyendo 4bet en frío / oportunidades con fichas para una subida completa. Fold vs 3bet: fold del abridor ante la resubida / decisiones del abridor frente a ella. Squeeze: 3bet tras una apertura y al menos un call / oportunidades con fichas para una subida completa. Cold Call: call en la primera decisión frente a una apertura, sin inversión voluntaria anterior (incluye las ciegas). BB Fold vs Steal: fold desde BB ante apertura de CO/BTN/SB, sin limpers previos ni callers intermedios.

Posiciones según asientos y ciegas reales. Desde el final: BTN, CO, HJ; MP en mesas de 7+ jugadores y el resto EP. Heads-up: botón se agrupa en SB. Stack = fichas iniciales / BB nominal. No se mezcla el historial de rivales anonimizados.

Cbet flop: apuesta del último agresor preflop, sin apuestas anteriores en esa calle y con rival que puede responder. Cbet turn/river exige haber continuado apostando la calle anterior. Una donk anterior impide esa oportunidad. Fold vs cbet: fold en la primera respuesta frente a esa apuesta, sin subida intermedia. HU = dos jugadores no foldeados al inicio de la calle; IP/OOP = última posición postflop o anterior, entre los jugadores presentes al inicio de la calle. Los rivales all-in no generan oportunidades de apostar si ninguno puede responder.

Donk: primera apuesta antes de que actúe el agresor de la calle anterior, que sigue en la mano y puede responder. Bet vs Missed: primera apuesta después de que ese agresor pasó en la misma calle. XR: tras pasar, subir en la primera respuesta ante una apuesta. Se separa si Hero era o no el agresor preflop. Raise IP: subir al responder a una apuesta estando IP. Skipped Cbet → Fold / XR: agresor preflop pasa y después foldea/sube frente a la primera apuesta. River Bet: apostar en la primera oportunidad sin apuesta anterior. Won at Showdown: ganó alguna parte del pozo / showdowns de Hero con al menos dos jugadores que muestran cartas; un pozo sin oposición no cuenta como showdown. Los empates cobrados cuentan como ganar parte del pozo.

Resultados en BB: aportes y devoluciones se reconcilian contra el pozo. BB/100 = neto en BB / manos × 100. All-in EV ajusta pozos conocidos sin decisiones posteriores al all-in; preflop usa 50.000 simulaciones reproducibles, flop/turn enumera runouts. Pozos sin ajuste conservan el resultado real y se informa cobertura. No es EV de cada decisión, en dinero ni por ICM.

Las definiciones se explicitan porque los trackers pueden usar oportunidades distintas. Revisá los casos con pocas oportunidades: la muestra se informa, sin asignar colores de bueno/malo. No se infiere e-Fold ni otros indicadores sin una definición acordada.";
    /// <summary>
    /// Zero, the first tab index.
    /// </summary>
    private int handsTabIndex;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string currentHandsImageFilters="";
    /// <summary>
    /// Case-insensitive keys, so "GG" and "gg" refer to the same entry.
    /// </summary>
    private readonly Dictionary<string,string> heroNicks=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hero observations keyed by a 64-bit value.
    /// </summary>
    private readonly Dictionary<long,HeroObservation> heroSeats=new();
    /// <summary>
    /// Case-insensitive like heroNicks, so a lookup with the same text in other casing finds the
    /// same TextBox.
    /// </summary>
    private readonly Dictionary<string,TextBox> heroInputs=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool heroDetectionActive;
    /// <summary>
    /// nextHeroRead starts at MinValue, so the first comparison with the current time already finds
    /// it passed. heroFeedback is declared nullable but is created at once.
    /// </summary>
    private DateTime nextHeroRead=DateTime.MinValue;private TextBlock? heroFeedback=new();
    /// <summary>
    /// Wrapped text, so long feedback messages fold onto more lines.
    /// </summary>
    private readonly TextBlock profileSaveFeedback=new(){TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Declared nullable, yet both start as empty strings rather than null.
    /// </summary>
    private string? pendingProfileSave="",pendingProfileName="";
    /// <summary>
    /// Fixed at 230 pixels tall. ClipToBounds hides any child drawn outside the canvas area.
    /// </summary>
    private readonly Canvas layoutCanvas=new(){Height=230,ClipToBounds=true};
    /// <summary>
    /// The checkbox label is fixed at construction.
    /// </summary>
    private readonly CheckBox graphicEnabled=new(){Content="Usar este diseño al acomodar"};
    /// <summary>
    /// Mutable list of slots; the list instance itself never changes, since the field is readonly.
    /// </summary>
    private readonly List<LayoutSlot> draftSlots=new();
    /// <summary>
    /// Empty combo box for screens.
    /// </summary>
    private readonly ComboBox layoutScreen=new();
    /// <summary>
    /// Fixed width of 260 pixels.
    /// </summary>
    private readonly TextBox layoutName=new(){Width=260};
    /// <summary>
    /// Zero initially.
    /// </summary>
    private int selectedSlot;
    /// <summary>
    /// Empty combo box for rooms.
    /// </summary>
    private readonly ComboBox layoutRoom=new();
    /// <summary>
    /// Two TextBoxes in one statement.
    /// </summary>
    private readonly TextBox layoutColumns=new(),layoutCount=new();
    /// <summary>
    /// WPF Rect values keyed by name, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string,Rect> screenRects=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A list of windows plus a separate nullable window, declared on one line.
    /// </summary>
    private readonly List<Window> trialWindows=new();private Window? trialControl;
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid lobbyPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? lobbyNav;
    private readonly StackPanel lobbyRows=new();
    private readonly TextBlock lobbyCount=new();
    /// <summary>
    /// Three combo boxes declared together.
    /// </summary>
    private readonly ComboBox lobbyScreen=new(),lobbyLayout=new(),lobbyRoom=new();
    /// <summary>
    /// An empty TabControl; the implicit TabControl style in Styles applies once that dictionary is
    /// in scope.
    /// </summary>
    private readonly TabControl lobbySections=new();
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string lobbyKey="";
    /// <summary>
    /// The checkbox label is fixed here.
    /// </summary>
    private readonly CheckBox lobbySelectNewChoice=new(){Content="Seleccionar los lobbys nuevos"};
    /// <summary>
    /// Only the header is set; IsExpanded defaults to false, so the content starts hidden.
    /// </summary>
    private readonly Expander lobbyConfiguration=new(){Header="Configuración de lobbys"};
    /// <summary>
    /// Three states: null until assigned, then true or false.
    /// </summary>
    private bool? lobbyCompact;
    /// <summary>
    /// Empty combo box.
    /// </summary>
    private readonly ComboBox lobbyProfileChoice=new();
    /// <summary>
    /// The checkbox label is fixed here.
    /// </summary>
    private readonly CheckBox lobbyAutomaticChoice=new(){Content="Organizar los lobbys automáticamente"};
    /// <summary>
    /// Vertical container for the lobby design tools.
    /// </summary>
    private readonly StackPanel lobbyDesignTools=new();
    /// <summary>
    /// Flows its children onto new rows as width runs out.
    /// </summary>
    private readonly WrapPanel lobbySizing=new();
    /// <summary>
    /// Four TextBoxes with no width set, so the implicit TextBox style's MinWidth of 70 applies.
    /// </summary>
    private readonly TextBox lobbyWidth=new(),lobbyHeight=new(),lobbyColumns=new(),lobbyGap=new();
    /// <summary>
    /// A list rather than a set, so it keeps the insertion order and can hold repeated values.
    /// </summary>
    private readonly List<long> lobbyOrder=new();
    /// <summary>
    /// Weak tables: an entry does not keep its DependencyObject key alive, and it disappears once
    /// that object is collected. Text and tooltips get separate tables, so one element can carry an
    /// entry in each.
    /// </summary>
    private readonly ConditionalWeakTable<DependencyObject,TranslatedText> translatedTexts=new();private readonly ConditionalWeakTable<DependencyObject,TranslatedText> translatedTips=new();
    /// <summary>
    /// Ordinal, so the comparison is case-sensitive. Adding a string that is already present
    /// returns false and leaves the set unchanged.
    /// </summary>
    private readonly HashSet<string> missingTranslations=new(StringComparer.Ordinal);
    /// <summary>
    /// At least 220 pixels wide and left-aligned.
    /// </summary>
    private readonly ComboBox languageChoice=new(){MinWidth=220,HorizontalAlignment=HorizontalAlignment.Left};
    /// <summary>
    /// default(DateTime), so any current time is already past it.
    /// </summary>
    private DateTime nextIdleTranslation;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string lastPresentationLanguage="";
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? manualNav;
    /// <summary>
    /// Three page header TextBlocks declared together.
    /// </summary>
    private readonly TextBlock pageTitle=new(),pageSubtitle=new(),pageEyebrow=new();
    /// <summary>
    /// Three metric TextBlocks declared together.
    /// </summary>
    private readonly TextBlock detectedMetric=new(),selectedMetric=new(),roomsMetric=new();
    /// <summary>
    /// Empty combo box.
    /// </summary>
    private readonly ComboBox quickProfiles=new();
    private readonly TextBlock profilePlaceholder=new();
    /// <summary>
    /// An empty grid.
    /// </summary>
    private readonly Grid emptyState=new();
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private TabControl? settingsTabs;
    /// <summary>
    /// Rectangle here resolves to System.Drawing.Rectangle, a struct, because System.Windows.Shapes
    /// is reachable only through the Shapes alias. The ? therefore makes it a nullable value type.
    /// </summary>
    private Rectangle? obsLiveRect;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Window? obsLiveFrame;
    /// <summary>
    /// Zero until assigned.
    /// </summary>
    private long obsFrameTable;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private TextBlock? obsLiveLabel;
    /// <summary>
    /// Only a bottom margin is set; there is no content in this declaration.
    /// </summary>
    private readonly CheckBox obsRemember=new(){Margin=new(0,0,0,8)};
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool obsCredentialSync;
    /// <summary>
    /// Null until a connection object is assigned.
    /// </summary>
    private ObsConnection? obs;
    private ObsOptions obsOptions;
    /// <summary>
    /// Fixed width of 160 pixels.
    /// </summary>
    private readonly TextBox obsPort=new(){Width=160};
    /// <summary>
    /// A PasswordBox keeps its text in the Password property, which WPF does not expose for data
    /// binding.
    /// </summary>
    private readonly PasswordBox obsPassword=new(){Width=320};
    /// <summary>
    /// At least 260 pixels wide.
    /// </summary>
    private readonly ComboBox obsSource=new(){MinWidth=260};
    /// <summary>
    /// Wrapped, so long status text folds onto more lines.
    /// </summary>
    private readonly TextBlock obsStatus=new(){TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Ticks every 2 seconds on the UI dispatcher, so Tick handlers may touch controls directly. A
    /// DispatcherTimer does nothing until Start is called.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer obsTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Both false initially.
    /// </summary>
    private bool obsBusy,obsSync;
    /// <summary>
    /// Two 64-bit values, zero until assigned.
    /// </summary>
    private long obsShown,obsAssigned;
    /// <summary>
    /// uint, matching the out parameter of GetWindowThreadProcessId declared at the end of this
    /// file.
    /// </summary>
    private uint obsAssignedPid;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string obsAssignedWindow="";
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string obsWindow="";
    /// <summary>
    /// Null until a process is assigned.
    /// </summary>
    private Process? sharedOcr;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string sharedOcrScript="";
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid overlayGalleryPanel=new(){Visibility=Visibility.Collapsed};
    private Button? overlayGalleryNav;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool overlayGalleryBuilt;
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private PerformanceOptions performanceOptions=new();
    private Expander? potAdvanced;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool potEnabled;
    private Window? potWindow;
    private TextBlock? potText;
    /// <summary>
    /// Two 64-bit values, both zero at start.
    /// </summary>
    private long potHandle,potFocused;
    /// <summary>
    /// MinValue, so any real timestamp counts as newer.
    /// </summary>
    private DateTime potUpdated=DateTime.MinValue;
    /// <summary>
    /// NaN compares false with every number, including itself, so a NaN anchor can be recognised
    /// only through double.IsNaN.
    /// </summary>
    private double potAnchorX=double.NaN,potAnchorY=double.NaN;
    /// <summary>
    /// Declared nullable, yet created at once.
    /// </summary>
    private TextBlock? potStatus=new();
    private Button? subStartButton;
    private readonly TextBlock subIntroParent=new();
    /// <summary>
    /// Three nullable strings that all start as empty strings rather than null.
    /// </summary>
    private string? pendingProfileDelete="",deletingProfile="",deletingSubprofile="";
    /// <summary>
    /// root takes the static AppDir when the window is built. channel has no initializer; being
    /// readonly, it can be assigned only in a constructor.
    /// </summary>
    private readonly string root=AppDir,channel;
    /// <summary>
    /// Readonly with no initializer, so only a constructor can set it.
    /// </summary>
    private readonly Process engine;
    // Polls state.json at the pace the bridge writes it (its loop sleeps 250 ms).
    private readonly System.Windows.Threading.DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(250)};
    /// <summary>
    /// Qualified through the Forms alias. WinForms is not imported as a namespace, so its ComboBox,
    /// CheckBox and similar types cannot clash with the WPF ones used everywhere else here.
    /// </summary>
    private readonly Forms.NotifyIcon tray;
    /// <summary>
    /// Mutable list; the list instance itself never changes.
    /// </summary>
    private readonly List<Preview> previews=new();
    /// <summary>
    /// Cards flow left to right and wrap to new rows.
    /// </summary>
    private readonly WrapPanel cards=new();
    private readonly ScrollViewer scroll=new();
    /// <summary>
    /// Four TextBlocks declared together.
    /// </summary>
    private readonly TextBlock counter=new(),status=new(),empty=new(),screenSummary=new();
    /// <summary>
    /// No label set here.
    /// </summary>
    private readonly CheckBox automatic=new();
    /// <summary>
    /// Two combo boxes declared together.
    /// </summary>
    private readonly ComboBox monitor=new(),profiles=new();
    /// <summary>
    /// The checkbox label is fixed here, with a 10-pixel bottom margin.
    /// </summary>
    private readonly CheckBox clickProtection=new(){Content="Proteger de clics accidentales las mesas recién movidas",Margin=new Thickness(0,0,0,10)};
    /// <summary>
    /// Two top-level grids declared together.
    /// </summary>
    private readonly Grid session=new(),settings=new();
    private readonly StackPanel monitorChecks=new();
    /// <summary>
    /// The checkbox label is fixed here.
    /// </summary>
    private readonly CheckBox full=new(){Content="Usar también el espacio de la barra de tareas"};
    /// <summary>
    /// Three TextBoxes declared together.
    /// </summary>
    private readonly TextBox columns=new(),percent=new(),profileName=new();
    /// <summary>
    /// Mutable list of checkboxes.
    /// </summary>
    private readonly List<CheckBox> screenChecks=new();
    /// <summary>
    /// MinValue, so any real write time compares as later.
    /// </summary>
    private DateTime lastStateWrite=DateTime.MinValue;
    /// <summary>
    /// -1 lies outside the range of lengths, which start at zero, so it never matches a real
    /// length.
    /// </summary>
    private long lastStateLength=-1;
    /// <summary>
    /// Empty string rather than null, although the type is nullable.
    /// </summary>
    private string? activeProfile="";
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool startupProfileSynced;
    /// <summary>
    /// -1, which no revision counted up from zero can equal.
    /// </summary>
    private long lastProfileRevision=-1;
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private State state=new();
    /// <summary>
    /// Both false at start.
    /// </summary>
    private bool syncing,closing;
    /// <summary>
    /// Zero until incremented.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Three strings, all starting empty.
    /// </summary>
    private string topology="",monitorKey="",profileKey="";
    /// <summary>
    /// IntPtr.Zero until a handle is assigned.
    /// </summary>
    private IntPtr hwnd;
    /// <summary>
    /// Taken in UTC when the window is built, so subtracting it from a later UtcNow measures
    /// elapsed time without any shift from local time zone changes.
    /// </summary>
    private DateTime started=DateTime.UtcNow;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? sessionNav,settingsNav;
    /// <summary>
    /// Readonly with no initializer, so only a constructor can set it.
    /// </summary>
    private readonly string[] args;
    /// <summary>
    /// A raw string literal, so the XAML's double quotes need no escaping. Styles without x:Key
    /// apply to every control of that type in scope once the dictionary is merged; AutomaticToggle
    /// has a key, so it applies only where referenced. In the Button template, pressing moves Bg's
    /// margin from 0,0,0,2 to 0,2,0,0, so the face drops 2 pixels onto its shadow. A disabled
    /// button fades to 0.4 opacity. The TextBox host must keep the name PART_ContentHost for text
    /// editing to work.
    /// </summary>
    internal const string Styles="""
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
<Style TargetType="Button"><Setter Property="HorizontalContentAlignment" Value="Center"/><Setter Property="Cursor" Value="Hand"/><Setter Property="BorderThickness" Value="0"/><Setter Property="BorderBrush" Value="#51445F"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button"><Grid x:Name="Root"><Border x:Name="Shadow" CornerRadius="10" Background="#08090F" Opacity="0.65" Margin="0,3,0,0"/><Border x:Name="Bg" CornerRadius="10" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" Background="{TemplateBinding Background}" Margin="0,0,0,2"><Grid><Border CornerRadius="9" IsHitTestVisible="False"><Border.Background><LinearGradientBrush StartPoint="0,0" EndPoint="0,1"><GradientStop Color="#17FFFFFF" Offset="0"/><GradientStop Color="#02FFFFFF" Offset="0.45"/><GradientStop Color="#24000000" Offset="1"/></LinearGradientBrush></Border.Background></Border><Border x:Name="Highlight" CornerRadius="9" BorderBrush="#2DFFFFFF" BorderThickness="0,1,0,0" Margin="1" IsHitTestVisible="False"/><ContentPresenter Margin="{TemplateBinding Padding}" HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalAlignment="Center"/></Grid></Border></Grid><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Bg" Property="BorderBrush" Value="#B094EA"/><Setter TargetName="Highlight" Property="Opacity" Value="1"/></Trigger><Trigger Property="IsPressed" Value="True"><Setter TargetName="Bg" Property="Margin" Value="0,2,0,0"/><Setter TargetName="Shadow" Property="Opacity" Value="0.2"/><Setter TargetName="Highlight" Property="Opacity" Value="0.2"/></Trigger><Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Bg" Property="BorderBrush" Value="#D6B9FF"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter TargetName="Root" Property="Opacity" Value="0.4"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="ToolTip"><Setter Property="Background" Value="#242033"/><Setter Property="Foreground" Value="#F1EAFB"/><Setter Property="BorderBrush" Value="#8662CA"/><Setter Property="BorderThickness" Value="1"/><Setter Property="Padding" Value="14,10"/><Setter Property="MaxWidth" Value="340"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ToolTip"><Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="10" Padding="{TemplateBinding Padding}"><TextBlock Text="{TemplateBinding Content}" TextWrapping="Wrap" FontSize="12" Foreground="{TemplateBinding Foreground}"/></Border></ControlTemplate></Setter.Value></Setter></Style>
<Style x:Key="AutomaticToggle" TargetType="CheckBox"><Setter Property="Foreground" Value="#C5D1E4"/><Setter Property="Cursor" Value="Hand"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="CheckBox"><DockPanel><Border x:Name="Track" Width="32" Height="18" CornerRadius="9" Background="#3C475E" Margin="0,0,10,0"><Border x:Name="Knob" Width="12" Height="12" CornerRadius="6" Background="#D5DEEB" HorizontalAlignment="Left" Margin="3,0" VerticalAlignment="Center"/></Border><ContentPresenter VerticalAlignment="Center"/></DockPanel><ControlTemplate.Triggers><Trigger Property="IsChecked" Value="True"><Setter TargetName="Track" Property="Background" Value="#4FBBAA"/><Setter TargetName="Knob" Property="HorizontalAlignment" Value="Right"/><Setter TargetName="Knob" Property="Background" Value="#F0FFFA"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="CheckBox"><Setter Property="Foreground" Value="#EDEAF5"/><Setter Property="VerticalContentAlignment" Value="Center"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="CheckBox"><DockPanel><Border x:Name="Mark" Width="18" Height="18" CornerRadius="5" Background="#36303F" BorderBrush="#68577E" BorderThickness="1" Margin="0,0,8,0"><TextBlock x:Name="Tick" Text="✓" Visibility="Hidden" Foreground="White" FontSize="13" HorizontalAlignment="Center" VerticalAlignment="Center"/></Border><ContentPresenter VerticalAlignment="Center"/></DockPanel><ControlTemplate.Triggers><Trigger Property="IsChecked" Value="True"><Setter TargetName="Mark" Property="Background" Value="#7B4DF5"/><Setter TargetName="Tick" Property="Visibility" Value="Visible"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="ComboBox"><Setter Property="Foreground" Value="#EDEAF5"/><Setter Property="Background" Value="#1A2030"/><Setter Property="Padding" Value="12,10"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBox"><Grid><ToggleButton IsChecked="{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}" Focusable="False"><ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border ClipToBounds="True" CornerRadius="10" Background="#1A2030" BorderBrush="#42394F" BorderThickness="1"><DockPanel Margin="12,10"><TextBlock Text="⌄" Foreground="#B49CCC" DockPanel.Dock="Right" Margin="15,0,0,0"/><ContentPresenter TextElement.Foreground="#EDEAF5" Content="{Binding SelectionBoxItem,RelativeSource={RelativeSource AncestorType=ComboBox}}"/></DockPanel></Border></ControlTemplate></ToggleButton.Template></ToggleButton><Popup x:Name="PART_Popup" IsOpen="{TemplateBinding IsDropDownOpen}" Placement="Bottom" AllowsTransparency="True"><Border Background="#1A2030" CornerRadius="8" Padding="6" MinWidth="{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}"><ScrollViewer MaxHeight="260"><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="ComboBoxItem"><Setter Property="Foreground" Value="#EDEAF5"/><Setter Property="Padding" Value="10"/><Setter Property="Background" Value="#1A2030"/></Style>
<Style TargetType="DatePicker"><Setter Property="Height" Value="42"/><Setter Property="VerticalContentAlignment" Value="Center"/><Setter Property="Background" Value="#1A2030"/><Setter Property="Foreground" Value="#EDEAF5"/></Style>
<Style TargetType="TextBox"><Setter Property="Height" Value="42"/><Setter Property="VerticalContentAlignment" Value="Center"/><Setter Property="MinWidth" Value="70"/><Setter Property="Background" Value="#1A2030"/><Setter Property="Foreground" Value="#EDEAF5"/><Setter Property="CaretBrush" Value="White"/><Setter Property="BorderBrush" Value="#354057"/><Setter Property="Padding" Value="12,10"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="TextBox"><Border x:Name="Input" CornerRadius="9" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1"><ScrollViewer x:Name="PART_ContentHost"/></Border><ControlTemplate.Triggers><Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Input" Property="BorderBrush" Value="#AA8DF0"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="RadioButton"><Setter Property="Foreground" Value="#EDEAF5"/><Setter Property="Cursor" Value="Hand"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="RadioButton"><DockPanel><Border Width="18" Height="18" CornerRadius="9" Background="#1A2030" BorderBrush="#687692" BorderThickness="1" Margin="0,0,9,0"><Ellipse x:Name="Dot" Fill="#AA82FF" Width="8" Height="8" Visibility="Hidden"/></Border><ContentPresenter VerticalAlignment="Center"/></DockPanel><ControlTemplate.Triggers><Trigger Property="IsChecked" Value="True"><Setter TargetName="Dot" Property="Visibility" Value="Visible"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="Expander"><Setter Property="Foreground" Value="#CDBAE8"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Expander"><StackPanel><ToggleButton Content="{TemplateBinding Header}" Foreground="{TemplateBinding Foreground}" HorizontalContentAlignment="Left" IsChecked="{Binding IsExpanded,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}"><ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border Background="Transparent" Padding="0,6"><DockPanel><TextBlock x:Name="Arrow" Text="›" Foreground="#AF88F4" FontSize="18" Width="22" VerticalAlignment="Center"/><ContentPresenter VerticalAlignment="Center"/></DockPanel></Border><ControlTemplate.Triggers><Trigger Property="IsChecked" Value="True"><Setter TargetName="Arrow" Property="Text" Value="⌄"/></Trigger><Trigger Property="IsMouseOver" Value="True"><Setter Property="Foreground" Value="#F0E6FF"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter x:Name="ExpandedContent" ContentSource="Content" Visibility="Collapsed" Margin="0,12,0,0"/></StackPanel><ControlTemplate.Triggers><Trigger Property="IsExpanded" Value="True"><Setter TargetName="ExpandedContent" Property="Visibility" Value="Visible"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="TabControl"><Setter Property="Background" Value="Transparent"/><Setter Property="BorderThickness" Value="0"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="TabControl"><DockPanel><Border DockPanel.Dock="Top" BorderBrush="#30283F" BorderThickness="0,0,0,1" Padding="0,0,0,12"><TabPanel IsItemsHost="True" KeyboardNavigation.TabIndex="1"/></Border><ContentPresenter ContentSource="SelectedContent" Margin="0,22,0,0"/></DockPanel></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="TabItem"><Setter Property="Foreground" Value="#BEB1D1"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="TabItem"><Border x:Name="Tab" Background="#1B2130" CornerRadius="8" Margin="0,0,8,0" Padding="16,12"><ContentPresenter ContentSource="Header"/></Border><ControlTemplate.Triggers><Trigger Property="IsSelected" Value="True"><Setter TargetName="Tab" Property="Background" Value="#7451C7"/><Setter Property="Foreground" Value="White"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
<Style TargetType="ContextMenu"><Setter Property="Background" Value="#272230"/><Setter Property="Foreground" Value="#EFE9F8"/><Setter Property="BorderBrush" Value="#5A466E"/></Style>
<Style TargetType="ScrollBar"><Setter Property="Width" Value="10"/><Setter Property="Background" Value="Transparent"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ScrollBar"><Grid Background="Transparent"><Track x:Name="PART_Track" Orientation="{TemplateBinding Orientation}" Minimum="{TemplateBinding Minimum}" Maximum="{TemplateBinding Maximum}" Value="{TemplateBinding Value}" ViewportSize="{TemplateBinding ViewportSize}" IsDirectionReversed="True"><Track.DecreaseRepeatButton><RepeatButton Command="ScrollBar.PageUpCommand" Focusable="False"><RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType="Thumb"><Border CornerRadius="4" Margin="2,0" Background="#584566"/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command="ScrollBar.PageDownCommand" Focusable="False"><RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate></Setter.Value></Setter></Style>
</ResourceDictionary>
""";
    /// <summary>
    /// Vertical container for reminder rows.
    /// </summary>
    private readonly StackPanel reminderRows=new();
    /// <summary>
    /// Two TextBoxes of fixed width, 140 and 360 pixels.
    /// </summary>
    private readonly TextBox reminderMinutes=new(){Width=140},reminderNote=new(){Width=360};
    /// <summary>
    /// Wrapped status text with a 4-pixel top margin and a 10-pixel bottom margin.
    /// </summary>
    private readonly TextBlock reminderVoiceStatus=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#B7A7CC"),Margin=new Thickness(0,4,0,10)};
    /// <summary>
    /// Ticks once per second on the UI thread after Start is called.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer reminderClock=new(){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// Empty list; the field is not readonly, so it can be replaced.
    /// </summary>
    private List<OrbitaReminder> reminders=new();
    /// <summary>
    /// remindersReadable starts true, unlike the other two flags.
    /// </summary>
    private bool remindersReadable=true,voiceBusy,remindersClosing;
    /// <summary>
    /// Null until a process is assigned.
    /// </summary>
    private Process? reminderVoiceProcess;
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private ReplayPreferences replayPreferences=new();
    /// <summary>
    /// All three flags start false.
    /// </summary>
    private bool replayPending,replayApplying,replayInitialized;
    /// <summary>
    /// One source for the window's whole lifetime. After Cancel is called it cannot be reset, so
    /// every token taken from it afterwards is already cancelled.
    /// </summary>
    private readonly CancellationTokenSource replayClosing=new();
    /// <summary>
    /// Wrapped message with a 10-pixel top margin.
    /// </summary>
    private readonly TextBlock replayMessage=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#C5BDD4"),Margin=new Thickness(0,10,0,0)};
    /// <summary>
    /// Six combo boxes in one statement, each with its own minimum width.
    /// </summary>
    private readonly ComboBox balanceSession=new(){MinWidth=320},balanceRoom=new(){MinWidth=160},balanceCurrency=new(){MinWidth=110},chartRoom=new(){MinWidth=160},chartCurrency=new(){MinWidth=110},balanceChartMode=new(){MinWidth=240};
    /// <summary>
    /// Two TextBoxes, each 160 pixels wide.
    /// </summary>
    private readonly TextBox balanceInitial=new(){Width=160},balanceFinal=new(){Width=160};
    /// <summary>
    /// Both pickers start with no selected date.
    /// </summary>
    private readonly DatePicker balanceFrom=new(),balanceTo=new();
    /// <summary>
    /// Vertical container for balance rows.
    /// </summary>
    private readonly StackPanel balanceRows=new();
    /// <summary>
    /// Three TextBlocks; only the readout gets a colour, a font size and wrapping.
    /// </summary>
    private readonly TextBlock balanceChartSummary=new(),balanceHint=new(),balanceReadout=new(){Foreground=B("#B7A7CC"),FontSize=12,TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Brushes is qualified because System.Drawing, also imported, has its own Brushes class. A
    /// Transparent background, unlike a null one, lets the canvas receive mouse hits over its empty
    /// areas. ClipToBounds hides any drawing that falls outside the canvas.
    /// </summary>
    private readonly Canvas balanceChart=new(){Height=240,Background=System.Windows.Media.Brushes.Transparent,ClipToBounds=true};
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool balanceSync;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string balanceSessionsKey="";
    /// <summary>
    /// An empty grid.
    /// </summary>
    private readonly Grid sessionPanel=new();
    /// <summary>
    /// Starts timing at construction. A Stopwatch is monotonic, so changes to the wall clock do not
    /// alter the elapsed time it reports.
    /// </summary>
    private readonly Stopwatch sessionClock=Stopwatch.StartNew();
    /// <summary>
    /// No initializer here.
    /// </summary>
    private SessionStore sessionStore;
    /// <summary>
    /// Six TextBlocks in one statement.
    /// </summary>
    private readonly TextBlock playedLabel=new(),activeLabel=new(),tournamentLabel=new(),expenseLabel=new(),sessionHint=new(),roomsLabel=new();
    /// <summary>
    /// Two vertical containers declared together.
    /// </summary>
    private readonly StackPanel tournamentRows=new(),expenseRows=new();
    /// <summary>
    /// Three combo boxes declared together.
    /// </summary>
    private readonly ComboBox expenseCurrency=new(),expenseType=new(),historyChoice=new();
    /// <summary>
    /// Only the note box has a fixed width, 260 pixels.
    /// </summary>
    private readonly TextBox expenseAmount=new(),expenseNote=new(){Width=260};
    /// <summary>
    /// Two nullable buttons.
    /// </summary>
    private Button? panelNav,pauseSession;
    /// <summary>
    /// MinValue, so the first comparison with the current time finds it already due.
    /// </summary>
    private DateTime nextSessionSave=DateTime.MinValue;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string sessionViewKey="";
    /// <summary>
    /// historyMode starts false and sessionFileReadable starts true.
    /// </summary>
    private bool historyMode,sessionFileReadable=true;
    /// <summary>
    /// Two vertical containers declared together.
    /// </summary>
    private readonly StackPanel operationalReport=new(),usageRows=new();
    /// <summary>
    /// Three TextBlocks; only usageReadout starts with hint text and styling.
    /// </summary>
    private readonly TextBlock usageStats=new(),usagePeak=new(),usageReadout=new(){Text="Pasá el mouse por el gráfico para ver cada tramo.",Foreground=B("#B7A7CC"),FontSize=12,TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// 250 pixels tall. The transparent background, unlike a null one, makes the canvas receive
    /// mouse hits over its empty areas, and the chart is clipped to its bounds.
    /// </summary>
    private readonly Canvas usageChart=new(){Height=250,Background=System.Windows.Media.Brushes.Transparent,ClipToBounds=true};
    /// <summary>
    /// At least 180 pixels wide.
    /// </summary>
    private readonly ComboBox comfortChoice=new(){MinWidth=180};
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private PlaySession reportSession=new();
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string comfortSessionId="";
    /// <summary>
    /// -1 lies outside the range of any non-negative number of seconds, so it cannot match a real
    /// reading.
    /// </summary>
    private double lastUsageSeconds=-1;
    /// <summary>
    /// -1 likewise cannot match a real count, which starts at zero.
    /// </summary>
    private int lastUsageCount=-1;
    /// <summary>
    /// DateTimeOffset.MinValue, earlier than any real timestamp.
    /// </summary>
    private DateTimeOffset lastUsageWall=DateTimeOffset.MinValue;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool newUsagePeriod;
    /// <summary>
    /// System.DateTime is the same type as the DateTime used elsewhere; only the spelling differs.
    /// </summary>
    private System.DateTime nextReport=System.DateTime.MinValue;
    /// <summary>
    /// A plain TextBox with the implicit style applied.
    /// </summary>
    private readonly TextBox storyTournamentCount=new();
    /// <summary>
    /// Wrapped feedback text with a 10-pixel bottom margin.
    /// </summary>
    private readonly TextBlock storyDataFeedback=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#F0B75E"),Margin=new Thickness(0,0,0,10)};
    /// <summary>
    /// Each 64-bit key maps to a list of named tuples: a window, two coordinates and a kind string.
    /// The tuple element names exist only at compile time.
    /// </summary>
    private readonly Dictionary<long,List<(Window window,double X,double Y,string Kind)>> sharkTables=new();
    /// <summary>
    /// Two dictionaries keyed by a 64-bit value, declared together.
    /// </summary>
    private readonly Dictionary<long,DateTime> sharkReadTimes=new(),sharkNameTimes=new();
    /// <summary>
    /// Null until a timer is created.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? sharkTimer;
    /// <summary>
    /// All three flags start false.
    /// </summary>
    private bool sharkBusy,sharkEnabled,sharkTimerBound;
    /// <summary>
    /// Zero until assigned.
    /// </summary>
    private long sharkHandle;
    /// <summary>
    /// MinValue, so the first check finds it already due.
    /// </summary>
    private DateTime sharkNext=DateTime.MinValue;
    /// <summary>
    /// Declared nullable, yet created at once, with wrapping and a 10-pixel top margin.
    /// </summary>
    private TextBlock? sharkStatus=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
    /// <summary>
    /// Zero until incremented.
    /// </summary>
    private int sharkGeneration;
    /// <summary>
    /// 1 is fully opaque on WPF's 0 to 1 Opacity scale, whereas the sliders above count from 20 or
    /// 30 up to 100. On the WPF scale, a slider reading of 45 corresponds to 0.45.
    /// </summary>
    private double sharkOpacity=1;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private ColumnDefinition? sidebarColumn;
    /// <summary>
    /// Two nullable panels declared together.
    /// </summary>
    private StackPanel? sidebarBrand,sidebarNav;
    /// <summary>
    /// Image is the alias for System.Windows.Controls.Image, not System.Drawing.Image, which the
    /// imports would otherwise make ambiguous.
    /// </summary>
    private Image? sidebarLogo;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? sidebarToggle;
    /// <summary>
    /// Mutable list of elements; the list instance itself never changes.
    /// </summary>
    private readonly List<FrameworkElement> sidebarExpandedOnly=new();
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool currentCompact;
    /// <summary>
    /// MinValue, so any current time is past it.
    /// </summary>
    private DateTime sidebarPendingUntil=DateTime.MinValue;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool sidebarRefined;
    /// <summary>
    /// Vertical container for the slot inspector.
    /// </summary>
    private readonly StackPanel slotInspector=new();
    /// <summary>
    /// A plain TextBlock.
    /// </summary>
    private readonly TextBlock slotHeading=new();
    /// <summary>
    /// The number box is 70 pixels wide; the X, Y, W and H boxes are 90 pixels each.
    /// </summary>
    private readonly TextBox slotNumber=new(){Width=70},slotX=new(){Width=90},slotY=new(){Width=90},slotW=new(){Width=90},slotH=new(){Width=90};
    /// <summary>
    /// The checkbox label is fixed here.
    /// </summary>
    private readonly CheckBox slotLock=new(){Content="Mantener la proporción de la mesa"};
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid soundPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? soundNav;
    /// <summary>
    /// Pads flow left to right and wrap to new rows.
    /// </summary>
    private readonly WrapPanel soundPads=new();
    /// <summary>
    /// Wrapped message with a 12-pixel bottom margin.
    /// </summary>
    private readonly TextBlock soundMessage=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#B7A7CC"),Margin=new Thickness(0,0,0,12)};
    /// <summary>
    /// Fixed width of 260 pixels.
    /// </summary>
    private readonly TextBox soundSearch=new(){Width=260};
    /// <summary>
    /// Ordinal, so keys differing only in case map to different players.
    /// </summary>
    private readonly Dictionary<string,System.Windows.Media.MediaPlayer> soundPlayers=new(StringComparer.Ordinal);
    /// <summary>
    /// Strings keyed by an integer id.
    /// </summary>
    private readonly Dictionary<int,string> soundHotkeys=new();
    /// <summary>
    /// Case-insensitive keys, unlike the ordinal player and label dictionaries beside it.
    /// </summary>
    private readonly Dictionary<string,string> soundKeyIssues=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordinal keys, matching soundPlayers.
    /// </summary>
    private readonly Dictionary<string,TextBlock> soundPlayLabels=new(StringComparer.Ordinal);
    /// <summary>
    /// 600-millisecond interval; it does nothing until Start is called.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer soundSaveTimer=new(){Interval=TimeSpan.FromMilliseconds(600)};
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private SoundLibrary soundLibrary=new();
    /// <summary>
    /// No initializer here.
    /// </summary>
    private SoundBook soundBook;
    /// <summary>
    /// Both false at start.
    /// </summary>
    private bool soundReadFailed,soundOrdering;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private SoundClip? soundUndo;
    /// <summary>
    /// -1, which is not a valid list index.
    /// </summary>
    private int soundUndoIndex=-1;
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid streamMomentsPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? streamMomentsNav;
    /// <summary>
    /// Vertical container for moment rows.
    /// </summary>
    private readonly StackPanel momentRows=new();
    /// <summary>
    /// At least 260 pixels wide.
    /// </summary>
    private readonly ComboBox momentRunChoice=new(){MinWidth=260};
    /// <summary>
    /// Wrapped text.
    /// </summary>
    private readonly TextBlock momentMessage=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#B9BED0")};
    /// <summary>
    /// Two TextBoxes, each 120 pixels wide.
    /// </summary>
    private readonly TextBox momentOffset=new(){Width=120},momentBefore=new(){Width=120};
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private StreamMomentBook momentBook=new();
    /// <summary>
    /// All four flags start false.
    /// </summary>
    private bool momentLoadFailed,momentBusy,momentChoiceSync,splitNextMoment;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private StreamMomentRun? selectedMomentRun;
    /// <summary>
    /// Mutable list of watches.
    /// </summary>
    private readonly List<MosaicWatch> mosaicWatches=new();
    /// <summary>
    /// Settings keyed by a case-insensitive string.
    /// </summary>
    private readonly Dictionary<string,StreamMosaicSettings> mosaicStores=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid mosaicPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? mosaicNav;
    /// <summary>
    /// Two combo boxes, each at least 120 pixels wide.
    /// </summary>
    private readonly ComboBox mosaicCount=new(){MinWidth=120},mosaicColumns=new(){MinWidth=120};
    /// <summary>
    /// A collection expression creates six ComboBoxes, one per array element.
    /// </summary>
    private readonly ComboBox[] mosaicTables=[new(),new(),new(),new(),new(),new()];
    /// <summary>
    /// Also six elements long, so index i here pairs with index i in mosaicTables. Each element
    /// stays null until a Border is stored in it.
    /// </summary>
    private readonly Border[] mosaicTableBoxes=new Border[6];
    /// <summary>
    /// Vertical container.
    /// </summary>
    private readonly StackPanel mosaicCopy=new();
    /// <summary>
    /// Flows its children onto new rows.
    /// </summary>
    private readonly WrapPanel mosaicActions=new();
    /// <summary>
    /// An empty canvas with no size set here.
    /// </summary>
    private readonly Canvas mosaicCanvas=new();
    /// <summary>
    /// Two TextBlocks; only the scene label gets a font size, a colour and margins.
    /// </summary>
    private readonly TextBlock mosaicMessage=new(){TextWrapping=TextWrapping.Wrap},mosaicSceneLabel=new(){FontSize=11,Foreground=B("#A49BB7"),Margin=new(0,4,0,12)};
    /// <summary>
    /// Five area inputs, indexed 0 to 4: left, top, width, height and gap.
    /// </summary>
    private readonly TextBox[] mosaicArea=[new(){Width=110},new(){Width=110},new(){Width=110},new(){Width=110},new(){Width=110}];
    /// <summary>
    /// Both false at start.
    /// </summary>
    private bool mosaicLoading,mosaicBusy;
    /// <summary>
    /// Starts as "Auto".
    /// </summary>
    private string mosaicUiProvider="Auto";
    /// <summary>
    /// Ordinal set, so the comparison is case-sensitive and adding an existing key is ignored.
    /// </summary>
    private readonly HashSet<string> studySelected=new(StringComparer.Ordinal);
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? studyDeleteSelected;
    /// <summary>
    /// Vertically centred text.
    /// </summary>
    private readonly TextBlock studySelectionCount=new(){Foreground=B("#A99DB7"),VerticalAlignment=VerticalAlignment.Center};
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid studyPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? studyNav;
    /// <summary>
    /// Vertical container for study rows.
    /// </summary>
    private readonly StackPanel studyRows=new();
    /// <summary>
    /// Three combo boxes declared together.
    /// </summary>
    private readonly ComboBox studyTag=new(),studyReview=new(),studyKind=new();
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool studySelectionMode;
    /// <summary>
    /// Two nullable buttons.
    /// </summary>
    private Button? studyPrevious,studyNext;
    /// <summary>
    /// A plain TextBox with the implicit style applied.
    /// </summary>
    private readonly TextBox studySearch=new();
    /// <summary>
    /// The checkbox label is fixed here.
    /// </summary>
    private readonly CheckBox studySession=new(){Content="Solo la sesión actual"};
    /// <summary>
    /// Vertically centred, with a 10-pixel right margin.
    /// </summary>
    private readonly TextBlock studyCount=new(){Foreground=B("#A99DB7"),VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,10,0)};
    /// <summary>
    /// Empty list; the field is not readonly, so it can be replaced.
    /// </summary>
    private List<StudyCapture> studyRecords=new();
    /// <summary>
    /// Both false at start.
    /// </summary>
    private bool studyReadable,studyReady;
    /// <summary>
    /// Zero, the first page index.
    /// </summary>
    private int studyPage;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Window? studyToast;
    /// <summary>
    /// Null until a timer is created.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? studyToastTimer;
    /// <summary>
    /// Mutable list of windows.
    /// </summary>
    private readonly List<Window> studyNotes=new();
    /// <summary>
    /// Vertical container for subprofile rows.
    /// </summary>
    private readonly StackPanel subprofileRows=new();
    /// <summary>
    /// Three TextBoxes declared together.
    /// </summary>
    private readonly TextBox subName=new(),subMin=new(),subMax=new();
    /// <summary>
    /// No label set here.
    /// </summary>
    private readonly CheckBox subAuto=new();
    /// <summary>
    /// Two combo boxes declared together.
    /// </summary>
    private readonly ComboBox subFixed=new(),subParentChoice=new();
    /// <summary>
    /// Two TextBlocks declared together.
    /// </summary>
    private readonly TextBlock subStatus=new(),distributionVariant=new();
    /// <summary>
    /// Two nullable borders.
    /// </summary>
    private Border? subDesignCard,subSaveCard;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? subCreateButton;
    /// <summary>
    /// Both false at start.
    /// </summary>
    private bool subDesignReady,returnToSubprofileAfterMainSave;
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string subKey="";
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool subSync;
    /// <summary>
    /// Three TextBlocks declared together.
    /// </summary>
    private readonly TextBlock subGuideParent=new(),subGuideDesign=new(),subFeedback=new();
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly StackPanel subEditorGuide=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? subSaveButton;
    /// <summary>
    /// All three flags start false.
    /// </summary>
    private bool editingSubprofile,pendingSubprofileSave,activateSavedProfile;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? mainLayoutSave;
    /// <summary>
    /// The checkbox label is fixed here.
    /// </summary>
    private readonly CheckBox lockTableSizes=new(){Content="Bloquear el tamaño de las mesas acomodadas",Margin=new Thickness(0,8,0,6)};
    /// <summary>
    /// Neither button has a GroupName. WPF groups such radio buttons by their shared parent, so
    /// checking one clears the other only if both sit in the same panel.
    /// </summary>
    private readonly RadioButton keepPositions=new(){Content="Mantener el lugar de las mesas abiertas",Margin=new Thickness(0,10,0,6)},reorderPositions=new(){Content="Reacomodar las mesas en los primeros lugares",Margin=new Thickness(0,10,0,6)};
    /// <summary>
    /// Fixed width of 420 pixels.
    /// </summary>
    private readonly TextBox captureFolder=new(){Width=420};
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool capturingTable;
    /// <summary>
    /// default(DateTime), earlier than any real time.
    /// </summary>
    private DateTime feedbackUntil;
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private ToolbarOptions toolbarOptions=new();
    /// <summary>
    /// Checkboxes keyed by an ordinal, case-sensitive string.
    /// </summary>
    private readonly Dictionary<string,CheckBox> toolbarChecks=new();
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid tournamentGridPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? tournamentGridNav;
    /// <summary>
    /// Null until a view is assigned.
    /// </summary>
    private TournamentGridView? tournamentGridView;
    /// <summary>
    /// No initializer here.
    /// </summary>
    private string tournamentAssets;
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid historyPanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Null until assigned.
    /// </summary>
    private Button? historyNav;
    /// <summary>
    /// Created at construction; the field is not readonly, so it can be replaced.
    /// </summary>
    private HistoryBook historyBook=new();
    /// <summary>
    /// All three flags start false.
    /// </summary>
    private bool historyFailed,historyBusy,historySync;
    /// <summary>
    /// At least 120 pixels wide.
    /// </summary>
    private readonly ComboBox historyCurrency=new(){MinWidth=120};
    /// <summary>
    /// Both pickers start with no selected date.
    /// </summary>
    private readonly DatePicker historyFrom=new(),historyTo=new();
    /// <summary>
    /// Vertical container for the history content.
    /// </summary>
    private readonly StackPanel historyContent=new();
    /// <summary>
    /// Wrapped message with a 10-pixel top margin and a 14-pixel bottom margin.
    /// </summary>
    private readonly TextBlock historyMessage=new(){TextWrapping=TextWrapping.Wrap,Foreground=B("#C5BDD4"),Margin=new Thickness(0,10,0,14)};
    // Columns are added by BuildTournamentHistory; the rows are read-only and one is picked to delete.
    private readonly DataGrid historyTable=new(){AutoGenerateColumns=false,IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single,HeadersVisibility=DataGridHeadersVisibility.Column,MaxHeight=560,Background=B("#151A26"),RowBackground=B("#181B29"),Foreground=B("#E1D9EE"),GridLinesVisibility=DataGridGridLinesVisibility.None};
    /// <summary>
    /// A verbatim literal with paragraph breaks, defining figures such as investment, ROI and ITM
    /// as the text states them. For example, a 10 buy-in with two re-entries gives an investment of
    /// 10 × 3 = 30; cashing 45 then gives a net of 15 and an ROI of 15 / 30 = 50%.
    /// </summary>
    private const string HistoryCriteria=
@"Importación local de resúmenes TXT de GG en ZIP. La sala y el ID identifican cada torneo; las copias se omiten y los conflictos se informan.

Inversión = buy-in completo × (1 + reentradas). Rake = comisión × entradas. El rake ya está incluido en inversión. ABI = inversión / entradas. Neto efectivo = efectivo cobrado − inversión. ROI = neto / inversión. Tickets y monedas se muestran separados. Las etapas no se fusionan automáticamente con sus finales.

ITM estimado: puesto final ≤ 15% del field. Se calcula sobre torneos finalizados (sin etapas clasificadas), por torneo único y no por reentrada. Es una aproximación solicitada, no una confirmación de cobro; no altera el efectivo cobrado, neto ni ROI. Los resúmenes no separan premios por posición y bounties.

Velocidad: Hyper si el título incluye Hyper, Turbo si incluye Turbo y no Hyper; en los demás casos Regular. El porcentaje Turbo + Hyper reúne ambos grupos, sin confirmación manual.

Finalizaciones tempranas = puesto > 90% del field. Finalizaciones tardías = puesto ≤ 10% del field. Se excluyen etapas clasificadas de estas finalizaciones. Field = participantes informados por la sala.

Fechas en día/mes/año, según el inicio informado por la sala, sin conversión de zona horaria. Torneos por día usa días con actividad. Rachas máximas: días calendario consecutivos con cobrado mayor, igual o menor a inversión. Un día sin actividad corta la racha. Tickets excluidos.

Gráfico: eje horizontal = fechas calendario; eje vertical = beneficio neto acumulado en la moneda seleccionada. Parte de cero antes del primer día, incorpora cada resultado al día de inicio del torneo y conserva el acumulado en días sin actividad.";
    /// <summary>
    /// Collapsed at start, taking no layout space.
    /// </summary>
    private readonly Grid workspacePanel=new(){Visibility=Visibility.Collapsed};
    /// <summary>
    /// Vertical container for the workspace body.
    /// </summary>
    private readonly StackPanel workspaceBody=new();
    /// <summary>
    /// Tabs wrap onto new rows, with a 4-pixel bottom margin.
    /// </summary>
    private readonly WrapPanel workspaceTabs=new(){Margin=new Thickness(0,0,0,4)};
    /// <summary>
    /// Buttons keyed by an ordinal, case-sensitive string.
    /// </summary>
    private readonly Dictionary<string,Button> workspaceNav=new();
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string workspacePage="";
    /// <summary>
    /// Empty string initially.
    /// </summary>
    private string workspaceNavKey="";
    /// <summary>
    /// Defaults to false.
    /// </summary>
    private bool workspaceReady;
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the cause after a false return.
    /// </summary>
    [DllImport("user32.dll",SetLastError=true)] private static extern bool GetWindowDisplayAffinity(nint window,out uint affinity);
    /// <summary>
    /// Names the wide entry point explicitly. nint follows the process pointer size, so the value
    /// is not cut to 32 bits in a 64-bit process.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint h,int index,nint value);
    /// <summary>
    /// The read counterpart of the call above, also bound by explicit entry point.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h,int index);
    /// <summary>
    /// Renamed locally through EntryPoint; the call returns a monitor handle for the window.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="MonitorFromWindow")] private static extern nint ChromeMonitor(nint h,uint flags);
    /// <summary>
    /// Takes the struct by ref, and Win32 requires its Size field to hold the struct's byte size
    /// before the call. Monitor and Work come back as screen rectangles.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="GetMonitorInfoW",CharSet=CharSet.Unicode)] private static extern bool ChromeMonitorInfoRead(nint monitor,ref ChromeMonitorInfo info);
    // MONITORINFO and MINMAXINFO as user32 lays them out; SetChromeMaxBounds writes their fields.
    [StructLayout(LayoutKind.Sequential)] private struct ChromeMonitorInfo { public int Size; public MesaNative.RECT Monitor, Work; public uint Flags; }
    /// <summary>
    /// Five POINTs in MINMAXINFO's order: reserved, maximized size, maximized position, minimum
    /// tracking size and maximum tracking size. SharkPoint is declared further down; declaration
    /// order inside a class does not matter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ChromeMinMaxInfo { public SharkPoint Reserved, MaximumSize, MaximumPosition, MinimumTrack, MaximumTrack; }
    /// <summary>
    /// The string is marshalled as a UTF-16 pointer for the duration of the call. The return value
    /// is zero on failure or timeout, and the message's own result comes back through the out
    /// parameter.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="SendMessageTimeoutW",CharSet=CharSet.Unicode)] private static extern nint SendCoinFixtureText(nint h,uint message,nint param,string value,uint flags,uint timeout,out nint result);
    /// <summary>
    /// SetLastError allows the failure cause to be read through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll",SetLastError=true)] private static extern bool SetWindowDisplayAffinity(nint window,uint affinity);
    /// <summary>
    /// Copies at most max characters, including the terminator, into the builder, whose capacity
    /// should be at least max. Returns the number of characters copied, or zero.
    /// </summary>
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetClassName(nint h,StringBuilder name,int max);
    /// <summary>
    /// Same buffer contract as GetClassName above; zero is returned both for an empty title and for
    /// a failure.
    /// </summary>
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(nint h,StringBuilder title,int max);
    /// <summary>
    /// Returns the thread id and writes the owning process id through the out parameter.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h,out uint pid);
    /// <summary>
    /// Binds the id to window h, so WM_HOTKEY messages are posted to that window. The call fails if
    /// the key combination is already registered elsewhere.
    /// </summary>
    [DllImport("user32.dll",SetLastError=true)] private static extern bool RegisterHotKey(nint h,int id,uint mods,uint key);
    /// <summary>
    /// Must be called with the same window and id that were used to register.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h,int id);
    [DllImport("user32.dll",EntryPoint="GetForegroundWindow")] private static extern nint SharkForeground();
    /// <summary>
    /// Takes the point by value, matching Win32's POINT parameter, which SharkPoint mirrors with
    /// two ints.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(SharkPoint point);
    /// <summary>
    /// Two 32-bit ints in sequence, the same layout as Win32 POINT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SharkPoint { public int X, Y; }
    /// <summary>
    /// The flags choose which ancestor is returned, for example the parent or the root window.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window,uint flags);
    /// <summary>
    /// Windows may refuse the request under its foreground rules, in which case the call returns
    /// false.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    /// <summary>
    /// The same export as SharkForeground above.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// True when the window is minimized.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    /// <summary>
    /// Internal, so other types in the same assembly can call it. The flags select which of
    /// position, size and z-order are applied.
    /// </summary>
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint h,nint after,int x,int y,int width,int height,uint flags);
}
