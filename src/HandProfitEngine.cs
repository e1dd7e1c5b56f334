/*
 * Works out the hero's result for one poker hand history, in big blinds. Compute clears the
 * record's result fields and replays every line before the summary. Along the way it tracks each
 * player's total and per-street chips, uncalled-bet refunds, collections, shown cards and the
 * street of each first all-in. It then checks those figures against the summary's total pot and
 * stores the net result. When the hero stayed in to an all-in before the river with every
 * contender's cards known, it builds layered pots and replaces the net with an equity-based
 * expected result from HoldemEquity.Expected.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

public static class HandProfitEngine {
  /// <summary>
  /// Written to ProfitVersion on every call, whether the computation later succeeds or not.
  /// </summary>
  public const int Version = 1;

  /// <summary>
  /// Commas and the three currency signs are stripped before an invariant parse that allows only a
  /// decimal point, so "$1,234.50" gives 1234.50; an empty string throws FormatException, which
  /// Compute turns into a note.
  /// </summary>
  static decimal N(string text) {
    return decimal.Parse(text.Replace(",", "").Replace("$", "").Replace("€", "").Replace("¥", ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Returns the rank-and-suit tokens in text order, each mapped through HoldemEquity.Card; text
  /// without tokens yields an empty array.
  /// </summary>
  static int[] Cards(string text) {
    return Regex.Matches(text, "[2-9TJQKA][cdhs]").Cast<Match>().Select(m => HoldemEquity.Card(m.Value)).ToArray();
  }

  public static void Compute(HandAnalysisRecord hand) {
    // Every output field is reset first, so a failed run leaves no value from an earlier run on
    // the record.
    hand.ProfitVersion = Version;
    hand.NetBB = null;
    hand.AdjustedBB = null;
    hand.EVCandidate = hand.EVComputed = hand.EVSimulated = hand.AtShowdown = false;
    hand.EVErrorBB = 0;
    hand.ProfitNote = "";
    try {
      var body = CoinHandHistory.ForAnalysis(hand.Raw);
      var preflop = body.Split("*** HOLE CARDS ***")[0];
      var hero = Regex.Match(body, @"^Dealt to (.+) \[", RegexOptions.Multiline).Groups[1].Value;
      if (hero.Length == 0) throw new InvalidDataException("Hero sin cartas.");
      // The big blind is the second amount of the level tag, so "Level3($10/$20)" gives 20; a
      // missing tag makes N("") throw.
      var bigBlind = N(Regex.Match(body, @"Level\d+\([$€¥]?[\d,.]+/([$€¥]?[\d,.]+)").Groups[1].Value);
      // Seats are read only from the text before the hole-cards marker, so summary "Seat" lines
      // are not taken as stacks.
      var stacks = Regex.Matches(preflop, @"^Seat \d+: (.+) \(([$€¥]?[\d,.]+) in chips\)", RegexOptions.Multiline).Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => N(m.Groups[2].Value));
      var contributed = stacks.ToDictionary(p => p.Key, p => 0m);
      // Chips put in on the current street, needed because a raise line states the street total it
      // raises to.
      var street = stacks.ToDictionary(p => p.Key, p => 0m);
      var won = stacks.ToDictionary(p => p.Key, p => 0m);
      var active = stacks.Keys.ToHashSet();
      // Maps each all-in player to the stage it first happened on (0 preflop to 3 river); TryAdd
      // keeps the earliest.
      var allins = new Dictionary<string, int> { };
      var boards = new Dictionary<int, int[]> { { 0, [] } };
      var holes = new Dictionary<string, int[]> { };
      // The stage of every voluntary action, later used to find decisions made after the first
      // all-in.
      var actionStages = new List<int> { };
      var stage = 0;
      foreach (var raw in body.Split("*** SUMMARY ***")[0].Split('\n')) {
        var line = raw.Trim();
        if (line.StartsWith("*** FLOP") || line.StartsWith("*** TURN") || line.StartsWith("*** RIVER")) {
          stage = line.StartsWith("*** FLOP") ? 1 : line.StartsWith("*** TURN") ? 2 : 3;
          boards[stage] = Cards(line);
          // Street amounts restart at zero with each new board card marker.
          foreach (var player in stacks.Keys) street[player] = 0;
          continue;
        }
        var blind = Regex.Match(line, @"^(.+): posts (the ante|small blind|big blind) ([$€¥]?[\d,.]+)");
        if (blind.Success) {
          var player = blind.Groups[1].Value;
          var amount = N(blind.Groups[3].Value);
          contributed[player] += amount;
          // Antes go into the total but not the street figure, so a later "raises ... to" amount
          // is measured against blinds and bets only.
          if (blind.Groups[2].Value != "the ante") street[player] += amount;
          if (contributed[player] >= stacks[player]) allins.TryAdd(player, 0);
          continue;
        }
        var action = Regex.Match(line, @"^(.+): (folds|checks|calls|bets|raises)(?: ([$€¥]?[\d,.]+))?(?: to ([$€¥]?[\d,.]+))?");
        if (action.Success) {
          var player = action.Groups[1].Value;
          var kind = action.Groups[2].Value;
          actionStages.Add(stage);
          if (kind == "folds") active.Remove(player);
          // A raise adds its "to" amount minus what is already in on the street: with 2 in,
          // "raises 4 to 6" adds 4. Calls and bets add their amount, and folds and checks add 0.
          var amount = kind == "raises" ? N(action.Groups[4].Value) - street[player] : kind == "calls" || kind == "bets" ? N(action.Groups[3].Value) : 0;
          contributed[player] += amount;
          street[player] += amount;
          if (line.Contains("all-in") || contributed[player] >= stacks[player]) allins.TryAdd(player, stage);
          continue;
        }
        var refund = Regex.Match(line, @"^Uncalled bet \(([$€¥]?[\d,.]+)\) returned to (.+)$");
        if (refund.Success) {
          var player = refund.Groups[2].Value;
          var amount = N(refund.Groups[1].Value);
          // Refunds come off both totals, so contributed ends as what actually stayed in the pot.
          contributed[player] -= amount;
          street[player] -= amount;
          continue;
        }
        var collected = Regex.Match(line, @"^(.+) collected ([$€¥]?[\d,.]+) from");
        if (collected.Success) {
          // Amounts add up because one player can collect from several pots.
          won[collected.Groups[1].Value] += N(collected.Groups[2].Value);
          continue;
        }
        var shown = Regex.Match(line, @"^(.+): shows \[([^\]]+)\]");
        if (shown.Success) holes[shown.Groups[1].Value] = Cards(shown.Groups[2].Value);
      }
      var dealt = Regex.Match(body, @"^Dealt to " + Regex.Escape(hero) + @" \[([^\]]+)\]", RegexOptions.Multiline);
      // The hero's cards always come from the dealt line.
      holes[hero] = Cards(dealt.Groups[1].Value);
      var summary = body.Split("*** SUMMARY ***")[1];
      // Summary showdown lines may carry a parenthesised position after the name; the lazy name
      // group leaves it out, and these cards override any taken earlier.
      var beforeStarts = Regex.Matches(summary, @"^Seat \d+: (.+?)(?: \([^\r\n]*?\))? showed \[([^\]]+)\]", RegexOptions.Multiline).Cast<Match>().ToArray();
      foreach (var shown in beforeStarts) holes[shown.Groups[1].Value] = Cards(shown.Groups[2].Value);
      hand.AtShowdown = beforeStarts.Length >= 2 && beforeStarts.Any(m => m.Groups[1].Value == hero);
      var total = N(Regex.Match(summary, @"Total pot ([$€¥]?[\d,.]+)").Groups[1].Value);
      var deducted = Regex.Matches(summary, @"(?:Rake|Jackpot|Bingo|Fortune|Tax) ([$€¥]?[\d,.]+)").Cast<Match>().Sum(m => N(m.Groups[1].Value));
      // With a total pot of 100 and rake of 5, contributions must sum to 100 and collections to
      // 95.
      if (contributed.Values.Any(v => v < 0) || contributed.Values.Sum() != total || won.Values.Sum() + deducted != total) throw new InvalidDataException("Aportes, devoluciones y cobros no reconcilian con el pozo.");
      // Winning 95 after putting in 50 with a big blind of 2 gives 22.5.
      hand.NetBB = (won[hero] - contributed[hero]) / bigBlind;
      hand.AdjustedBB = hand.NetBB;
      // Still-active players who put in their whole stack and were flagged all-in.
      var lockedPlayers = active.Where(p => contributed[p] >= stacks[p] && allins.ContainsKey(p)).ToArray();
      if (!active.Contains(hero) || active.Count < 2 || lockedPlayers.Length == 0) return;
      // The earliest all-in street among them; at the river nothing is left to deal.
      var lockStreet = lockedPlayers.Min(p => allins[p]);
      if (lockStreet >= 3) return;
      hand.EVCandidate = true;
      if (deducted != 0) {
        hand.ProfitNote = "EV sin ajustar: deducciones del pozo no compatibles.";
        return;
      }
      // Any action after that street, or two or more active players with chips behind, leaves the
      // net result unadjusted.
      if (actionStages.Any(actionStage => actionStage > lockStreet) || active.Count(p => contributed[p] < stacks[p]) > 1) {
        hand.ProfitNote = "EV sin ajustar: decisiones posteriores al primer all-in.";
        return;
      }
      // The board needs exactly 0, 3 or 4 cards for a preflop, flop or turn lock.
      if (!boards.TryGetValue(lockStreet, out var board) || board.Length != (lockStreet == 0 ? 0 : lockStreet == 1 ? 3 : 4)) {
        hand.ProfitNote = "EV sin ajustar: board incompleto al all-in.";
        return;
      }
      // Hero is placed at index 0 and the rest are sorted by ordinal name, so pot eligibility can
      // test for index 0.
      var contenders = active.Where(p => contributed[p] > 0).OrderBy(p => p == hero ? 0 : 1).ThenBy(p => p, StringComparer.Ordinal).ToArray();
      if (contenders.Any(p => !holes.ContainsKey(p) || holes[p].Length != 2)) {
        hand.ProfitNote = "EV sin ajustar: cartas de un rival desconocidas.";
        return;
      }
      var pots = new List<HoldemEquity.Pot> { };
      decimal spent = 0;
      // Each distinct contribution level forms one layer, counting folded players' chips too. For
      // hero 100, villain 100, a short all-in 40 and a fold of 10, the layers are 40, 90 and 120,
      // summing to 250. Layers the hero cannot win are left out.
      foreach (var cap in contributed.Values.Where(v => v > 0).Distinct().OrderBy(v => v)) {
        var layer = (cap - spent) * contributed.Count(p => p.Value >= cap);
        var eligible = Enumerable.Range(0, contenders.Length).Where(i => contributed[contenders[i]] >= cap).ToArray();
        if (eligible.Length == 0) throw new InvalidDataException("Pozo lateral sin jugador elegible.");
        if (eligible.Contains(0)) pots.Add(new HoldemEquity.Pot((double)layer, eligible));
        spent = cap;
      }
      var simulation = HoldemEquity.Expected(contenders.Select(p => HoldemEquity.Mask(holes[p])).ToArray(), board, pots.ToArray(), hand.Id);
      // Gross is used as the hero's expected return, and the hero's contribution is subtracted
      // from it.
      hand.AdjustedBB = ((decimal)simulation.Gross - contributed[hero]) / bigBlind;
      hand.EVErrorBB = simulation.StandardError / (double)bigBlind;
      hand.EVSimulated = simulation.Simulated;
      hand.EVComputed = true;
    } catch (Exception error) when (error is InvalidDataException or FormatException or KeyNotFoundException or OverflowException or IndexOutOfRangeException) {
      // Only these exception types become a note, and the prefix tells whether the net result was
      // already stored.
      hand.ProfitNote = (hand.NetBB.HasValue ? "EV sin ajustar: " : "Resultado no calculado: ") + error.Message;
    }
  }
}
