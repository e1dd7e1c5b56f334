/*
 * Normalizes currency codes, formats amounts in their own currency and gives the USD value of one
 * unit of a currency. Rate reads Settings.UsdRates, the same code-to-USD map that ParseRates
 * builds from a downloaded USD-based quote, with USD always fixed at 1.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace OrbitaSchedule;

public static class FxConversion
{
    /// <summary>
    /// Blank or null means USD; otherwise the code is trimmed and upper-cased, so " eur " becomes
    /// "EUR".
    /// </summary>
    public static string Code(string currency) => string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim().ToUpperInvariant();

    public static string Native(decimal amount, string currency)
    {
        currency = Code(currency);
        var prefix = currency is "EUR" ? "€" : currency is "USD" ? "$" : currency is "GBP" ? "£" : "";
        // Only EUR, USD and GBP get a symbol prefix; any other code is appended instead, so
        // Native(5, "usdt") gives "5.00 USDT" and Native(3.456m, "EUR") gives "€3.46".
        return prefix + amount.ToString("0.00", CultureInfo.InvariantCulture) + (currency is "EUR" or "USD" or "GBP" ? "" : " " + currency);
    }

    public static bool Rate(Settings settings, string currency, out decimal rate)
    {
        currency = Code(currency);
        if (currency == "USD")
        {
            rate = 1m;
            return true;
        }
        // A stored rate outside (0, 1,000,000] makes this return false even though it was found,
        // and the out value then still holds that rejected number.
        return settings.UsdRates.TryGetValue(currency, out rate) && rate > 0 && rate <= 1_000_000;
    }

    /// <summary>
    /// Coinbase returns USD→currency rates; each one is inverted to the USD value of one unit.
    /// </summary>
    public static Dictionary<string, decimal> ParseRates(string text)
    {
        using var document = JsonDocument.Parse(text);
        var values = document.RootElement.GetProperty("data");
        if (values.GetProperty("currency").GetString() != "USD")
            throw new InvalidOperationException("La cotización no tiene USD como base.");
        var result = new Dictionary<string, decimal> { ["USD"] = 1m };
        foreach (var item in values.GetProperty("rates").EnumerateObject())
        {
            // AllowDecimalPoint rejects signs, exponents and thousands separators, so such entries
            // are skipped, as are zero rates; a non-string JSON value makes GetString throw.
            if (!decimal.TryParse(item.Value.GetString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var usdToCurrency) || usdToCurrency <= 0) continue;
            // Inverts USD→currency into USD per unit: an EUR quote of "0.8" becomes 1.25.
            var value = 1m / usdToCurrency;
            if (value > 0 && value <= 1_000_000) result[item.Name] = value;
        }
        return result;
    }

    public static async Task<Dictionary<string, decimal>> Fetch()
    {
        // A fresh client per call with an 8-second timeout; network, timeout and parse errors all
        // propagate to the caller.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Orbita/1.0");
        return ParseRates(await client.GetStringAsync("https://api.coinbase.com/v2/exchange-rates?currency=USD"));
    }
}
