/*
 * Turns one raw hand-history text into a HandAnalysisRecord with id, start time, player count,
 * hero stack in big blinds, hero position and a dictionary of boolean opportunity flags. Parse
 * first marks unsupported formats through Exclusion and returns early. Otherwise it reads seats,
 * button and blind posts from the text before the hole cards and collects every fold, check, call,
 * bet and raise line tagged with its street. It then replays preflop and the three postflop
 * streets while tracking each player's remaining chips, chips committed and who is still in the
 * hand. Apart from VPIP and PFR, flags go through Set, which keeps the first value written for a
 * key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Parses hand histories into per-hand analysis records.
/// </summary>
public static class HandAnalysisEngine
{
    /// <summary>
    /// Money and dates are parsed with this culture, so results do not depend on the machine's
    /// regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static HandAnalysisEngine()
    {
        // Parse uses the static Regex methods with many patterns, including a per-hero escaped
        // pattern near the end, so the shared cache is kept at 128 entries or more.
        Regex.CacheSize = Math.Max(128, Regex.CacheSize);
    }

    /// <summary>
    /// Street is 0 for preflop, 1 flop, 2 turn and 3 river. Amount is the number after the verb,
    /// and To is the total after "to" on raises.
    /// </summary>
    sealed class ActionData
    {
        public int Street;
        public string Player = "";
        public string Verb = "";
        public decimal Amount;
        public decimal To;
        public bool AllIn;
    }

    /// <summary>
    /// Commas and currency symbols are stripped and only a decimal point is allowed, so "$1,234.50"
    /// gives 1234.50, while a sign or any other character makes decimal.Parse throw.
    /// </summary>
    static decimal Money(string text)
    {
        return decimal.Parse(text.Replace(",", "").Replace("$", "").Replace("€", "").Replace("¥", ""), NumberStyles.AllowDecimalPoint, Inv);
    }

    /// <summary>
    /// Returns capture group 1 of the first multiline match, so every pattern passed here must
    /// define that group.
    /// </summary>
    static string Need(string raw, string pattern)
    {
        var m = Regex.Match(raw, pattern, RegexOptions.Multiline);
        if (!m.Success) throw new InvalidDataException("Falta un dato obligatorio del historial.");
        return m.Groups[1].Value;
    }

    public static HandAnalysisRecord Parse(string raw)
    {
        // The converted text is parsed again, and its "GG:" prefix of three characters is swapped,
        // so "GG:123" becomes "COIN:123". Raw is then set back to the unconverted text.
        if (raw.StartsWith("CoinPoker Hand #", StringComparison.Ordinal))
        {
            var coin = Parse(CoinHandHistory.ForAnalysis(raw));
            coin.Id = "COIN:" + coin.Id.Substring(3);
            coin.Raw = raw;
            return coin;
        }
        string header = raw.Split('\n')[0];
        var h = new HandAnalysisRecord { Id = "GG:" + Need(raw, @"^Poker Hand #([^:]+):"), Raw = raw,
            Started = DateTime.ParseExact(Need(header, @" - (\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2})"), "yyyy/MM/dd HH:mm:ss", Inv) };
        // Excluded hands return with only Id, Raw, Started and Exclusion set, before the summary
        // check and before any seat is read.
        if (Regex.IsMatch(header, "Flipout|Flip[ -]out|Flip & Go|Short Deck|6\\+ Hold", RegexOptions.IgnoreCase)) { h.Exclusion = "Flipout o fase flip"; return h; }
        if (!header.Contains("Hold'em No Limit", StringComparison.Ordinal)) { h.Exclusion = "Modalidad diferente de Hold’em NL"; return h; }
        if (header.Contains("AoF", StringComparison.OrdinalIgnoreCase) || header.Contains("All-in or Fold", StringComparison.OrdinalIgnoreCase)) { h.Exclusion = "All-in or Fold"; return h; }
        if (raw.Contains("FIRST FLOP") || raw.Contains("SECOND FLOP") || raw.Contains("straddle", StringComparison.OrdinalIgnoreCase)) { h.Exclusion = "Run it twice o straddle no compatible"; return h; }
        if (!raw.Contains("*** SUMMARY ***")) throw new InvalidDataException("Mano incompleta: falta el resumen.");
        var start = raw.Split("*** HOLE CARDS ***")[0];
        // Maps player name to (seat number, starting stack). A repeated name makes ToDictionary
        // throw.
        var seats = Regex.Matches(start, @"^Seat (\d+): (.+) \(([$€¥]?[\d,.]+) in chips\)", RegexOptions.Multiline).Cast<Match>().ToDictionary(m => m.Groups[2].Value, m => (int.Parse(m.Groups[1].Value), Money(m.Groups[3].Value)));
        string hero = Need(raw, @"^Dealt to (.+) \[[^\]]+\]");
        if (!seats.ContainsKey(hero)) throw new InvalidDataException("Hero no está sentado.");
        int button = int.Parse(Need(start, @"Seat #(\d+) is the button"));
        // The big blind is the second amount in the header's "LevelN(small/big)" text.
        decimal big = Money(Need(header, @"Level\d+\([$€¥]?[\d,.]+/([$€¥]?[\d,.]+)"));
        if (big <= 0) throw new InvalidDataException("Ciega mayor inválida.");
        string sb = Need(start, @"^(.+): posts small blind "), bb = Need(start, @"^(.+): posts big blind ");
        if (!seats.ContainsKey(sb) || !seats.ContainsKey(bb)) throw new InvalidDataException("Ciegas sin jugador.");
        h.Players = seats.Count; h.StackBB = seats[hero].Item2 / big;
        // Players are sorted by clockwise distance from the big blind's seat, and the big blind is
        // then moved from first to last. With six seats and BB in seat 3, this gives 4,5,6,1,2,3.
        var order = seats.OrderBy(p => (p.Value.Item1 - seats[bb].Item1 + 100) % 100).Select(p => p.Key).ToList();
        order.Remove(bb); order.Add(bb); var positions = new Dictionary<string, string> { { sb, "SB" }, { bb, "BB" } };
        var btn = seats.Where(p => p.Value.Item1 == button).Select(p => p.Key).FirstOrDefault();
        if (btn != null && btn != sb && btn != bb) positions[btn] = "BTN";
        var fixedP = order.Where(p => !positions.ContainsKey(p)).ToArray();
        // Players without a label are named from the back of the order: the last is CO, the one
        // before it HJ, and the third from last MP only when there are more than three of them.
        // Everyone else is EP, so four give EP, MP, HJ, CO and three give EP, HJ, CO.
        for (int i = 0; i < fixedP.Length; i++) { int left = fixedP.Length - i; positions[fixedP[i]] = left == 1 ? "CO" : left == 2 ? "HJ" : left == 3 && fixedP.Length > 3 ? "MP" : "EP"; }
        h.Position = positions[hero];
        // Antes reduce remaining chips but not committed, because committed measures only what
        // counts toward the preflop amount to call.
        var remaining = seats.ToDictionary(p => p.Key, p => p.Value.Item2);
        var committed = seats.ToDictionary(p => p.Key, p => 0m);
        foreach (Match m in Regex.Matches(start, @"^(.+): posts (the ante|small blind|big blind) ([$€¥]?[\d,.]+)", RegexOptions.Multiline))
            if (remaining.ContainsKey(m.Groups[1].Value)) { decimal amt = Money(m.Groups[3].Value); remaining[m.Groups[1].Value] -= amt; if (m.Groups[2].Value != "the ante") committed[m.Groups[1].Value] += amt; }
        var actions = new List<ActionData>();
        int street = 0;
        int actionIndex = raw.IndexOf("*** HOLE CARDS ***", StringComparison.Ordinal);
        // IndexOf returns -1 when the marker is missing, and Substring then throws.
        var postHoleLines = raw.Substring(actionIndex).Split('\n');
        foreach (string rawLine in postHoleLines)
        {
            string line = rawLine.Trim(); if (line.StartsWith("*** SUMMARY")) break;
            if (line.StartsWith("*** FLOP")) street = 1; else if (line.StartsWith("*** TURN")) street = 2; else if (line.StartsWith("*** RIVER")) street = 3;
            // Lines without a matching verb, such as posts, shows and chat, are skipped. The
            // greedy name group runs up to the last ": verb" on the line.
            var m = Regex.Match(line, @"^(.+): (folds|checks|calls|bets|raises)(?: ([$€¥]?[\d,.]+))?(?: to ([$€¥]?[\d,.]+))?");
            if (!m.Success) continue;
            if (!seats.ContainsKey(m.Groups[1].Value)) throw new InvalidDataException("Acción de jugador desconocido.");
            var a = new ActionData { Player = m.Groups[1].Value, Verb = m.Groups[2].Value, Street = street, Amount = m.Groups[3].Success ? Money(m.Groups[3].Value) : 0, To = m.Groups[4].Success ? Money(m.Groups[4].Value) : 0, AllIn = line.Contains("all-in") };
            if (a.Verb == "raises" && !m.Groups[4].Success) throw new InvalidDataException("Subida sin importe final.");
            actions.Add(a);
        }
        var pre = actions.Where(a => a.Street == 0).ToArray();
        h.Rates["VPIP"] = pre.Any(a => a.Player == hero && (a.Verb == "calls" || a.Verb == "raises"));
        h.Rates["PFR"] = pre.Any(a => a.Player == hero && a.Verb == "raises");
        // This first pass flags a short raise. Each raise increment must be at least the last full
        // increment, starting from the big blind. With a big blind of 2, a raise to 6 sets the
        // increment to 4, and a later raise to 9 adds only 3, so ShortRaise is set.
        decimal bet = big, minRaise = big;
        foreach (var a in pre.Where(a => a.Verb == "raises"))
        {
            decimal inc = a.To - bet;
            if (inc < minRaise) h.ShortRaise = true; else minRaise = inc;
            bet = Math.Max(bet, a.To);
        }
        var alive = seats.Keys.ToHashSet();
        int raises = 0, callsAfter = 0;
        // callsAfter counts calls since the last raise. oppCalled and oppRaised record that the
        // hero has already called or raised. nonHeroColdCall holds whether the first raise came
        // with no calls before it.
        string open = null, firstRaiser = null; bool oppCalled = false, oppRaised = false, sawAllIn = false, nonHeroColdCall = false;
        bet = big; minRaise = big;
        foreach (var a in pre)
        {
            decimal before = committed[a.Player];
            bool hasChips = remaining[a.Player] > 0;
            bool raise = a.Verb == "raises";
            if (a.Player == hero && hasChips && !h.ShortRaise)
            {
                // all is true when the hero can call and still add a minimum raise. With bet 6,
                // the hero already in for 2 and a minimum increment of 4, this needs 8 remaining.
                bool all = remaining[hero] >= Math.Max(0, bet - before) + minRaise;
                if (!oppCalled && raises == 0 && callsAfter == 0) { Set("RFI", raise); Set("RFI." + h.Position, raise); }
                if (raises == 1 && all) { Set("3bet", raise); Set("3bet." + h.Position, raise); if (callsAfter > 0) Set("Squeeze", raise); if (!sawAllIn) Set("3bet.nAI", raise); }
                if (raises == 1 && !oppCalled) { Set("ColdCall", a.Verb == "calls"); Set("ColdCall." + h.Position, a.Verb == "calls"); }
                if (raises == 2 && all) Set("4bet", raise);
                if (raises == 2 && oppRaised && firstRaiser == hero) Set("Fold3bet", a.Verb == "folds");
                // The BB steal-defence flag needs a single raise from CO, BTN or SB, with no calls
                // before or after it.
                if (raises == 1 && h.Position == "BB" && nonHeroColdCall && firstRaiser != null && new[] { "CO", "BTN", "SB" }.Contains(positions[firstRaiser]) && callsAfter == 0 && !oppCalled)
                { Set("BBFoldSteal", a.Verb == "folds"); Set("BBFoldSteal." + positions[firstRaiser], a.Verb == "folds"); }
            }
            if (a.Verb == "folds") alive.Remove(a.Player);
            // minRaise grows only on a full raise, which matches the first pass.
            if (raise) { if (raises == 0) { firstRaiser = a.Player; nonHeroColdCall = callsAfter == 0; } raises++; callsAfter = 0; open = a.Player; decimal inc = a.To - bet; if (inc >= minRaise) minRaise = inc; bet = Math.Max(bet, a.To); }
            if (a.Verb == "calls") callsAfter++;
            // A raise adds To minus what the player already has in: a big blind of 2 raising to 6
            // adds 4. A call adds its Amount.
            decimal add = raise ? a.To - before : a.Verb == "calls" ? a.Amount : 0;
            remaining[a.Player] -= add;
            committed[a.Player] += add;
            // An all-in line sets the stack to zero whatever the arithmetic gave, so later steps
            // treat the player as out of chips.
            if (a.AllIn) remaining[a.Player] = 0;
            if (a.Player == hero && (a.Verb == "calls" || raise)) { oppCalled = true; if (raise) oppRaised = true; }
            sawAllIn |= a.AllIn;
        }
        // Hands with a short raise get no postflop or showdown flags.
        if (h.ShortRaise) return h;
        string pfa = open;
        string pfcb = pfa;
        bool saw = true;
        // In postflop order, seats run clockwise from the one after the button, and the button
        // gets 100 so it sorts last. With button 3 of 6, this gives 4,5,6,1,2,3.
        var ord = seats.OrderBy(p => p.Value.Item1 == button ? 100 : (p.Value.Item1 - button + 100) % 100).Select(p => p.Key).ToArray();
        for (int st = 1; st <= 3; st++)
        {
            var acts = actions.Where(a => a.Street == st).ToArray();
            // Once a street has no actions, saw stays false for later streets, and pfcb is cleared
            // for the next one.
            if (acts.Length == 0) { saw = false; pfcb = null; continue; }
            var committedStreet = seats.ToDictionary(p => p.Key, p => 0m);
            bool hu = alive.Count == 2;
            var actors = ord.Where(p => alive.Contains(p)).ToArray();
            bool ip = actors.Length > 0 && actors.Last() == hero;
            // end means the hero has checked, and evt means the previous street's aggressor has
            // checked. skipped and responded make sure only the hero's first decision and first
            // reply to aggression are recorded.
            bool firstAgg = false, end = false, evt = false, facedCbet = false, skipped = false, responded = false;
            string firstAggressor = null;
            foreach (var a in acts)
            {
                bool isBet = a.Verb == "bets", raise = a.Verb == "raises";
                bool hasChips = remaining[a.Player] > 0;
                bool opp = alive.Any(p => p != a.Player && remaining[p] > 0);
                // This is a continuation bet: the first bet of the street by the preflop
                // aggressor, who has bet every earlier street.
                bool pfcbattempt = isBet && !firstAgg && a.Player == pfa && saw;
                if (a.Player == hero && hasChips)
                {
                    if (!firstAgg && opp && !skipped)
                    { skipped = true; if (hero == pfa && saw && !h.ShortRaise) Mark("Cbet" + st, isBet, hu, ip); if (st == 3) Mark("RiverBet", isBet, hu, ip); if (pfcb != null && pfcb != hero && alive.Contains(pfcb) && remaining[pfcb] > 0 && !evt) Mark("Donk" + st, isBet, hu, ip); if (pfcb != null && pfcb != hero && evt) Mark("BetMissed" + st, isBet, hu, ip); }
                    if (firstAgg && !responded)
                    { responded = true; if (facedCbet && firstAggressor == pfa) Mark("FoldCbet" + st, a.Verb == "folds", hu, ip); if (end) { Mark("XR" + st, raise, hu, ip); Mark((hero == pfa ? "XRpfa" : "XRnotPfa") + st, raise, hu, ip); if (hero == pfa && saw) { Mark("SkippedFold" + st, a.Verb == "folds", hu, ip); Mark("SkippedXR" + st, raise, hu, ip); } } if (ip) Mark("RaiseIP" + st, raise, hu, ip); }
                }
                if (a.Verb == "checks") { if (a.Player == hero) end = true; if (a.Player == pfcb) evt = true; }
                if (a.Verb == "folds") alive.Remove(a.Player);
                if (isBet || raise) { firstAgg = true; firstAggressor = a.Player; if (pfcbattempt) facedCbet = true; else if (raise) facedCbet = false; }
                // On postflop streets, a raise adds To minus the player's chips already in on this
                // street.
                decimal add = raise ? a.To - committedStreet[a.Player] : a.Verb == "calls" || isBet ? a.Amount : 0m;
                remaining[a.Player] -= add;
                committedStreet[a.Player] += add;
                if (a.AllIn) remaining[a.Player] = 0;
            }
            // saw stays true only while the preflop aggressor keeps betting each street.
            saw = acts.Any(a => a.Player == pfa && a.Verb == "bets") && saw;
            pfcb = firstAggressor;
        }
        var sm = raw.Substring(raw.IndexOf("*** SUMMARY ***", StringComparison.Ordinal));
        // Only players whose summary line says "showed [" count as shown. WonSD is set only when
        // the hero showed against at least one other player.
        var shown = Regex.Matches(sm, @"^Seat \d+: (.+?)(?: \([^\r\n]*?\))? showed \[", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        if (shown.Contains(hero) && shown.Length >= 2)
        {
            string line = sm.Split('\n').FirstOrDefault(l => Regex.IsMatch(l, @"^Seat \d+: " + Regex.Escape(hero) + @"(?: |$)")) ?? "";
            Set("WonSD", line.Contains(" and won (") || line.Contains(" collected ("));
        }
        return h;

        // The first value written for a key wins, so later chances in the same hand never
        // overwrite it.
        void Set(string key, bool value)
        {
            if (!h.Rates.ContainsKey(key)) h.Rates[key] = value;
        }

        // Writes the base key and the IP or OOP variant, plus the HU variant when exactly two
        // players began the street.
        void Mark(string key, bool value, bool headsUp, bool inPosition)
        {
            Set(key, value);
            if (headsUp) Set(key + ".HU", value);
            Set(key + (inPosition ? ".IP" : ".OOP"), value);
        }
    }
}
