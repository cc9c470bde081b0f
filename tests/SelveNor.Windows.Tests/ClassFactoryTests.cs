/*
 * Checks how the shared bootstrapped class factory builds objects: a singleton is reused both for
 * constructor parameters and for attribute-marked properties, while a non-singleton type is built
 * new on each request.
 */
using Xunit;

namespace SelveNor.Windows.Tests
{
    /// <summary>
    /// The class factory as the program bootstraps it, with the Windows bootstrapper's object builder (ReflectionObjectBuilder).
    /// </summary>
    [Collection(BootstrappedCollection.Name)]
    public class ClassFactoryTests
    {
        private readonly BootstrappedFactory fixture;

        public ClassFactoryTests(BootstrappedFactory fixture)
        {
            this.fixture = fixture;
        }

        public interface IClock
        {
        }

        public class Clock : IClock
        {
        }

        public class Report
        {
            public Report(IClock clock)
            {
                CreatedWith = clock;
            }

            public IClock CreatedWith { get; }

            /// <summary>
            /// Only properties that carry this attribute are filled after construction; NotInjected
            /// stays null.
            /// </summary>
            [DependencyInjection]
            public IClock Injected { get; set; }

            public IClock NotInjected { get; set; }
        }

        [Fact]
        public void SingletonIsInjectedByConstructorAndByAttribute()
        {
            var factory = fixture.Factory;
            // True registers a singleton and false a type built on every call, as the Same and
            // NotSame assertions below show.
            factory.Register<IClock, Clock>(true);
            factory.Register<Report, Report>(false);

            var report = factory.CreatePolicy<Report>();

            var clock = factory.CreatePolicy<IClock>();
            Assert.IsType<Clock>(clock);
            Assert.Same(clock, report.CreatedWith);
            Assert.Same(clock, report.Injected);
            Assert.Null(report.NotInjected);
            Assert.NotSame(report, factory.CreatePolicy<Report>());
        }
    }
}
