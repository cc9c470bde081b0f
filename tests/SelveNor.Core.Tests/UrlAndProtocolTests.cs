using System;
using SelveNor.Settings;
using Xunit;

namespace SelveNor.Core.Tests
{
    public class UrlAndProtocolTests
    {
        [Theory]
        [InlineData("http://host.example/", "http", "host.example")]   // a bare host loses its trailing '/'
        [InlineData("host.example/sub/", "", "host.example/sub/")]     // a sub-page keeps it
        public void ParseSplitsProtocolAndFragment(string value, string protocol, string fragment)
        {
            var up = UrlAndProtocol.Parse(value);
            Assert.Equal(protocol, up.Protocol);
            Assert.Equal(fragment, up.Fragment);
        }

        [Fact]
        public void WithoutProtocolCombineUsesHttpsButToStringDoesNot()
        {
            var up = UrlAndProtocol.Parse("host.example");
            Assert.Equal("https://host.example", up.Combine());
            Assert.Equal("host.example", up.ToString());
            Assert.Equal(new Uri("https://host.example/"), up.ToUri());
        }

        [Fact]
        public void EmptyFragmentIsInvalidAndHasNoUri()
        {
            var up = UrlAndProtocol.Parse("https://");
            Assert.False(up.IsValid());
            Assert.Null(up.ToUri());
        }

        [Fact]
        public void ParseRejectsNull()
        {
            Assert.Throws<ArgumentNullException>(() => UrlAndProtocol.Parse(null));
        }
    }
}
