/*
 * Tests Loc.DetectLanguage, the language choice that every window label and message rests on.
 */
using System.Globalization;
using PelsaRia.Localization;
using Xunit;

namespace PelsaRia.Tests;

public sealed class LocTests
{
    [Theory]
    [InlineData("fr-CA", AppLanguage.Fr)]
    [InlineData("es-MX", AppLanguage.Es)]
    [InlineData("de-DE", AppLanguage.En)]
    public void DetectLanguage_MatchesTwoLetterCodeAndFallsBackToEnglish(string culture, AppLanguage expected)
    {
        Assert.Equal(expected, Loc.DetectLanguage(new CultureInfo(culture)));
    }
}
