/*
 * Picks each setup string in English or Russian; Russian is used only when the UI culture's
 * language is ru, fixed at first use.
 */
using System.Globalization;

namespace GalnoMex;

// The setup strings are a handful of lines, so they travel with the code rather than in a
// resource file: the whole installer stays a single executable.
internal static class Text
{
    public static readonly bool Russian =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";

    public static string Get(string en, string ru) => Russian ? ru : en;
}
