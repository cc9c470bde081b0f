using System;
using System.Globalization;
using SelveNor.Settings;
using Xunit;

namespace SelveNor.Core.Tests
{
    public class SharedSettingsDataTests
    {
        static SharedSettingsData Settings(string expiresData)
        {
            var s = new SharedSettingsData { ApiKeyCutOffValidityMinutes = 5, ApiKeyExpiresData = expiresData };
            s.PersistedApiKey = "stored-key";
            return s;
        }

        static string InMinutes(int minutes) =>
            DateTime.UtcNow.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        [Theory]
        [InlineData(3, null)]            // inside the 5-minute cut-off: the key counts as gone
        [InlineData(10, "stored-key")]   // before the cut-off: the stored key is used
        public void KeyIsDroppedCutOffMinutesBeforeExpiry(int minutesToExpiry, string expected)
        {
            Assert.Equal(expected, Settings(InMinutes(minutesToExpiry)).ResolvedApiKey);
        }

        [Fact]
        public void OnetimeKeyWinsOverExpiredKey()
        {
            var s = Settings(InMinutes(-60));
            s.OnetimeApiKey = "one-time";
            Assert.Equal("one-time", s.ResolvedApiKey);
        }

        [Fact]
        public void AfternoonExpiryIsParsedAndExpires()
        {
            var s = Settings("2001-02-03 15:04:05");
            Assert.Equal(new DateTime(2001, 2, 3, 15, 4, 5, DateTimeKind.Utc), s.ApiKeyExpiresUtc);
            Assert.Null(s.ResolvedApiKey);
        }
    }
}
