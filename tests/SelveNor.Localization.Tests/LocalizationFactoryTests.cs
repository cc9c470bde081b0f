using System;
using SelveNor.Localization;
using Xunit;

namespace SelveNor.Localization.Tests
{
    public class LocalizationFactoryTests : IDisposable
    {
        // Texts of a resource class; no generated-code attribute, so only a registered factory reads them.
        static class Texts
        {
            public static string Welcome => "Welcome to SelveNor";
        }

        class RenameFilter : IBrandingFilter
        {
            public string ReplaceBrandingInformation(string value) => value?.Replace("SelveNor", "Acme").Replace("Sender", "From");
        }

        public void Dispose() => LocalizationFactory.Instance = null;

        [Fact]
        public void RegisteredFactoryAnswersForItsTypeThroughTheBrandingFilter()
        {
            var factory = new LocalizationFactory { BrandingFilter = new RenameFilter() };
            factory.RegisterLocalizationFactory(t => t == typeof(Texts) ? new StaticResourceTypeLocalization(t) : null, false);

            Assert.Equal("Welcome to Acme", factory.GetLocalization(typeof(Texts)).GetString("Welcome"));
        }

        [Fact]
        public void FilterSetLaterReachesTheCachedLocalization()
        {
            var factory = new LocalizationFactory();
            factory.RegisterLocalizationFactory(t => t == typeof(Texts) ? new StaticResourceTypeLocalization(t) : null, false);
            var localization = factory.GetLocalization(typeof(Texts));

            factory.BrandingFilter = new RenameFilter();

            Assert.Equal("Welcome to Acme", localization.GetString("Welcome"));
        }

        [Fact]
        public void CaptionWithoutMappingIsFoundByNameAndBranded()
        {
            // LabelSenderAlias has no case in GetSkinCaption: the ButtonCaptions resources answer by key name.
            LocalizationFactory.Instance = new LocalizationFactory { BrandingFilter = new RenameFilter() };

            Assert.Equal("From alias:", ButtonCaptions.LabelSenderAlias);
        }
    }
}
