namespace MelriTec.Tests;

public sealed class UpdatesTests
{
    [Theory]
    [InlineData("1.2.1", "1.2", true)]    // a longer version with more to it is newer
    [InlineData("1.2.0", "1.2", false)]   // missing parts count as 0
    [InlineData("1.2", "1.2", false)]     // the same version isn't newer
    [InlineData("1.10", "1.9", true)]     // parts compare as numbers, not as text
    [InlineData("1.beta", "1.0", false)]  // a part that isn't a number counts as 0
    [InlineData("1.2", "1.3.0", false)]
    public void IsNewer(string a, string b, bool newer) => Assert.Equal(newer, Updates.IsNewer(a, b));
}
