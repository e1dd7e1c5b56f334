/*
 * Estimates how much of one or more pots player 0 wins on average in Texas hold'em. Cards are
 * indices 0–51 packed into a 64-bit mask, and Rank turns any card mask into one integer where
 * larger means stronger. Expected scores every player on each completed board, splits each pot
 * among its best hands, and averages player 0's take. It enumerates every runout when at most two
 * board cards are missing and samples deterministically otherwise.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

public static class HoldemEquity
{
    public const int PreflopSamples = 50000;

    /// <summary>
    /// The index is suit * 13 + rank, with ranks 0 (deuce) to 12 (ace) and suits in the order c, d,
    /// h, s, so "Ah" gives 2 * 13 + 12 = 38.
    /// </summary>
    public static int Card(string value)
    {
        if (value.Length != 2) throw new FormatException("Carta inválida");
        int rank = "23456789TJQKA".IndexOf(char.ToUpperInvariant(value[0]));
        int suit = "cdhs".IndexOf(char.ToLowerInvariant(value[1]));
        if (rank < 0 || suit < 0) throw new FormatException("Carta inválida");
        return suit * 13 + rank;
    }

    public static ulong Mask(System.Collections.Generic.IEnumerable<int> cards)
    {
        ulong value = 0;
        foreach (var card in cards)
        {
            var bit = 1UL << card;
            if ((value & bit) != 0) throw new FormatException("Cartas repetidas");
            value |= bit;
        }
        return value;
    }

    private static int Top(int bits) => BitOperations.Log2((uint)bits);

    /// <summary>
    /// Gives the top rank of the highest five-in-a-row, from ace-high (ranks 8–12, returns 12) down
    /// to six-high (ranks 0–4, returns 4). The ace-to-five wheel returns 3, and -1 means there is
    /// no straight.
    /// </summary>
    private static int Straight(int bits)
    {
        for (int high = 12; high >= 4; high--)
            if ((bits >> (high - 4) & 0b11111) == 0b11111) return high;
        if ((bits & 0b1_0000_0000_1111) != 0b1_0000_0000_1111) return -1;
        return 3;
    }

    /// <summary>
    /// The category goes in bits 24 and up, and the take highest ranks fill nibbles from bit 20
    /// downward. Callers shift the result right by 4 so the kickers land below a rank already
    /// placed at bit 20.
    /// </summary>
    private static int Pack(int category, int bits, int take)
    {
        int value = category << 24;
        for (int i = 0; i < take; i++)
        {
            int rank = Top(bits);
            value |= rank << (20 - i * 4);
            bits &= ~(1 << rank);
        }
        return value;
    }

    /// <summary>
    /// The result holds category 8 (straight flush) down to 0 (high card) in bits 24 and up, then
    /// the deciding ranks in nibbles, so plain integer comparison orders hands.
    /// </summary>
    public static int Rank(ulong mask)
    {
        int clubs = (int)(mask & 0x1FFF);
        int diamonds = (int)((mask >> 13) & 0x1FFF);
        int hearts = (int)((mask >> 26) & 0x1FFF);
        int spades = (int)((mask >> 39) & 0x1FFF);
        int any = clubs | diamonds | hearts | spades;
        int flushBits = BitOperations.PopCount((uint)clubs) >= 5 ? clubs :
            BitOperations.PopCount((uint)diamonds) >= 5 ? diamonds :
            BitOperations.PopCount((uint)hearts) >= 5 ? hearts :
            BitOperations.PopCount((uint)spades) >= 5 ? spades : 0;
        if (flushBits != 0)
        {
            int high = Straight(flushBits);
            if (high >= 0) return (8 << 24) | (high << 20);
        }
        int quads = clubs & diamonds & hearts & spades;
        if (quads != 0)
        {
            int rank = Top(quads);
            return (7 << 24) | (rank << 20) | (Top(any & ~(1 << rank)) << 16);
        }
        // three holds ranks present in at least three suits and pair ranks present in at least
        // two, so each trips rank is also in pair.
        int three = (clubs & diamonds & hearts) | (clubs & diamonds & spades) |
            (clubs & hearts & spades) | (diamonds & hearts & spades);
        int pair = (clubs & diamonds) | (clubs & hearts) | (clubs & spades) |
            (diamonds & hearts) | (diamonds & spades) | (hearts & spades);
        if (three != 0)
        {
            int trips = Top(three);
            // Any other rank with two or more cards, including a second trips, completes the full
            // house.
            int rest = pair & ~(1 << trips);
            if (rest != 0) return (6 << 24) | (trips << 20) | (Top(rest) << 16);
        }
        if (flushBits != 0) return Pack(5, flushBits, 5);
        int straightHigh = Straight(any);
        if (straightHigh >= 0) return (4 << 24) | (straightHigh << 20);
        if (three != 0)
        {
            int trips = Top(three);
            return (3 << 24) | (trips << 20) | (Pack(0, any & ~(1 << trips), 2) >> 4);
        }
        if (BitOperations.PopCount((uint)pair) >= 2)
        {
            int high = Top(pair);
            int low = Top(pair & ~(1 << high));
            return (2 << 24) | (high << 20) | (low << 16) | (Top(any & ~((1 << high) | (1 << low))) << 12);
        }
        if (pair != 0)
        {
            int rank = Top(pair);
            return (1 << 24) | (rank << 20) | (Pack(0, any & ~(1 << rank), 3) >> 4);
        }
        return Pack(0, any, 5);
    }

    public sealed record Pot(double Amount, int[] Eligible);
    public sealed record Estimate(double Gross, double StandardError, bool Simulated, int Runs);

    /// <summary>
    /// Each hole is a two-card mask, and Eligible lists indices into holes. Pots that do not
    /// include player 0 add nothing to the result.
    /// </summary>
    public static Estimate Expected(ulong[] holes, int[] board, Pot[] pots, string seed)
    {
        if (holes.Length < 2 || holes.Length > 10 || board.Length > 5) throw new FormatException("Mesa de equity no válida");
        var used = Mask(board);
        foreach (var hole in holes)
        {
            if (BitOperations.PopCount(hole) != 2 || (used & hole) != 0) throw new FormatException("Cartas inválidas o repetidas");
            used |= hole;
        }
        var deck = Enumerable.Range(0, 52).Where(c => ((long)used & (1L << c)) == 0).ToArray();
        ulong start = Mask(board);
        int draw = 5 - board.Length;
        var ranks = new int[holes.Length];
        double sum = 0, squares = 0;
        int runs = 0;
        void Add(ulong runout)
        {
            for (int i = 0; i < holes.Length; i++) ranks[i] = Rank(holes[i] | runout);
            double value = 0;
            foreach (var pot in pots)
            {
                if (!pot.Eligible.Contains(0)) continue;
                int best = -1, share = 0;
                foreach (var index in pot.Eligible)
                {
                    // Tied best ranks raise share, so a pot of 100 shared by players 0 and 2 pays
                    // player 0 50.
                    if (ranks[index] > best) { best = ranks[index]; share = 1; }
                    else if (ranks[index] == best) share++;
                }
                if (ranks[0] == best) value += pot.Amount / share;
            }
            sum += value;
            squares += value * value;
            runs++;
        }
        // On the flop with two players, the 45 unseen cards give 45 * 44 / 2 = 990 runouts.
        if (draw <= 2)
        {
            if (draw == 0) Add(start);
            else if (draw == 1) foreach (var card in deck) Add(start | (1UL << card));
            else
            {
                for (int a = 0; a < deck.Length - 1; a++)
                    for (int b = a + 1; b < deck.Length; b++) Add(start | (1UL << deck[a]) | (1UL << deck[b]));
            }
        }
        else
        {
            // The state comes from hashing the seed, so the same seed and cards reproduce the same
            // sampled estimate.
            ulong state = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(seed + ":equity-v1")), 0);
            ulong Next()
            {
                state ^= state >> 12;
                state ^= state << 25;
                state ^= state >> 27;
                return state * 0x2545F4914F6CDD1DUL;
            }
            // A zero xorshift state would stay zero forever, so it is replaced by 1.
            if (state == 0) state = 1;
            var swaps = new int[draw];
            for (int sample = 0; sample < PreflopSamples; sample++)
            {
                ulong runout = start;
                for (int i = 0; i < draw; i++)
                {
                    int swap = i + (int)(Next() % (ulong)(deck.Length - i));
                    swaps[i] = swap;
                    (deck[i], deck[swap]) = (deck[swap], deck[i]);
                    runout |= 1UL << deck[i];
                }
                Add(runout);
                // Undoing the swaps in reverse order restores deck, so every sample starts its
                // partial shuffle from the same order.
                for (int i = draw - 1; i >= 0; i--)
                {
                    int swap = swaps[i];
                    (deck[i], deck[swap]) = (deck[swap], deck[i]);
                }
            }
        }
        double gross = sum / runs;
        // Enumeration is exact, so its error is 0. Max(0, …) keeps rounding from producing a
        // negative variance.
        double error = draw > 2 ? Math.Sqrt(Math.Max(0, squares / runs - gross * gross) / (runs - 1)) : 0;
        return new Estimate(gross, error, draw > 2, runs);
    }
}
