/*
 * Checks two rules directly, without the poll loop. First, the SvmApi client, built over a fresh
 * copy of the fixture's configuration, records a poll override after a 5xx check-in and logs in
 * with the account token when the refresh token is empty. Second, DaemonConfig.Load falls back to
 * defaults for missing or unparsable registry values while still parsing each value kind it reads.
 */
using System;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Welrotec.SVM.Patch.Daemon;
using Xunit;

namespace Welrotec.Tests.Daemon
{
    /// <summary> Rules the daemon's jobs rest on: the SVM server's 5xx back-off and the registry configuration </summary>
    [Collection("Daemon")]
    public class DaemonRulesTests
    {
        readonly DaemonFixture D;

        public DaemonRulesTests(DaemonFixture fixture)
        {
            D = fixture;
        }

        [Fact]
        public async Task A5xxCheckInAfterTheLastRetrySetsThePollOverride()
        {
            // The 503 answered to the next check-in must make GetTasksAsync throw with
            // MaxRetryCount 1. The Svm5xxPollDelay override and the retry tag land on this config
            // object, not on the service's.
            var config = D.Config();
            using (var svm = new SvmApi(new TestServices(config)) { MaxRetryCount = 1 })
            {
                await svm.AuthenticateAsync();
                D.Svm.AnswerNextCheckIn(503);
                await Assert.ThrowsAsync<SvmApiException>(() => svm.GetTasksAsync());
            }
            Assert.Equal(DaemonConsts.Svm5xxPollDelay, config.SvmPollPeriodOverride);
            Assert.Equal(SvmApi.RetryTag, config.SvmPollOverrideReason);
        }

        [Fact]
        public async Task AnEmptyRefreshTokenLogsInWithTheAccountToken()
        {
            var config = D.Config();
            // The case is an empty string rather than null. Authenticating must then store a new
            // refresh token on the config.
            config.RefreshToken = "";
            using (var svm = new SvmApi(new TestServices(config)))
                await svm.AuthenticateAsync();
            Assert.False(string.IsNullOrEmpty(config.RefreshToken));
        }

        [Fact]
        public void ConfigurationTakesTheDefaultForMissingOrBadValuesAndParsesEachType()
        {
            Thread.Sleep(300); // the poll loop saves its configuration after posting the last result
            const string path = @"Software\Welrotec\SVMPatch";
            // Every value under the key is kept with its kind and written back after Load, so the
            // service sharing this registry keeps its configuration.
            System.Collections.Generic.Dictionary<string, (object, RegistryValueKind)> saved;
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                saved = key.GetValueNames().ToDictionary(n => n, n => (key.GetValue(n), key.GetValueKind(n)));
                // Text that is no time span, a deleted timestamp and non-numeric text for an
                // integer must give 10 minutes, DateTimeOffset.MinValue and 0. The other values
                // show comma-separated flags, a DWord level, a multi-string list and a time-span
                // string being parsed.
                key.SetValue("SvmPollPeriod", "not a time");
                key.DeleteValue("SvmLastPolled", false);
                key.SetValue("LogMethod", "File, Trace");
                key.SetValue("LogLevel", 5, RegistryValueKind.DWord);
                key.SetValue("WsusTargetGroups", new[] { "g1", "g2" }, RegistryValueKind.MultiString);
                key.SetValue("SvmPollPeriodOverride", "00:30:00");
                key.SetValue("SvmPollOverrideReason", "ServerDisabled");
                key.SetValue("MaxDetectionRules", "many");
            }
            var config = new DaemonConfig();
            config.Load();
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                // All names are deleted before the saved values return, so values that were not
                // there before the test do not linger.
                foreach (var name in key.GetValueNames())
                    key.DeleteValue(name);
                foreach (var value in saved)
                    key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
            }

            Assert.Equal(TimeSpan.FromMinutes(10), config.SvmPollPeriod);
            Assert.Equal(DateTimeOffset.MinValue, config.SvmLastPolled);
            Assert.Equal(DaemonLogMethod.File | DaemonLogMethod.Trace, config.LogMethod);
            Assert.Equal(EventLevel.Verbose, config.LogLevel);
            Assert.Equal(new[] { "g1", "g2" }, config.WsusTargetGroups);
            Assert.Equal(TimeSpan.FromMinutes(30), config.SvmPollPeriodOverride);
            Assert.Equal(0, config.MaxDetectionRules);
            // SvmApiUri was left alone and still reads the value the fixture stored.
            Assert.Equal(D.Svm.Url, config.SvmApiUri);
        }
    }
}
