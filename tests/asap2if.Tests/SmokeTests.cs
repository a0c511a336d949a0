using Xunit;
namespace bravelia.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Loads() => Assert.NotNull(System.Type.GetType("bravelia.ASAP2.Properties.Resources, asap2if"));
    }
}
