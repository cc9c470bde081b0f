using Xunit;
namespace SelveNor.Core.Tests
{
    public class Placeholder { [Fact] public void Builds() { Assert.NotNull(typeof(SelveNor.Wcf.DisplayConfigRequest)); } }
}
