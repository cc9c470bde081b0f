using SelveNor.HttpHelpers;
using Xunit;

namespace SelveNor.Core.Tests
{
    public class ResponseContentParserJsonTests
    {
        [Theory]
        [InlineData("{\"user\":{\"settings\":{\"x\":\"1\"}}}", "user/settings/x", "1")]  // nested objects are walked
        [InlineData("{\"result\":\"ok\"}", "data/result", "ok")]                          // a missing first segment is skipped
        [InlineData("{\"user\":{\"email\":\"a@b\"}}", "user/name", null)]                 // a missing later segment gives null
        [InlineData("[{\"a\":\"1\"},{\"a\":\"2\",\"b\":\"3\"}]", "a", "1")]               // array elements merged, first wins
        [InlineData("[{\"a\":\"1\"},{\"a\":\"2\",\"b\":\"3\"}]", "b", "3")]               // ... and later keys are added
        public void GetDataFollowsPathRules(string json, string path, string expected)
        {
            Assert.Equal(expected, new ResponseContentParserJson(json).GetData(path));
        }
    }
}
