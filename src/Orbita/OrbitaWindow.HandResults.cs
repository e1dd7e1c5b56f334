/*
 * Validates the hand-result pipeline end to end and computes per-hand profit in big blinds for
 * display. VerifyHandProfits first checks the poker evaluator against brute-force enumeration and
 * a separate reference scorer. It then checks HoldemEquity on fixed spots and HandProfitEngine on
 * scripted hand histories, then imports a real archive, recomputes, saves, reloads and captures
 * screenshots of the hands view. CalculateHandResults is the shared batch step, used both by that
 * check and by CalculateHandsResults, the UI action that recomputes on copies and swaps them in
 * only after a successful save.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;


public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Each failed check throws with its message, so the first failure stops the run and no
    /// evidence file is written.
    /// </summary>
    internal void VerifyHandProfits(string zip)
    {
        void Check(bool value, string message) { if (!value) throw new Exception(message); }
        // Builds a card bitmask from card text such as "Ah", in the form HoldemEquity.Rank and
        // Expected accept.
        ulong M(string[] cards) => HoldemEquity.Mask(cards.Select(HoldemEquity.Card));
        // Reference five-card scorer kept apart from HoldemEquity so the seven-card evaluator can
        // be checked against it. Rank is card % 13 and suit is card / 13; the returned int must
        // use the same encoding as HoldemEquity.Rank because the two are compared for equality.
        int RefFive(int[] cards)
        {
            var ranks = cards.Select(card => card % 13).ToArray();
            // Groups sorted by size and then by rank put the made part first, e.g. ranks
            // 5,5,12,9,3 give keys 5,12,9,3.
            var counts = ranks.GroupBy(rank => rank).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).ToArray();
            var distinct = ranks.Distinct().OrderBy(rank => rank).ToArray();
            var flush = cards.All(card => card / 13 == cards[0] / 13);
            // A straight needs five distinct ranks spanning four and scores by its top rank; the
            // wheel A-2-3-4-5 (ranks 0,1,2,3,12) scores 3 so it sorts below 2-6.
            var straight = distinct.Length == 5 ? distinct[4] - distinct[0] == 4 ? distinct[4] : distinct.SequenceEqual(new[] { 0, 1, 2, 3, 12 }) ? 3 : -1 : -1;
            int category; int[] key;
            // Categories are tested from strongest down, so a straight flush is never scored as a
            // flush or a straight.
            if (flush && straight >= 0) { category = 8; key = new[] { straight }; }
            else if (counts[0].Count() == 4) { category = 7; key = counts.Select(g => g.Key).ToArray(); }
            else if (counts[0].Count() == 3 && counts[1].Count() == 2) { category = 6; key = counts.Select(g => g.Key).ToArray(); }
            else if (flush) { category = 5; key = ranks.OrderByDescending(rank => rank).ToArray(); }
            else if (straight >= 0) { category = 4; key = new[] { straight }; }
            else if (counts[0].Count() == 3) { category = 3; key = counts.Select(g => g.Key).ToArray(); }
            else if (counts[0].Count() == 2 && counts[1].Count() == 2) { category = 2; key = counts.Select(g => g.Key).ToArray(); }
            else if (counts[0].Count() == 2) { category = 1; key = counts.Select(g => g.Key).ToArray(); }
            else { category = 0; key = ranks.OrderByDescending(rank => rank).ToArray(); }
            // Packs the category into bits 24 and up and up to five 4-bit keys at bits 20, 16, 12,
            // 8 and 4. For a pair of 5s with 12, 9, 3 this gives 1<<24 | 5<<20 | 12<<16 | 9<<12 |
            // 3<<8, so plain integer comparison orders hands.
            var value = category << 24;
            for (var i = 0; i < key.Length; i++) value |= key[i] << (20 - 4 * i);
            return value;
        }
        // Builds a heads-up history with blinds 5/10 and Hero holding Ah Ad, varying only the
        // action, the refund line, the collection and the summary.
        string HU(string actions, string tail, string collection, string summary) =>
            "Poker Hand #EVTEST: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:50:09\nTable '1' 2-max Seat #1 is the button\nSeat 1: Hero (100 in chips)\nSeat 2: B (100 in chips)\nHero: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [Ah Ad]\n"
            + actions + "\n" + tail + "\n*** SHOWDOWN ***\n" + collection + "\n*** SUMMARY ***\n" + summary;
        // Expected net results in big blinds for the scripted hands: the refund hand nets 20 - 10
        // = 10 chips = 1 BB, and the side-pot hand nets 300 - 100 = 200 chips = 20 BB.
        var exactInverse = 1; var exactEquity = 20;
        var counts = new long[9];
        // Walks all C(52,5) = 2,598,960 five-card masks and tallies the category taken from bits
        // 24 and up.
        for (var a = 0; a < 48; a++)
            for (var b = a + 1; b < 49; b++)
                for (var c = b + 1; c < 50; c++)
                    for (var d = c + 1; d < 51; d++)
                        for (var e = d + 1; e < 52; e++)
                            counts[HoldemEquity.Rank((1UL << a) | (1UL << b) | (1UL << c) | (1UL << d) | (1UL << e)) >> 24]++;
        // These are the standard counts of five-card hands per category, from high card up to
        // straight flush.
        Check(counts.SequenceEqual(new long[] { 1302540, 1098240, 123552, 54912, 10200, 5108, 3744, 624, 40 }), "Five-card category enumeration failed: " + string.Join(",", counts));
        // A fixed seed makes the 3,000 random seven-card deals repeat on every run.
        var random = new Random(38217);
        for (var trial = 0; trial < 3000; trial++)
        {
            var cards = Enumerable.Range(0, 52).OrderBy(_ => random.Next()).Take(7).ToArray();
            var expected = 0;
            // Takes the best of the 21 five-card subsets of seven cards as the reference value.
            for (var a = 0; a < 3; a++) for (var b = a + 1; b < 4; b++) for (var c = b + 1; c < 5; c++) for (var d = c + 1; d < 6; d++) for (var e = d + 1; e < 7; e++)
                        expected = Math.Max(expected, RefFive(new[] { cards[a], cards[b], cards[c], cards[d], cards[e] }));
            Check(HoldemEquity.Rank(HoldemEquity.Mask(cards)) == expected, "Seven-card evaluator differs from independent 21-subset reference");
        }
        // AA against KK on Ac Ks 2c 3d leaves 44 river cards, and only Kc wins for KK, so exact
        // enumeration should give 43/44 = 97.727…% of the pot.
        var straightEquity = HoldemEquity.Expected(new[] { M(new[] { "Ah", "Ad" }), M(new[] { "Kh", "Kd" }) }, new[] { "Ac", "Ks", "2c", "3d" }.Select(HoldemEquity.Card).ToArray(), new[] { new HoldemEquity.Pot(100, new[] { 0, 1 }) }, "turn");
        Check(!straightEquity.Simulated && straightEquity.Runs == 44 && Math.Abs(straightEquity.Gross - 97.72727272727273) < 1e-9, "Exact one-out turn equity");
        // A royal flush on the board plays for both players, so the pot must split exactly 50/50.
        var tie = HoldemEquity.Expected(new[] { M(new[] { "2c", "3d" }), M(new[] { "4c", "5d" }) }, new[] { "As", "Ks", "Qs", "Js", "Ts" }.Select(HoldemEquity.Card).ToArray(), new[] { new HoldemEquity.Pot(100, new[] { 0, 1 }) }, "split");
        Check(tie.Gross == 50, "Board plays / split pot equity");
        // Two identical preflop calls must run the simulation and give equal results, which checks
        // that repeated runs are reproducible; AA against KK must land between 80% and 85%.
        var m1 = HoldemEquity.Expected(new[] { M(new[] { "Ah", "Ad" }), M(new[] { "Kh", "Kd" }) }, Array.Empty<int>(), new[] { new HoldemEquity.Pot(100, new[] { 0, 1 }) }, "same-seed");
        var m2 = HoldemEquity.Expected(new[] { M(new[] { "Ah", "Ad" }), M(new[] { "Kh", "Kd" }) }, Array.Empty<int>(), new[] { new HoldemEquity.Pot(100, new[] { 0, 1 }) }, "same-seed");
        Check(m1.Simulated && m1.Gross == m2.Gross && m1.Gross > 80 && m1.Gross < 85, "Reproducible preflop Monte Carlo");
        var refunded = new HandAnalysisRecord { Raw = HU("Hero: raises 90 to 100\nB: folds", "Uncalled bet (90) returned to Hero", "Hero collected 20 from pot", "Total pot 20 | Rake 0\nSeat 1: Hero collected (20)") };
        HandProfitEngine.Compute(refunded);
        // The 90 uncalled chips return to Hero, and a hand that ends on a fold is neither an EV
        // candidate nor a showdown.
        Check(refunded.NetBB == exactInverse && refunded.AdjustedBB == exactInverse && !refunded.EVCandidate && !refunded.AtShowdown, "Uncalled bet refund and non-showdown net");
        // Hero is all-in for 100 and so can win only the 300 main pot; B and C contest a 200 side
        // pot.
        var multiway = new HandAnalysisRecord { Id = "SIDE", Raw = "Poker Hand #SIDE: Tournament #1, Test Hold'em No Limit - Level1(5/10) - 2026/10/25 11:50:09\nTable '1' 3-max Seat #3 is the button\nSeat 1: Hero (100 in chips)\nSeat 2: B (200 in chips)\nSeat 3: C (200 in chips)\nHero: posts small blind 5\nB: posts big blind 10\n*** HOLE CARDS ***\nDealt to Hero [Ah Ad]\nC: calls 10\nHero: calls 5\nB: checks\n*** FLOP *** [Ac Ks Qc]\nHero: checks\nB: checks\nC: checks\n*** TURN *** [Ac Ks Qc] [2s]\nHero: bets 90 and is all-in\nB: raises 100 to 190 and is all-in\nC: calls 190 and is all-in\nHero: shows [Ah Ad]\nB: shows [Kh Kd]\nC: shows [Qh Qd]\n*** RIVER *** [Ac Ks Qc 2s] [3c]\n*** SHOWDOWN ***\nHero collected 300 from pot\nB collected 200 from pot\n*** SUMMARY ***\nTotal pot 500 | Rake 0\nSeat 1: Hero (small blind) showed [Ah Ad] and won (300)\nSeat 2: B (big blind) showed [Kh Kd] and won (200)\nSeat 3: C (button) showed [Qh Qd] and lost" };
        HandProfitEngine.Compute(multiway);
        // Adjusted BB must come from Hero's equity in the main pot alone, so it differs from the
        // 20 BB actual result.
        Check(multiway.NetBB == exactEquity && multiway.EVComputed && !multiway.EVSimulated && Math.Abs((double)multiway.AdjustedBB!.Value - 18.571428571428573) < 1e-8, "Multiway side pot EV must exclude a side pot Hero cannot win: " + multiway.ProfitNote);
        // Adds an action after the river to the same hand; EV must then be left unadjusted, with
        // adjusted equal to actual.
        var late = new HandAnalysisRecord { Id = "LATE", Raw = multiway.Raw.Replace("Hero: bets 90 and is all-in", "Hero: bets 90 and is all-in").Replace("*** RIVER *** [Ac Ks Qc 2s] [3c]", "*** RIVER *** [Ac Ks Qc 2s] [3c]\nB: checks") };
        HandProfitEngine.Compute(late);
        Check(late.NetBB == exactEquity && late.EVCandidate && !late.EVComputed && late.AdjustedBB == late.NetBB, "Future actions must not introduce hindsight bias");
        // Removes C's shown cards so that one all-in hand is unknown; the note must mention the
        // unknown cards and no equity is computed.
        var unknown = new HandAnalysisRecord { Id = "UNKNOWN", Raw = multiway.Raw.Replace("C: shows [Qh Qd]", "").Replace("Seat 3: C (button) showed [Qh Qd] and lost", "Seat 3: C (button) mucked") };
        HandProfitEngine.Compute(unknown);
        Check(unknown.NetBB == exactEquity && unknown.EVCandidate && !unknown.EVComputed && unknown.AdjustedBB == unknown.NetBB && unknown.ProfitNote.Contains("desconocidas"), "Missing cards must not fabricate equity");
        // A total pot one chip short of what was collected must leave both results empty instead
        // of a guessed value.
        var bad = new HandAnalysisRecord { Id = "BADPOT", Raw = multiway.Raw.Replace("Total pot 500", "Total pot 499") };
        HandProfitEngine.Compute(bad);
        Check(!bad.NetBB.HasValue && !bad.AdjustedBB.HasValue, "Unreconciled ledgers must not fabricate results");
        // Only hands newly added from the archive are checked, since the import starts from an
        // empty book.
        var record = HandAnalysisStore.Import(zip, new HandAnalysisBook());
        handsBook.Hands = record.Added;
        CalculateHandResults(handsBook);
        var imported = handsBook.Hands;
        // Lists up to four unreconciled hands with their notes to help diagnose a failure.
        Check(imported.Count == 17379 && imported.All(h => h.NetBB.HasValue), "Every supplied hand must reconcile. " + string.Join(";", imported.Where(h => !h.NetBB.HasValue).Take(4).Select(h => h.Id + ": " + h.ProfitNote)));
        var independentNet = imported.Sum(h => h.NetBB!.Value);
        Check(Math.Abs(independentNet - -357.2616763412698412698412228m) < 0.000000001m, "Independent ledger net BB differs");
        // Showdown and non-showdown sums must add back to the total within rounding.
        Check(Math.Abs(imported.Where(h => h.AtShowdown).Sum(h => h.NetBB!.Value) + imported.Where(h => !h.AtShowdown).Sum(h => h.NetBB!.Value) - independentNet) < 0.000000001m, "Showdown/non-showdown decomposition");
        // Hands whose EV could not be computed must keep the actual result as the adjusted one.
        Check(imported.Where(h => h.EVCandidate && !h.EVComputed).All(h => h.NetBB == h.AdjustedBB), "Unsupported EV must retain actual, not invented equity");
        // Writes the book to HandsPath, replacing the saved hands, then reloads it to confirm each
        // hand stores ProfitVersion 1.
        HandAnalysisStore.Save(HandsPath, handsBook);
        Check(HandAnalysisStore.Load(HandsPath).Hands.All(h => h.ProfitVersion == 1), "Results cache persistence");
        // Renders the first tab and scrolls to fixed points before each screenshot so the captures
        // show the profit tables.
        handsTabIndex = 0;
        ShowHandAnalysis();
        UpdateLayout();
        var tabs = handsContent.Children.OfType<TabControl>().Single();
        var scroll = (ScrollViewer)handsPanel.Children[0];
        scroll.ScrollToVerticalOffset(tabs.TranslatePoint(new Point(), (UIElement)scroll.Content).Y - 5);
        UpdateLayout(); CaptureWindow("hands-profit-preview.png");
        // Walks a fixed nesting of panels in the first tab to find the last Border, which is used
        // only as a scroll target.
        var hero = ((StackPanel)((StackPanel)((TabItem)tabs.Items[0]).Content).Children[0]).Children.OfType<Border>().Last();
        scroll.ScrollToVerticalOffset(hero.TranslatePoint(new Point(), (UIElement)scroll.Content).Y - 60);
        UpdateLayout(); CaptureWindow("hands-position-profit-preview.png");
        tabs.SelectedIndex = 1;
        UpdateLayout(); scroll.ScrollToVerticalOffset(tabs.TranslatePoint(new Point(), (UIElement)scroll.Content).Y - 70);
        UpdateLayout(); CaptureWindow("hands-readable-preview.png");
        // Records the totals, BB/100 and the counts of unadjusted hands by reason next to the
        // executable.
        var evidence = System.IO.Path.Combine(AppContext.BaseDirectory, "hand-profit-validation.txt");
        File.WriteAllLines(evidence, new[] { "PASS: all 2,598,960 five-card categories; 3,000 independent seven-card comparisons; exact equity, tie, deterministic Monte Carlo, refunds, multiway side pots, future-action exclusion; 17,379 ledgers reconcile with independent Python total; SD/non-SD identity; persistence and UI.",
            "NetBB=" + independentNet, "BB/100=" + (independentNet * 100 / imported.Count), "AdjustedBB=" + imported.Sum(h => h.AdjustedBB!.Value), "EV BB/100=" + (imported.Sum(h => h.AdjustedBB!.Value) * 100 / imported.Count),
            "Candidates=" + imported.Count(h => h.EVCandidate) + ", adjusted=" + imported.Count(h => h.EVComputed) + ", MC=" + imported.Count(h => h.EVSimulated),
            "Unadjusted reasons: " + string.Join("; ", imported.Where(h => h.EVCandidate && !h.EVComputed).GroupBy(h => h.ProfitNote).Select(g => g.Count() + " " + g.Key)) });
    }
    /// <summary>
    /// Rounds to two decimals first, so a value such as -0.004 that displays as 0.00 gets the
    /// neutral color.
    /// </summary>
    private static string HandSignedColor(double value) => Math.Round(value, 2) < 0 ? "#F28494" : Math.Round(value, 2) > 0 ? "#70D99A" : "#B9B0C7";
    /// <summary>
    /// Text that fails to parse under HandCulture gets the neutral color instead of throwing.
    /// </summary>
    private static string HandSignedColor(string value) => decimal.TryParse(value, NumberStyles.Number, HandCulture, out var amount) ? HandSignedColor((double)amount) : "#B9B0C7";
    private static string BB(decimal value) => value.ToString("N2", HandCulture);

    /// <summary>
    /// Recomputes only hands that are not excluded and not already at ProfitVersion 1, so repeated
    /// calls skip cached results. Compute runs at the same time on different records with at most
    /// four threads, so it must not share mutable state between records.
    /// </summary>
    private static void CalculateHandResults(HandAnalysisBook book)
    {
        Parallel.ForEach(book.Hands.Where(h => h.Exclusion.Length == 0 && h.ProfitVersion != 1), new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) }, HandProfitEngine.Compute);
    }

    /// <summary>
    /// async void UI handler: all errors are caught inside, since an exception escaping here could
    /// not be observed by a caller.
    /// </summary>
    private async void CalculateHandsResults()
    {
        // Blocks re-entry while a run is active and does nothing after an earlier failure.
        if (handsBusy || handsFailed) return;
        handsBusy = true; handsPanel.IsEnabled = false; handsMessage.Text = "Reconstruyendo pozos y calculando equity de all-ins… La simulación preflop puede tardar.";
        try
        {
            // Computes on copies so that a failed calculation or save leaves handsBook and the
            // display unchanged.
            var candidate = new HandAnalysisBook { Hands = handsBook.Hands.Select(h => h.Copy()).ToList() };
            await Task.Run(() => CalculateHandResults(candidate));
            // The save runs before the swap, so the screen shows new results only once they are
            // stored.
            await Task.Run(() => HandAnalysisStore.Save(HandsPath, candidate));
            handsBook = candidate; handsTabIndex = 0; RenderHands();
            handsMessage.Text = "Resultados y all-in EV calculados y guardados. Las monedas del torneo no se mezclan: este informe usa BB.";
        }
        catch (Exception error) { handsMessage.Text = "No se guardaron los nuevos cálculos: " + error.Message; }
        finally { handsBusy = false; handsPanel.IsEnabled = true; }
    }
}
