/*
 * Choosing the search application: the one a request names, and the QuerySSA setting over it.
 */
namespace RenreVex.Tests
{
    using System.Configuration;
    using System.Reflection;
    using Jallavik.MSSearch.Common;
    using Xunit;

    [Collection("Service")]
    public class SearchApplicationTests
    {
        private readonly ServiceFixture service;

        public SearchApplicationTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Every call searches "search" on the named application at the same URL, so only the
        /// application name varies between calls.
        /// </summary>
        private KeywordQueryResponse Query(string applicationName)
        {
            return this.service.Client.KeywordQuery(new KeywordQueryRequest
            {
                QueryText = "search",
                Service = new QueryServiceInfo { ApplicationName = applicationName, ApplicationURL = "http://localhost:2013/" }
            });
        }

        /// <summary>
        /// Sets QuerySSA for the running service. Mono's RefreshSection does not re-read the config
        /// file, so the value is set on the configuration that Mono's ConfigurationManager holds.
        /// </summary>
        private static void SetQuerySSA(string value)
        {
            // Reaches a private static field and a non-public instance property by reflection. If
            // either is absent, GetField or GetProperty returns null and the following call throws
            // NullReferenceException, as does a missing QuerySSA key at 238.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            config.AppSettings.Settings["QuerySSA"].Value = value;
        }

        [Fact]
        public void ARequestNamingTheFastApplicationIsServedByIt()
        {
            // Naming the FAST application returns its own two documents instead of the standard
            // application's.
            KeywordQueryResponse response = this.Query("FAST Query SSA");

            Assert.Equal(new[] { "FAST search refiners", "Enterprise search with FAST" }, ServiceFixture.Column(response.RelevantResults, "Title"));
            // ektyear_di is a column this application returns that the standard one does not.
            Assert.True(response.RelevantResults.Columns.Contains("ektyear_di"));
        }

        [Fact]
        public void TheQuerySSASettingOverridesTheRequestedName()
        {
            // The finally block resets the setting even when the assertion fails, because the
            // shared fixture would otherwise leave the override in place for later tests.
            try
            {
                SetQuerySSA("FAST Query SSA");
                // Two rows is the FAST application's result size, so the setting won over the
                // requested name.
                Assert.Equal(2, this.Query("Search Service Application").TotalRows);
            }
            finally
            {
                SetQuerySSA(string.Empty);
            }

            // Three rows is the standard application's result size, showing the requested name is
            // honoured again after the reset.
            Assert.Equal(3, this.Query("Search Service Application").TotalRows);
        }
    }
}
