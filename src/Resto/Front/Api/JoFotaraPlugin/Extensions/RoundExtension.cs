/*
 * Formats decimals with the ar-JO culture at fixed precisions. Rounding is not uniform: Round2 and
 * Round9 use Math.Round's default to-even rule, while Round3 rounds midpoints away from zero. For
 * example, 1.005 becomes 1.00 through Round2, while 1.0005 becomes 1.001 through Round3.
 */
using System;
using System.Globalization;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class RoundExtension
{
    public static CultureInfo Culture => CultureInfo.GetCultureInfo("ar-JO");

    public static string Round2(this decimal sum) => sum.StupidRound(2).ToString(Culture);

    public static string Round3(this decimal sum) =>
        decimal.Round(sum, 3, MidpointRounding.AwayFromZero).ToString(Culture);

    /// <summary>
    /// The format string always prints nine decimal places, padding with zeros.
    /// </summary>
    public static string Round9(this decimal sum) => sum.StupidRound(9).ToString("0.000000000", Culture);

    public static decimal StupidRound(this decimal value, int digitsAfterComma) => Math.Round(value, digitsAfterComma);
}
