/*
 * Checks the L catalog. Switching to English changes category names, plural counts and error
 * messages, and switching back restores Italian. Every English entry must keep its key's
 * printf-style placeholders in the same order.
 */
using System.Text.RegularExpressions;

// The language is process-wide, so no test may run while another one switches it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanraVia.Tests;

public class LocalizationTests
{
    [Fact]
    public void EnglishTextAndCountsComeFromTheCatalog()
    {
        // The finally block restores Italian even if an assertion fails, since every test shares
        // the language.
        try
        {
            L.SetLanguage("en");
            Assert.Equal("Groceries", TransactionCategory.Defaults[0].Name);
            Assert.Equal("1 transaction", L.F("%lld movimenti", 1));
            Assert.Equal("3 transactions", L.F("%lld movimenti", 3));
            Assert.Equal("The category “x” does not exist.", CoreException.Of(ErrorCode.UnknownCategory, "x").Message);
        }
        finally
        {
            L.SetLanguage("it");
        }
        // Italian uses the singular for 1 and the plural for 0.
        Assert.Equal("1 movimento", L.F("%lld movimenti", 1));
        Assert.Equal("0 movimenti", L.F("%lld movimenti", 0));
        Assert.Equal("Spesa alimentare", TransactionCategory.Defaults[0].Name);
    }

    [Fact]
    public void EachEnglishEntryKeepsItsKeysPlaceholders()
    {
        // Matches %@, %d, %lld and the other listed forms, each with an optional positional index
        // such as %1$.
        var placeholder = new Regex("%(?:\\d+\\$)?(?:@|lld|llu|ld|lu|d|i|u)");
        string Shape(string text) => string.Join(" ", placeholder.Matches(text).Select(match => match.Value));
        Assert.NotEmpty(L.EnglishKeys);
        // Only the placeholder sequences are compared, so a translation may move words around but
        // must not drop, add or reorder placeholders.
        Assert.All(L.EnglishKeys, key => Assert.Equal(Shape(key), Shape(L.English(key)!)));
    }
}
