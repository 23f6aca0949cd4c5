/*
 * Formats integer cents as a currency symbol from a fixed table, a space, then the absolute amount
 * rounded to two decimals. The amount uses the thousands and decimal marks of the chosen
 * NumberFormat, and any minus sign sits between the symbol and the digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenTrack.Formatting;

/// <summary>
/// Money strings: the currency symbol followed by the amount in the chosen number format.
/// </summary>
public static class MoneyFormatting
{
    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["ARS"] = "$",   ["USD"] = "US$",  ["EUR"] = "€",   ["GBP"] = "£",   ["BRL"] = "R$",
        ["CLP"] = "CLP$", ["COP"] = "COL$", ["MXN"] = "MX$", ["PEN"] = "S/", ["UYU"] = "$U",
        ["PYG"] = "₲",    ["BOB"] = "Bs",   ["CAD"] = "CA$", ["AUD"] = "A$", ["NZD"] = "NZ$",
        ["CHF"] = "CHF",  ["JPY"] = "¥",    ["CNY"] = "CN¥", ["INR"] = "₹", ["KRW"] = "₩",
        ["ILS"] = "₪",    ["TRY"] = "₺",    ["SEK"] = "kr",  ["NOK"] = "kr", ["DKK"] = "kr",
        ["PLN"] = "zł",   ["CZK"] = "Kč",   ["ZAR"] = "R",
    };

    public static NumberFormat ParseNumberFormat(string? value) => value switch
    {
        "comma_dot" => NumberFormat.CommaDot,
        "space_comma" => NumberFormat.SpaceComma,
        _ => NumberFormat.DotComma,
    };

    /// <summary>Money: `$ 185,00`, `US$ 1.234,50`, in the chosen number format.</summary>
    public static string Format(long cents, string currency, NumberFormat format = NumberFormat.DotComma)
        => Symbol(currency) + " " + Number(cents / 100.0, format);

    /// <summary>
    /// Codes missing from the table are shown as themselves, e.g. "XYZ" with 100 cents gives "XYZ
    /// 1,00".
    /// </summary>
    public static string Symbol(string code)
        => Symbols.TryGetValue(code, out var symbol) ? symbol : code;

    public static string Number(double value, NumberFormat format, int decimals = 2)
    {
        // Unknown formats fall to DotComma: "." groups thousands and "," marks decimals.
        var (thousands, decimalMark) = format switch
        {
            NumberFormat.CommaDot => (",", "."),
            NumberFormat.SpaceComma => (" ", ","),
            _ => (".", ","),
        };

        // Rounds the magnitude away from zero, e.g. 1234.5 becomes "1234.50", which is then split
        // at the invariant point.
        var rounded = Math.Round(Math.Abs(value), decimals, MidpointRounding.AwayFromZero);
        var parts = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture).Split('.');
        var whole = parts[0];

        var grouped = new StringBuilder();
        for (var i = 0; i < whole.Length; i++)
        {
            // A separator goes before each digit whose remaining count is a multiple of three,
            // e.g. "1234" gets one at index 1, giving "1.234".
            if (i > 0 && (whole.Length - i) % 3 == 0)
                grouped.Append(thousands);
            grouped.Append(whole[i]);
        }

        var sign = value < 0 ? "-" : "";
        // With decimals set to 0, "F0" prints no point, so parts has one element and no decimal
        // mark is added.
        return parts.Length > 1 ? $"{sign}{grouped}{decimalMark}{parts[1]}" : $"{sign}{grouped}";
    }
}
