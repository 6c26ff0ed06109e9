/*
 * Tests the product manager against the in-process service. Each test writes product and
 * activation documents and an install time into service state. It then has the manager fetch them
 * and checks its edition, trial, profile, date and URL answers. LoadProduct has to run before any
 * query, because the manager is one shared instance that still holds whatever the previous test
 * loaded.
 */
using System;
using DKService;
using Xunit;

namespace IxtaNex.Tests
{
    /// <summary>
    /// Shares one ServiceFixture with the other classes of the collection, and xUnit runs these
    /// tests one at a time, so their state writes do not race.
    /// </summary>
    [Collection("service")]
    public class ProductTests
    {
        /// <summary>
        /// Holds the version and feature fields for tests that need a fuller document. Version
        /// 20.1, build 300 and incremental build 7 reappear in the expected URL parameters, and the
        /// first test's feature checks are expected from these FeatureSet values.
        /// </summary>
        private const string ProPremierFeatures =
            "<MajorVersionNumber>20</MajorVersionNumber><MinorVersionNumber>1</MinorVersionNumber>" +
            "<BuildNumber>300</BuildNumber><IncrementalBuildNumber>7</IncrementalBuildNumber>" +
            "<FeatureSet1>49152</FeatureSet1><FeatureSet2>2048</FeatureSet2><productName>Zalvodor</productName>";

        private readonly ServiceFixture _service;
        private readonly ProductManager _product = ProductManager.GetInstance();

        public ProductTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Returns Unix seconds for a moment DAYS days back. For 10 it gives now minus 864000 minus
        /// 3600 seconds, so the whole days elapsed count out at exactly 10.
        /// </summary>
        private static long InstallTimeDaysAgo(int days)
        {
            // an hour more, so that whole days have passed
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - days * 86400L - 3600;
        }

        /// <summary>
        /// Puts the product document and the install time at the service, then reads the product data.
        /// </summary>
        private long LoadProduct(int productCode, int edition, string fields, int installedDaysAgo)
        {
            long installTime = InstallTimeDaysAgo(installedDaysAgo);
            _service.WriteState("product", string.Format(
                "<ProductData><productCode>{0}</productCode><LocalEdition>{1}</LocalEdition>{2}</ProductData>",
                productCode, edition, fields));
            _service.WriteState("activation",
                "<Activation><ActivationData><licenseeName>Ada</licenseeName><eiid>E-9</eiid></ActivationData></Activation>");
            // Stored under the root key as a decimal string of Unix seconds; the trial and profile
            // day counts in the tests below derive from it.
            RegistryCommands.Store(_service.Host.State, "", "InstallTime", installTime.ToString());

            RequestProductData();
            return installTime;
        }

        /// <summary>
        /// A fresh counter is used on each call, so raisings from earlier requests do not count;
        /// the wait fails the test if the two raisings take over ten seconds.
        /// </summary>
        private void RequestProductData()
        {
            // Product data, then activation data
            Wait.ForEvent(h => ProductManager.OnUpdatedData += h, h => ProductManager.OnUpdatedData -= h, _product.RequestData, 2);
        }

        [Fact]
        public void ProductDataGivesEditionFeaturesAndAnUnpaidTrial()
        {
            // The document claims a full licence: the service answers a trial all the same
            LoadProduct(1, 9, ProPremierFeatures + "<isTrialware>0</isTrialware><trialDaysLeft>900</trialDaysLeft>", 10);

            Assert.True(_product.IsDkProPremier());
            Assert.False(_product.IsDkPro());
            Assert.Equal("Zalvodor", _product.GetProductName());
            Assert.Equal("Ada", _product.GetLicenseeName());
            Assert.Equal(300u, _product.GetBuildNumber());
            Assert.True(_product.AnalyzeEnabled());
            Assert.True(_product.DefragEnabled());
            Assert.False(_product.BootTimeOption());
            Assert.True(_product.IsDiskHealthEnabled());
            Assert.False(_product.SSDDefragOption());

            // The document's own trialDaysLeft of 900 is not what comes back: a 30-day trial
            // installed 10 days ago leaves 30 - 10 = 20.
            Assert.True(_product.IsTrialware());
            Assert.Equal(30u, _product.TotalTrialDays());
            Assert.Equal(20u, _product.TrialDaysLeft());
            Assert.False(_product.IsExpired());
        }

        [Theory]
        [InlineData(1, 3, "Home")]
        [InlineData(1, 7, "Enterprise")]
        [InlineData(1, 8, "DCServer")]
        [InlineData(1, 11, "OEM")]
        [InlineData(9, 4, "")]
        public void EditionChecksFollowTheTitleOfProductCodeAndEdition(int productCode, int edition, string expected)
        {
            LoadProduct(productCode, edition, "", 1);

            // Each row makes at most one of the four checks true; the row with code 9 and edition
            // 4 expects all four false.
            Assert.Equal(expected == "Home", _product.IsDkHome());
            Assert.Equal(expected == "Enterprise", _product.IsDkEnterpriseServer());
            Assert.Equal(expected == "DCServer", _product.IsDkDCServer());
            Assert.Equal(expected == "OEM", _product.IsDkOEM());
            Assert.False(_product.IsDkPro());
        }

        [Fact]
        public void TrialCountsDownFromInstallTimeAndExpires()
        {
            // Installed 29 days ago, 30 - 29 leaves 1 trial day, and a type 3 profile with no
            // status is still required.
            LoadProduct(1, 4, "<profileType>3</profileType>", 29);
            Assert.Equal(1u, _product.TrialDaysLeft());
            Assert.False(_product.IsExpired());
            Assert.True(_product.IsProfileRequired());

            // Reloading replaces both document and install time. At 31 days the count stays at 0
            // rather than going below it, and once the trial has expired the profile is no longer
            // required.
            LoadProduct(1, 4, "<profileType>3</profileType>", 31);
            Assert.Equal(0u, _product.TrialDaysLeft());
            Assert.True(_product.IsExpired());
            Assert.False(_product.IsProfileRequired());
        }

        /// <summary>
        /// Grace is given in hours, so 240 is ten days. Five days used leaves 10 - 5 = 5, while
        /// twelve used is past the grace and reports 0 left.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 5, false, 0)]      // no profile asked for
        [InlineData(1, 0, 0, 5, false, 0)]      // profile not mandatory
        [InlineData(3, 0, 0, 5, true, 0)]       // required, no grace
        [InlineData(2, 240, 0, 5, false, 5)]    // ten days' grace, five used
        [InlineData(2, 240, 0, 12, true, 0)]    // ten days' grace, twelve used
        [InlineData(3, 0, 53, 5, false, 0)]     // profile completed
        public void ProfileExpiresByTypeGraceAndStatus(int type, int graceHours, int status, int daysUsed, bool expired, int daysLeft)
        {
            // All three profile fields are written for every row, zero where unused, and the
            // install age stands for the days used.
            LoadProduct(1, 4, string.Format("<profileType>{0}</profileType><profileGrace>{1}</profileGrace><profileStatus>{2}</profileStatus>",
                type, graceHours, status), daysUsed);

            Assert.Equal(expired, _product.IsProfileExpired());
            Assert.Equal((uint)daysLeft, _product.ProfileDaysLeft());
        }

        [Fact]
        public void SetProfileCompletedIsKeptByTheService()
        {
            LoadProduct(1, 4, "<profileType>3</profileType><profileStatus>18</profileStatus>", 2);
            Assert.False(_product.IsProfileCompleted());

            // RequestProductData refetches from the service, so the assertions below read back the
            // status the service stored.
            _product.SetProfileCompleted();
            RequestProductData();
            Assert.True(_product.IsProfileCompleted());
            Assert.False(_product.IsProfileRequired());
        }

        [Fact]
        public void RegistryDatesAndDashboardSettingsAreRead()
        {
            long installTime = LoadProduct(1, 4, "", 3);
            DateTime expiration = new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            RegistryCommands.Store(_service.Host.State, "\\UserSettings", "ExpirationTime", expiration.ToFileTimeUtc().ToString());
            RegistryCommands.Store(_service.Host.State, "\\UserSettings", "DashboardDisableDfrgSummary", "1");
            RegistryCommands.Store(_service.Host.State, "\\UserSettings", "DashboardRefreshInterval", "45");

            EventCounter installDate = new EventCounter(), expirationDate = new EventCounter();
            ProductManager.OnUpdatedProductInstallDate += installDate.Handler;
            ProductManager.OnUpdatedProductExpirationDate += expirationDate.Handler;
            try
            {
                _product.RequestProductInstallDate();
                _product.RequestProductExpirationDate();
                // Both date replies must arrive first. The dashboard requests that follow are seen
                // to complete through DisableDashboardDfrgSummary, which is set from the stored 1.
                Assert.True(Wait.Until(() => installDate.Count > 0 && expirationDate.Count > 0));

                _product.RequestDashBoardRefreshTimeout_sec();
                _product.RequestDashBoardUIDfrgSummaryEnabled();
                // This second wait also gives any duplicate date replies time to arrive before the
                // counts are checked.
                Assert.True(Wait.Until(() => _product.DisableDashboardDfrgSummary));

                // Each reply is handled once, however many requests have subscribed the handler
                Assert.Equal(1, installDate.Count);
                Assert.Equal(1, expirationDate.Count);
            }
            finally
            {
                ProductManager.OnUpdatedProductInstallDate -= installDate.Handler;
                ProductManager.OnUpdatedProductExpirationDate -= expirationDate.Handler;
            }

            // InstallTime is expected in local time, built from the epoch plus the stored seconds,
            // while ExpirationTime is compared as the UTC value stored.
            DateTime installed = new DateTime(1970, 1, 1).AddSeconds(installTime);
            Assert.Equal(TimeZone.CurrentTimeZone.ToLocalTime(installed), _product.InstallTime);
            Assert.Equal(expiration, _product.ExpirationTime);
            Assert.Equal(45, _product.DashboardRefreshIntervalSec);
        }

        private void StoreWebRegistryValues(string urlKey, string url)
        {
            // Key and value alternate, so the loop steps by two. The last pair is the URL under
            // URLKEY, which lets one helper serve each URL test.
            string[] values = { "RID", "R1", "LCID", "1033", "OriginatorID", "O3", "PromoTrackingID", "P2", "Platform", "x64", urlKey, url };
            for (int i = 0; i < values.Length; i += 2)
            {
                RegistryCommands.Store(_service.Host.State, "", values[i], values[i + 1]);
            }
        }

        [Fact]
        public void WebUrlsCarryTheProductAndRegistryParameters()
        {
            LoadProduct(1, 4, ProPremierFeatures + "<profileType>2</profileType>", 6);
            StoreWebRegistryValues("DkFeedbackURL", "http://feedback.example/form");
            RegistryCommands.Store(_service.Host.State, "", "DkUpdateURL", "http://update.example/check");
            RegistryCommands.Store(_service.Host.State, "", "ProfileURL", "http://profile.example/p?x=1");

            EventCounter feedback = new EventCounter(), update = new EventCounter(), profile = new EventCounter();
            ProductManager.OnUpdatedFeedbackURL += feedback.Handler;
            ProductManager.OnUpdatedUpdateURL += update.Handler;
            ProductManager.OnUpdatedProfileURL += profile.Handler;
            try
            {
                _product.RequestFeedbackURL();
                _product.RequestCheckForUpdateURL();
                _product.RequestProfileURL();
                Assert.True(Wait.Until(() => feedback.Count > 0 && update.Count > 0 && profile.Count > 0));
            }
            finally
            {
                ProductManager.OnUpdatedFeedbackURL -= feedback.Handler;
                ProductManager.OnUpdatedUpdateURL -= update.Handler;
                ProductManager.OnUpdatedProfileURL -= profile.Handler;
            }

            // These parameters come from the product document (code, edition and version numbers)
            // and from the registry (RID, promo id, LCID, originator and platform). The install
            // date is the manager's local InstallTime formatted as MM/dd/yyyy.
            string parameters = "?RID=R1&APID=P2&PC=1&PE=4&PT=3&MajorVer=20&MinorVer=1&PBN=300&PMBN=7&LCID=1033&OId=O3&InstallDate="
                + string.Format("{0:MM/dd/yyyy}", _product.InstallTime) + "&Platform=x64";
            Assert.Equal("http://feedback.example/form" + parameters, _product.feedbackUrl);
            Assert.Equal("http://update.example/check" + parameters, _product.updateUrl);
            // The profile URL already has a query, so its parameters join with '&'. TwType comes
            // from profileType, and TwDays=24 matches the trial days left: 30 - 6.
            Assert.Equal("http://profile.example/p?x=1&RID=R1&LCID=1033&PE=4&MajorVer=20&MinorVer=1&PBN=300&TwType=2&TwDays=24",
                _product.profileURL);
        }

        [Theory]
        [InlineData(1, "http://store.example/buy?Diskeeper")]
        [InlineData(7, "http://store.example/buy?V-locity")]
        [InlineData(11, "http://store.example/buy?V-locityEndpoint")]
        [InlineData(5, "http://store.example/buy?")]
        public void OnlineStoreUrlNamesTheProductOfItsCode(int productCode, string expected)
        {
            LoadProduct(productCode, 4, "", 1);
            StoreWebRegistryValues("DkOnlineStoreURL", "http://store.example/buy");

            Wait.ForEvent(h => ProductManager.OnUpdatedOnlineStoreURL += h, h => ProductManager.OnUpdatedOnlineStoreURL -= h,
                _product.RequestOnlineStoreURL);
            // Codes 1, 7 and 11 each add their own name after '?', while code 5 has none and
            // leaves a bare '?'.
            Assert.Equal(expected, _product.onlineStoreUrl);
        }
    }
}
