/*
 * Self-check and screenshot routines for the hand-analysis view of the window. VerifyHandAnalysis
 * first checks that an oversized file is rejected on import. It then parses short synthetic action
 * scripts and checks the Rates flags: a key marks an opportunity, and a true value marks that it
 * was taken. Next it imports a real archive twice, saves and reloads the book, and drives the
 * view's filters and navigation. Last, it writes PNG previews, a JSON table of statistics and a
 * text report to the application directory. PreviewHandPresentation loads a cached book and
 * captures screenshots of specific tabs and scroll positions.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPoint = System.Windows.Point;
using WBrush = System.Windows.Media.Brush;
using WForms = System.Windows.Forms;
using Drawing = System.Drawing;

public sealed partial class OrbitaWindow : Window
{
    internal void VerifyHandAnalysis(string zip)
    {
        // Throws a plain Exception carrying the message, so the first failed check ends the whole
        // run and later checks never execute.
        void Check(bool value, string message) { if (!value) throw new Exception(message); }
        string oversized = Path.Combine(root, "oversized-hands-qa.txt");
        // SetLength grows the new file to 33 MiB (34,603,008 bytes) without writing any content,
        // so the size alone makes it oversized.
        using (FileStream file = File.Create(oversized)) file.SetLength(33L * 1024 * 1024);
        try
        {
            bool rejected = false;
            // Only InvalidDataException counts as a rejection; any other exception escapes and
            // fails the run.
            try { HandAnalysisStore.Import(oversized, new HandAnalysisBook()); } catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Oversized hand file rejected");
            // Opening with FileShare.None throws if Import still holds a handle, so this confirms
            // the rejected import released the file; the finally block deletes it either way.
            using (FileStream file = File.Open(oversized, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
        finally { File.Delete(oversized); }

        // C has already opened, so Hero's raise to 60 is a 3bet, and RFI must not even be an
        // opportunity.
        var open = HandAnalysisEngine.Parse(Hand("C: raises 10 to 20\nHero: raises 40 to 60\nA: folds\nB: folds\nC: calls 40"));
        Check(open.Rates["3bet"] && !open.Rates.ContainsKey("RFI") && open.Position == "BTN", "3bet opportunity / RFI / position");
        var fourBet = HandAnalysisEngine.Parse(Hand("C: folds\nHero: raises 10 to 20\nA: raises 40 to 60\nB: folds\nHero: raises 80 to 140\nA: calls 80"));
        Check(fourBet.Rates["4bet"] && !fourBet.Rates["Fold3bet"], "4bet after open");
        var foldTo3 = HandAnalysisEngine.Parse(Hand("C: folds\nHero: raises 10 to 20\nA: raises 40 to 60\nB: folds\nHero: folds"));
        Check(foldTo3.Rates["Fold3bet"] && !foldTo3.Rates["4bet"], "Fold vs 3bet");
        // Hero's all-in raise of 5 is smaller than C's raise of 10, so it is incomplete; exactly
        // two rate keys may result, with no 3bet-style flags added.
        var shortRaise = HandAnalysisEngine.Parse(Hand("C: raises 10 to 20\nHero: raises 5 to 25 and is all-in\nA: folds\nB: folds\nC: calls 5"));
        Check(shortRaise.ShortRaise && shortRaise.Rates.Count == 2, "Incomplete raises must not fabricate advanced opportunities");
        // The third argument supplies summary lines; both players show cards, so the hand counts
        // as a real showdown that Hero won.
        var cbets = HandAnalysisEngine.Parse(Hand("C: folds\nHero: raises 10 to 20\nA: folds\nB: calls 10", "*** FLOP *** [2s 3c 8h]\nB: checks\nHero: bets 30\nB: calls 30\n*** TURN *** [2s 3c 8h] [9d]\nB: checks\nHero: checks\n*** RIVER *** [2s 3c 8h 9d] [4d]\nB: bets 40\nHero: calls 40", "Seat 1: Hero (button) showed [As Ad] and won (200) with a pair\nSeat 3: B (big blind) showed [Ks Kh] and lost with a pair"));
        Check(cbets.Rates["Cbet1"] && cbets.Rates["Cbet1.HU"] && cbets.Rates["Cbet1.IP"] && !cbets.Rates["Cbet2"] && !cbets.Rates.ContainsKey("Cbet3") && cbets.Rates["WonSD"], "Cbet/barrel opportunity and genuine showdown");
        // Only a SHOWDOWN header and an uncollected pot, with no cards shown, so WonSD must be
        // absent rather than false.
        Check(!HandAnalysisEngine.Parse(Hand("C: folds\nHero: raises 10 to 20\nA: folds\nB: folds", "*** SHOWDOWN ***\nHero collected 25 from pot", "Seat 1: Hero (button) collected (25)")).Rates.ContainsKey("WonSD"), "Uncontested SHOWDOWN label must not inflate WSD");
        var cbetClass = HandAnalysisEngine.Parse(Hand("C: raises 10 to 20\nHero: calls 20\nA: folds\nB: folds", "*** FLOP *** [2s 3c 8h]\nC: bets 30\nHero: folds", ""));
        Check(cbetClass.Rates["FoldCbet1"] && !cbetClass.Rates.ContainsKey("Cbet1"), "Defender fold to cbet / no cbet opportunity");
        var donk = HandAnalysisEngine.Parse(Hand("C: folds\nHero: raises 10 to 20\nA: folds\nB: calls 10", "*** FLOP *** [2s 3c 8h]\nB: bets 30\nHero: calls 30", ""));
        Check(!donk.Rates.ContainsKey("Cbet1") && !donk.Rates.ContainsKey("FoldCbet1"), "A donk is not a cbet");
        // Hero defends the big blind, checks, and raises D's flop bet, which should count as a
        // check-raise against the preflop aggressor out of position.
        var check = HandAnalysisEngine.Parse(BigBlindHand("C: folds\nD: raises 10 to 20\nA: folds\nHero: calls 10", "*** FLOP *** [2s 3c 8h]\nHero: checks\nD: bets 20\nHero: raises 40 to 60\nD: calls 40"));
        Check(check.Rates["XRnotPfa1"] && check.Rates["XRnotPfa1.OOP"] && !check.Rates["FoldCbet1"], "OOP defender check raise");
        var squeeze = HandAnalysisEngine.Parse(BigBlindHand("C: raises 10 to 20\nD: calls 20\nA: folds\nHero: raises 60 to 80\nC: folds\nD: folds", ""));
        Check(squeeze.Rates["Squeeze"] && !squeeze.Rates.ContainsKey("BBFoldSteal"), "Squeeze with caller is not a pure steal opportunity");
        Check(HandAnalysisEngine.Parse(BigBlindHand("C: raises 10 to 20\nD: raises 40 to 60\nA: folds\nHero: raises 80 to 140\nC: folds\nD: calls 80", "")).Rates["4bet"], "Cold 4bet opportunity");
        Check(!HandAnalysisEngine.Parse(BigBlindHand("C: calls 10\nD: raises 20 to 30\nA: folds\nHero: folds\nC: folds", "")).Rates.ContainsKey("BBFoldSteal"), "Isolation after a limp is not an unopened steal");
        // The stack text shrinks to 25: C raised to 20, so a full reraise needs at least 30, which
        // Hero cannot reach, and no 3bet opportunity may appear.
        Check(!HandAnalysisEngine.Parse(BigBlindHand("C: raises 10 to 20\nD: folds\nA: folds\nHero: folds", "").Replace("Hero (1000", "Hero (25")).Rates.ContainsKey("3bet"), "Insufficient stack for a full raise must not create a 3bet opportunity");
        // Renaming the game variant must leave a non-empty Exclusion reason.
        Check(HandAnalysisEngine.Parse(Hand("C: folds\nHero: folds", "", "").Replace("Test Hold'em", "Flipout Hold'em")).Exclusion.Length > 0, "Flipout excluded");

        var first = HandAnalysisStore.Import(zip, new HandAnalysisBook());
        // The counts are fixed expectations for the supplied archive, so a different archive fails
        // here.
        Check(first.Added.Count == 17379, $"Expected 17,379 supported hands, got {first.Added.Count}");
        Check(first.Issues.Count == 0, "Parser errors: " + string.Join(";", first.Issues.Take(10)));
        // The first import's hands are stored in handsBook before the second import, so every hand
        // of that second import should register as a duplicate.
        handsBook.Hands = first.Added;
        Check(first.Discarded == 4 && handsBook.Hands.All(h => h.Exclusion.Length == 0), "Expected one Omaha and three AoF exclusions");
        var repeated = HandAnalysisStore.Import(zip, handsBook);
        Check(repeated.Added.Count == 0 && repeated.Duplicates == 17379 && repeated.Discarded == 4, "Reimport duplicated hands");
        // Save and Load go through HandsPath, so this overwrites the stored book at that path.
        HandAnalysisStore.Save(HandsPath, handsBook);
        var reloaded = HandAnalysisStore.Load(HandsPath);
        Check(reloaded.Hands.Count == 17379, "Compressed persistence lost records");
        var accepted = reloaded.Hands.Where(h => h.Exclusion.Length == 0).ToList();
        Check(accepted.Count == 17379, "Accepted NLHE hands");
        Check(accepted.Count(h => h.Rates["VPIP"]) == 5756 && accepted.Count(h => h.Rates["PFR"]) == 3362, "VPIP/PFR must match independent baseline");
        // For every rate key, the number of true values can never exceed the number of hands that
        // have the key.
        foreach (string key in accepted.SelectMany(h => h.Rates.Keys).Distinct())
            Check(accepted.Count(h => h.Rates.TryGetValue(key, out bool value) && value) <= accepted.Count(h => h.Rates.ContainsKey(key)), "Numerator exceeds opportunities");
        ShowHandAnalysis();
        UpdateLayout();
        // ShowHandAnalysis must make the panel visible and fill currentHands with every hand when
        // no filter is set.
        Check(handsPanel.Visibility == Visibility.Visible && currentHands.Count == 17379, "Analysis navigation");
        // Setting both bounds to the same day should keep only hands that started on that date.
        handsFrom.SelectedDate = handsTo.SelectedDate = new DateTime(2026, 10, 25);
        RenderHands();
        Check(currentHands.Count > 0 && currentHands.All(h => h.Started.Date == new DateTime(2026, 10, 25)), "Date filtering");
        handsFrom.SelectedDate = handsTo.SelectedDate = null;
        // Index 5 of the position selector is expected to filter to the button.
        handsPosition.SelectedIndex = 5;
        RenderHands();
        Check(currentHands.Count > 0 && currentHands.All(h => h.Position == "BTN"), "Position filtering");
        // The index goes back to 0 before switching views, so later renders are not narrowed by
        // position.
        handsPosition.SelectedIndex = 0;
        ShowTournamentHistory();
        // Switching to tournament history must collapse the hands panel so the two views do not
        // overlap.
        Check(handsPanel.Visibility == Visibility.Collapsed, "Panel overlap");
        ShowHandAnalysis();
        // Toggling compact mode and back forces a relayout before the screenshot.
        SetSidebarCompact(true); SetSidebarCompact(false); UpdateLayout();
        // Captures the window at 96 DPI, with its actual size truncated to whole pixels.
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream file = File.Create(Path.Combine(AppContext.BaseDirectory, "hands-preview.png"))) encoder.Save(file);
        // Exactly one TabControl is expected; Single throws otherwise. Tab 2 is selected for the
        // postflop preview.
        var preTabs = handsContent.Children.OfType<TabControl>().Single(); preTabs.SelectedIndex = 2; UpdateLayout();
        ScrollViewer scroll = (ScrollViewer)handsPanel.Children[0];
        // TranslatePoint gives the tab control's offset inside the scrolled content, and scrolling
        // to that offset minus 10 puts the tabs 10 px below the viewport top.
        scroll.ScrollToVerticalOffset(preTabs.TranslatePoint(new WPoint(), (UIElement)scroll.Content).Y - 10); UpdateLayout();
        var postBitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        postBitmap.Render(this); var postEncoder = new PngBitmapEncoder(); postEncoder.Frames.Add(BitmapFrame.Create(postBitmap));
        using (FileStream file = File.Create(Path.Combine(AppContext.BaseDirectory, "hands-postflop-preview.png"))) postEncoder.Save(file);
        // Cases counts true values and Opportunities counts hands that have the key, in key order.
        var json = accepted.SelectMany(h => h.Rates.Keys).Distinct().OrderBy(x => x).Select(key => new {Key=key, Cases=accepted.Count(h => h.Rates.TryGetValue(key, out bool v) && v), Opportunities=accepted.Count(h => h.Rates.ContainsKey(key))}).ToList();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "hands-statistics.json"), JsonSerializer.Serialize(json));
        var lines = new List<string>{"PASS: synthetic open/3bet/4bet/fold/short raise; cbet flop/turn/river eligibility and genuine showdown; 17,383 read, 4 discarded without storing, 17,379 analyzed; repeated ZIP omitted; gzip persistence; date/position filtering; sidebar navigation."};
        lines.Add("Short raises: " + accepted.Count(h => h.ShortRaise));
        // The percentage uses decimal arithmetic: for example, 30 cases over 120 opportunities
        // prints 25.00 %, while zero opportunities prints a dash instead of dividing.
        foreach (var item in json) lines.Add($"{item.Key}: {item.Cases} / {item.Opportunities} = {(item.Opportunities > 0 ? (item.Cases * 100m / item.Opportunities).ToString("0.00") : "—")} %");
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "hands-validation.txt"), lines);
    }

    /// <summary>
    /// Loads the book from the given cache file, replacing handsBook, then saves screenshots of
    /// several views.
    /// </summary>
    internal void PreviewHandPresentation(string cache)
    {
        // Renders the whole window to a PNG in the application directory, overwriting any file
        // with that name.
        void Snapshot(string name)
        {
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream file = File.Create(Path.Combine(AppContext.BaseDirectory, name)); encoder.Save(file);
        }
        handsBook = HandAnalysisStore.Load(cache);
        // The tab index is reset before ShowHandAnalysis builds the view, so the first capture
        // shows tab 0.
        handsTabIndex = 0;
        ShowHandAnalysis(); UpdateLayout();
        Snapshot("hands-count-preview.png");
        var tabs = handsContent.Children.OfType<TabControl>().Single();
        ScrollViewer scroller = (ScrollViewer)handsPanel.Children[0];
        // Scrolls so the tab control sits 5 px below the top of the viewport.
        scroller.ScrollToVerticalOffset(tabs.TranslatePoint(new WPoint(), (UIElement)scroller.Content).Y - 5); UpdateLayout();
        ((Action<int>)FindVisualChildren<Canvas>(handsPanel).First(c => c.Tag is Action<int>).Tag)(currentHands.Count); UpdateLayout();
        // The preceding statement invoked the Action<int> stored in the Tag of the first Canvas
        // that has one, passing currentHands.Count; this captures the result.
        Snapshot("hands-right-axis-hover-preview.png");
        var positionTab = (StackPanel)((TabItem)tabs.Items[0]).Content;
        // Takes the last Border in the first StackPanel of tab 0's content as the table to scroll
        // to.
        var generatedTable = ((StackPanel)positionTab.Children[0]).Children.OfType<Border>().Last();
        // Leaves 50 px above the table so its context is visible in the capture.
        scroller.ScrollToVerticalOffset(generatedTable.TranslatePoint(new WPoint(), (UIElement)scroller.Content).Y - 50); UpdateLayout();
        Snapshot("hands-position-totals-preview.png");
        // Switches to tab 3 and scrolls back to the tabs for the final capture.
        tabs.SelectedIndex = 3; UpdateLayout();
        scroller.ScrollToVerticalOffset(tabs.TranslatePoint(new WPoint(), (UIElement)scroller.Content).Y - 5); UpdateLayout();
        Snapshot("hands-frequency-totals-preview.png");
    }
}
