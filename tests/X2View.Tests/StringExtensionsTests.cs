/*
 * Checks with xUnit that ConcatStringsWithSeparator inserts the separator only when both strings
 * are non-empty, and otherwise returns the non-empty one.
 */
namespace X2View.Tests {
    using X2View.Utils;
    using Xunit;

    public class StringExtensionsTests {
        [Fact]
        public void ConcatStringsWithSeparator_JoinsOnlyNonEmptyParts() {
            Assert.Equal("a, b", "a".ConcatStringsWithSeparator("b", ", "));
            Assert.Equal("b", "".ConcatStringsWithSeparator("b", ", "));
            Assert.Equal("b", ((string)null).ConcatStringsWithSeparator("b", ", "));
            // When both parts are null the result is null, not an empty string.
            Assert.Null(((string)null).ConcatStringsWithSeparator(null, ", "));
            Assert.Equal("a", "a".ConcatStringsWithSeparator("", ", "));
            // A null separator joins the parts directly.
            Assert.Equal("ab", "a".ConcatStringsWithSeparator("b", null));
        }
    }
}
