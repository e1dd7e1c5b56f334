/*
 * Builds the settings page as a set of tabs, copies form values into state.Preferences and back,
 * and passes commands on by writing JSON files into the channel folder. BuildSettings fills six
 * tab panels, moves them into their final order, gives them new headers and descriptions, adds a
 * seventh tab, wraps every page in a ScrollViewer and puts the save button in row 1 of the
 * settings grid. ApplySettings checks every input before it changes any preference, then SavePrefs
 * forwards the preferences through Send. ShowPage calls SyncSettings to run the reverse copy each
 * time the settings page opens. Send numbers each file from an increasing counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;

public sealed partial class OrbitaWindow : Window
{
  /// <summary>
  /// OnLoad reads the whole file during EndInit, so the file is not held open afterwards. Freeze
  /// makes the image read-only so it can be used from other threads.
  /// </summary>
  BitmapImage LoadImage(string path)
  {
    BitmapImage image = new();
    image.BeginInit();
    image.CacheOption = BitmapCacheOption.OnLoad;
    image.UriSource = new Uri(path);
    image.EndInit();
    image.Freeze();
    return image;
  }

  void Build(string assets)
  {
    BuildModernShell(assets);
  }

  void BuildSettings()
  {
    StackPanel panel = new();
    // Row 0 takes all remaining height for the tabs. Row 1 sizes to the save button, which is
    // placed there further down.
    settings.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    settings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    TabControl tabs = new();
    settingsTabs = tabs;
    if (args.Contains("--snapshot-settings")) tabs.SelectedIndex = 1;
    panel.Children.Add(tabs);
    StackPanel screensPanel = new() { Margin = new Thickness(0, 18, 0, 10) };
    UIElement language = BuildLanguageSettings();
    sharkAdvanced = new Expander
    {
      Header = "SharkScope · Enlaces a los jugadores",
      Content = BuildSharkLive(),
      Margin = new Thickness(0, 16, 0, 16)
    };
    screensPanel.Children.Add(sharkAdvanced);
    potAdvanced = new Expander
    {
      Header = "Pot odds automáticas · PokerStars y CoinPoker",
      Content = BuildPotOddsSettings(),
      Margin = new Thickness(0, 16, 0, 16)
    };
    screensPanel.Children.Add(potAdvanced);
    screensPanel.Children.Add(Text("Repartir mesas entre pantallas", 16, "#EAE2FA", true));
    screensPanel.Children.Add(new TextBlock
    {
      Text = "Marcá varias pantallas. Sin marcas, se usa la pantalla principal elegida.",
      TextWrapping = TextWrapping.Wrap,
      Foreground = B("#A99DB7"),
      Margin = new Thickness(0, 8, 0, 15)
    });
    screensPanel.Children.Add(monitorChecks);
    full.Margin = new Thickness(0, 18, 0, 10);
    screensPanel.Children.Add(full);
    AddField(screensPanel, "Columnas", "Columnas de la distribución automática, de 0 a 20. Con 0, Órbita las calcula según la cantidad de mesas.", columns);
    AddField(screensPanel, "Ancho destacado", "Porcentaje del ancho de la pantalla para la mesa destacada, de 25 a 65 %.", percent);
    screensPanel.Children.Add(clickProtection);
    screensPanel.Children.Add(BuildAutomaticLayoutSettings());
    screensPanel.Children.Add(BuildCaptureFolderSettings());
    screensPanel.Children.Add(BuildTableBarSettings());
    screensPanel.Children.Add(BuildPerformanceSettings());
    screensPanel.Children.Add(new Expander
    {
      Header = "Idioma de Órbita",
      Content = language,
      Margin = new Thickness(0, 20, 0, 0)
    });
    screensPanel.Children.Add(BuildLicenseInformation());
    tabs.Items.Add(new TabItem { Header = "Pantallas", Content = screensPanel });
    StackPanel layoutPanel = new() { Margin = new Thickness(0, 18, 0, 10) };
    layoutPanel.Children.Add(BuildLayoutEditor());
    tabs.Items.Add(new TabItem { Header = "Distribución", Content = layoutPanel });
    StackPanel profilesPanel = new() { Margin = new Thickness(0, 18, 0, 10) };
    profilesPanel.Children.Add(Text("Elegí una distribución guardada", 14, "#EAE2FA", true));
    WrapPanel profileButtons = new() { Margin = new Thickness(0, 10, 0, 4) };
    profiles.Width = 320;
    profiles.HorizontalAlignment = HorizontalAlignment.Left;
    profiles.Margin = new Thickness(0, 0, 12, 12);
    profileButtons.Children.Add(profiles);
    profileButtons.Children.Add(Btn("Cargar distribución", () =>
    {
      if (profiles.SelectedItem is string name) LoadNamedProfile(name);
      else CaptureFeedback("Elegí una distribución de la lista.");
    }));
    profileButtons.Children.Add(Btn("Eliminar perfil", () =>
    {
      if (profiles.SelectedItem is string name) DeleteMainProfile(name);
      else CaptureFeedback("Elegí el perfil que querés eliminar.");
    }));
    profilesPanel.Children.Add(profileButtons);
    Border overview = Box(profileOverview, "#181C27", 16);
    overview.Margin = new Thickness(0, 10, 0, 20);
    profilesPanel.Children.Add(overview);
    StackPanel advanced = new();
    AddField(advanced, "Guardar el diseño actual", "Elegí otro nombre para guardar una copia de la distribución.", profileName);
    advanced.Children.Add(Btn("Guardar copia", () => SaveNamedProfile(profileName.Text)));
    profilesPanel.Children.Add(new Expander
    {
      Header = "Guardar una copia con otro nombre",
      Content = advanced,
      Margin = new Thickness(0, 0, 0, 18)
    });
    StackPanel floating = new();
    BuildFloatingProfileSettingsInto(floating);
    BuildBackupSettings(floating);
    profilesPanel.Children.Add(new Expander
    {
      Header = "Opciones de distribuciones · Botonera y respaldo",
      Content = floating,
      Margin = new Thickness(0, 20, 0, 0)
    });
    tabs.Items.Add(new TabItem { Header = "Perfiles", Content = profilesPanel });
    StackPanel shortcutPanel = new() { Margin = new Thickness(0, 18, 0, 10) };
    shortcutPanel.Children.Add(Text("Atajos y segundo plano", 16, "#EAE2FA", true));
    BuildShortcutSettings(shortcutPanel);
    tabs.Items.Add(new TabItem { Header = "Atajos", Content = shortcutPanel });
    StackPanel streamingPanel = new();
    BuildObsSettings(streamingPanel);
    tabs.Items.Add(new TabItem { Header = "OBS", Content = streamingPanel });
    StackPanel subprofilePanel = new();
    BuildSubprofileSettings(subprofilePanel);
    tabs.Items.Add(new TabItem { Header = "Subperfiles", Content = subprofilePanel });
    // Moves the sixth tab added (Subperfiles, index 5) into fourth place, ahead of Atajos and OBS.
    // This must run after all six tabs exist and before the header loop, because headers and
    // descriptions are matched by the new positions. For example, new index 3 is old index 5 and
    // gets "Subperfiles".
    object[] ordered = [tabs.Items[0], tabs.Items[1], tabs.Items[2], tabs.Items[5], tabs.Items[3], tabs.Items[4]];
    tabs.Items.Clear();
    foreach (object entry in ordered) tabs.Items.Add(entry);
    // These arrays replace the headers set above and must keep one entry per tab. The loop below
    // runs to Items.Count, so adding a tab before it would index past the six entries.
    string[] headers = ["Pantallas", "Diseñar mesas", "Mis perfiles", "Subperfiles", "Atajos", "Streaming"];
    string[] descriptions =
    [
      "Elegí tus monitores y cómo querés que Órbita acomode las mesas al abrirlas o cerrarlas.",
      "Armá los lugares de tus mesas. Después guardá el diseño como perfil principal.",
      "Cargá tus diseños guardados, guardá uno nuevo y configurá la botonera flotante.",
      "Creá un diseño alternativo dentro de un perfil. Te guiamos paso a paso.",
      "Elegí las combinaciones de teclas para controlar Órbita.",
      "Conectá OBS Studio o Streamlabs Desktop para mostrar una mesa con los botones de Órbita."
    ];
    for (int index = 0; index < tabs.Items.Count; index++)
    {
      TabItem tab = (TabItem)tabs.Items[index];
      tab.Header = headers[index];
      // A description is added only when the page content is a StackPanel. Inserting at 0 puts the
      // text above everything the builders added.
      if (tab.Content is StackPanel content)
      {
        content.Children.Insert(0, new TextBlock
        {
          Text = descriptions[index],
          TextWrapping = TextWrapping.Wrap,
          Foreground = B("#A99DB7"),
          Margin = new Thickness(0, 0, 0, 20)
        });
      }
    }
    // Added after the header loop, so this tab keeps its own header and gets no description.
    tabs.Items.Add(new TabItem { Header = "Mi jugador", Content = BuildHeroIdentity() });
    Button save = Btn("Guardar preferencias", () => ApplySettings(), true);
    save.HorizontalAlignment = HorizontalAlignment.Left;
    save.Margin = new Thickness(0, 22, 0, 0);
    panel.Children.Add(save);
    // Clearing the panel detaches save from it. A WPF element can have only one parent, and save
    // is added to settings a few lines below.
    panel.Children.Clear();
    // Wraps every page, including Mi jugador, in a vertical scroller. Horizontal scrolling is
    // disabled so wrapped text fits the page width instead of running off to the right.
    foreach (TabItem item in tabs.Items)
    {
      TabItem page = item;
      page.Content = new ScrollViewer
      {
        Content = page.Content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
      };
    }
    settings.Children.Add(tabs);
    Grid.SetRow(save, 1);
    settings.Children.Add(save);
    ConfigureGettingStarted(tabs, profilesPanel, subprofilePanel);
  }

  /// <summary>
  /// Stacks a bold label, a smaller grey hint and the input box into the panel, in that order.
  /// </summary>
  void AddField(StackPanel panel, string label, string hint, TextBox input)
  {
    panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 6) });
    panel.Children.Add(new TextBlock
    {
      Text = hint,
      Foreground = B("#A69BB5"),
      FontSize = 12,
      TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 0, 0, 10)
    });
    input.MaxWidth = 460;
    input.HorizontalAlignment = HorizontalAlignment.Left;
    input.MinWidth = 180;
    // Keeps the input's existing bottom margin but raises it to at least 14. For example, 10
    // becomes 14 and 20 stays 20.
    input.Margin = input.Margin with { Bottom = Math.Max(14, input.Margin.Bottom) };
    panel.Children.Add(input);
  }

  bool ApplySettings()
  {
    // Both boxes must parse as integers within range. "0" columns passes, "21" fails, and a width
    // of "70" fails. Nothing is saved on failure, and false tells callers that no change was
    // applied.
    if (!int.TryParse(columns.Text, out int cols) || cols is < 0 or > 20 || !int.TryParse(percent.Text, out int width) || width is < 25 or > 65)
    {
      status.Text = "Columnas: 0 a 20. Ancho destacado: 25 a 65 %.";
      return false;
    }
    // This check and the next apply only with the graphic layout on. An empty draft or overlapping
    // slots stop the save.
    if (graphicEnabled.IsChecked == true && draftSlots.Count == 0)
    {
      CaptureFeedback("Agregá espacios de mesas al setup.");
      return false;
    }
    // Overlaps get one ReflowDraft attempt. If they remain, the method returns false without a
    // status message of its own.
    if (graphicEnabled.IsChecked == true && DraftOverlaps()) { ReflowDraft(); if (DraftOverlaps()) return false; }
    if (!ValidateCaptureFolder()) return false;
    // Index 1 maps to "en" and index 2 to "pt". Any other index, including -1 for no selection,
    // maps to "es". Every check above returns before this point, so a rejected call leaves
    // state.Preferences untouched.
    state.Preferences.Language = languageChoice.SelectedIndex == 1 ? "en" : languageChoice.SelectedIndex == 2 ? "pt" : "es";
    ApplyLanguage();
    state.Preferences.TableBarOpacity = (int)tableBarOpacity.Value;
    state.Preferences.LockTableSizes = lockTableSizes.IsChecked == true;
    state.Preferences.KeepPositions = keepPositions.IsChecked == true;
    state.Preferences.CaptureFolder = captureFolder.Text.Trim();
    state.Preferences.ClickProtection = clickProtection.IsChecked == true;
    state.Preferences.GraphicLayout = graphicEnabled.IsChecked == true;
    // Saves the result of each slot's Copy in a new array, so the preferences do not share the
    // draftSlots list.
    state.Preferences.Slots = draftSlots.Select(x => x.Copy()).ToArray();
    state.Preferences.Columns = cols;
    state.Preferences.FeaturedPercent = width;
    state.Preferences.Full = full.IsChecked == true;
    // Stores the Tag string of each checked monitor box. SyncSettings ticks boxes again by
    // matching these strings.
    state.Preferences.Monitors = screenChecks.Where(x => x.IsChecked == true).Select(x => (string)x.Tag).ToArray();
    SavePrefs();
    status.Text = "Preferencias guardadas.";
    return true;
  }

  /// <summary>
  /// prefs true shows the settings page, and false shows the tables page. Both paths hide the study
  /// view and the lobby and session panels first.
  /// </summary>
  void ShowPage(bool prefs)
  {
    HideStudy();
    lobbyPanel.Visibility = Visibility.Collapsed;
    if (lobbyNav != null) lobbyNav.Background = Brushes.Transparent;
    UpdatePageHeader(prefs ? "settings" : "tables");
    sessionPanel.Visibility = Visibility.Collapsed;
    panelNav.Background = Brushes.Transparent;
    settings.Visibility = prefs ? Visibility.Visible : Visibility.Collapsed;
    session.Visibility = prefs ? Visibility.Collapsed : Visibility.Visible;
    sessionNav.Background = prefs ? Brushes.Transparent : B("#2C2541");
    settingsNav.Background = prefs ? B("#2C2541") : Brushes.Transparent;
    // Reloads the controls from state.Preferences on every visit, so edits that were never saved
    // are discarded.
    if (prefs) SyncSettings();
    // Queues UpdatePreviews on the dispatcher, so it runs after ShowPage returns rather than
    // inside it.
    Dispatcher.BeginInvoke(new Action(UpdatePreviews));
  }

  void SyncSettings()
  {
    languageChoice.SelectedIndex = state.Preferences.Language == "en" ? 1 : state.Preferences.Language == "pt" ? 2 : 0;
    // Out-of-range saved values are pulled into 20–100 for the slider. For example, 5 shows as 20.
    tableBarOpacity.Value = Math.Clamp(state.Preferences.TableBarOpacity, 20, 100);
    lockTableSizes.IsChecked = state.Preferences.LockTableSizes;
    keepPositions.IsChecked = state.Preferences.KeepPositions;
    // reorderPositions is always set to the opposite of keepPositions.
    reorderPositions.IsChecked = !state.Preferences.KeepPositions;
    captureFolder.Text = state.Preferences.CaptureFolder;
    clickProtection.IsChecked = state.Preferences.ClickProtection;
    SyncLayoutEditor();
    full.IsChecked = state.Preferences.Full;
    columns.Text = state.Preferences.Columns.ToString();
    percent.Text = state.Preferences.FeaturedPercent.ToString();
    foreach (CheckBox checkBox in screenChecks) checkBox.IsChecked = state.Preferences.Monitors.Contains((string)checkBox.Tag);
  }

  /// <summary>
  /// Builds a checkable menu of room names, each ticked unless its name is in ExcludedRooms, and
  /// opens it over the window.
  /// </summary>
  void OpenRooms()
  {
    ContextMenu menu = new();
    string[] rooms = ["GG", "PokerStars", "CoinPoker", "ACR", "888Poker", "Chico", "iPoker", "PartyPoker", "WPT Global", "ChampionPoker", "Ignition", "KKPoker", "BCPoker"];
    foreach (string room in rooms)
    {
      MenuItem item = new() { Header = room, IsCheckable = true, IsChecked = !state.Preferences.ExcludedRooms.Contains(room) };
      // Each click sends the room name together with the item's IsChecked value at that moment.
      item.Click += (_, _) => Send("room", new { Room = room, Enabled = item.IsChecked });
      menu.Items.Add(item);
    }
    menu.PlacementTarget = this;
    menu.IsOpen = true;
  }

  void SavePrefs()
  {
    // The anonymous object has one property named Preferences, so the command carries the keys
    // Action and Preferences.
    Send("preferences", new { state.Preferences });
  }

  void LoadNamedProfile(string name)
  {
    // activeProfile is set first so CycleProfile can find the current position next time. The
    // loadProfile command is sent before arrange, and file numbering preserves that order.
    activeProfile = name;
    profiles.SelectedItem = name;
    Send("loadProfile", new { Name = name });
    Send("arrange", null);
    CaptureFeedback("Perfil aplicado: " + name);
  }

  void CycleProfile(int direction)
  {
    // Names are sorted case-insensitively. IndexOf yields -1 when activeProfile is not in the
    // list.
    string[] names = state.Profiles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    int index = ProfileShortcuts.TargetIndex(names.Length, Array.IndexOf(names, activeProfile), direction);
    // A negative target index means there is no profile to switch to, so the user is told to save
    // one.
    if (index < 0) CaptureFeedback("Guardá un perfil en Preferencias → Perfiles para usar este atajo.");
    else LoadNamedProfile(names[index]);
  }

  void ToggleAuto()
  {
    // Flips the flag, mirrors it into the checkbox, and sends the preferences right away without
    // going through ApplySettings.
    state.Preferences.Automatic = !state.Preferences.Automatic;
    automatic.IsChecked = state.Preferences.Automatic;
    SavePrefs();
  }

  void Send(string action, object data = null)
  {
    // Once closing is set, every action except "exit" is dropped silently.
    if (closing && action != "exit") return;
    Dictionary<string, object> command = new(){["Action"] = action};
    // Each public property of data becomes a top-level key beside Action. For example, new { Name
    // = "x" } gives {"Action":"loadProfile","Name":"x"}. A property named Action would overwrite
    // the action.
    if (data != null) foreach (var property in data.GetType().GetProperties()) command[property.Name] = property.GetValue(data);
    // sequence is incremented before use and zero-padded to ten digits. For example, a counter at
    // 41 produces command-0000000042.json, so file names sort in send order.
    string file = Path.Combine(channel, "command-" + (++sequence).ToString("D10") + ".json");
    string temp = file + ".tmp";
    // The JSON is written to a .tmp name first and only then moved to the final name. A reader
    // looking for command-*.json files therefore never sees a half-written command.
    File.WriteAllText(temp, JsonSerializer.Serialize(command));
    File.Move(temp, file);
  }
}
