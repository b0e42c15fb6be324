/*
 * Checks the 14-day trial, its expiry and how bad license keys are refused. The constructor moves
 * the data folder into the sandbox and deletes any stored licence state, so every test starts as a
 * first run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class LicenseServiceTests
    {
        public LicenseServiceTests()
        {
            Sandbox.Enter();
            if (File.Exists(LicenseService.LicenseStatePath))
            {
                File.Delete(LicenseService.LicenseStatePath);
            }
        }

        [Fact]
        public void FirstRunIsAFourteenDayTrialThatIsAllowed()
        {
            LicenseService.LicenseStatus status = LicenseService.Evaluate();

            Assert.Equal(LicenseService.LicenseKind.Trial, status.Kind);
            Assert.True(status.IsAllowed);
            Assert.Equal(14, status.TrialDaysRemaining);
            // The first run is recorded, so the trial counts down from it.
            Assert.Contains("\"FirstRunUtc\": \"" + DateTime.UtcNow.ToString("yyyy-MM-dd"), File.ReadAllText(LicenseService.LicenseStatePath));
        }

        [Fact]
        public void TrialEndsOnItsFourteenthDayAndClearingTheKeyKeepsTheFirstRun()
        {
            WriteFirstRun(DateTime.UtcNow.AddDays(-13));
            // A first run 13 days ago leaves 14 - 13 = 1 day, still allowed; at 14 days the trial
            // has run out.
            LicenseService.LicenseStatus lastDay = LicenseService.Evaluate();
            Assert.True(lastDay.IsAllowed);
            Assert.Equal(1, lastDay.TrialDaysRemaining);

            WriteFirstRun(DateTime.UtcNow.AddDays(-14));
            Assert.Equal(LicenseService.LicenseKind.TrialExpired, LicenseService.Evaluate().Kind);
            Assert.False(LicenseService.Evaluate().IsAllowed);

            // Clearing the activation keeps the recorded first run, so the expired trial does not
            // start over.
            LicenseService.ClearActivation();
            LicenseService.LicenseStatus afterClear = LicenseService.Evaluate();
            Assert.Equal(LicenseService.LicenseKind.TrialExpired, afterClear.Kind);
            Assert.False(afterClear.IsAllowed);
        }

        [Fact]
        public void KeysThatDoNotVerifyAreRefusedEachWithItsOwnMessageAndNothingStored()
        {
            string payload = Base64Url(Encoding.UTF8.GetBytes("{\"sku\":\"full\",\"name\":\"Test\"}"));
            // The payload is well-formed Base64Url JSON, so this key passes the format check and
            // fails only at the signature.
            string forged = "TM1." + payload + "." + Base64Url(new byte[256]);
            // Each case fails at a different step: a blank key, a key without the TM1 prefix and
            // three dot-separated parts, and a signature that does not verify.
            var cases = new[]
            {
                new[] { "  ", "Enter a license key" },
                new[] { "TM2." + payload, "Key format must be TM1.<payload>.<signature>" },
                new[] { forged, "Key signature invalid" }
            };

            foreach (string[] c in cases)
            {
                string message;
                Assert.False(LicenseService.TryActivate(c[0], out message));
                Assert.Equal(c[1], message);
                // A refused key leaves no state file behind.
                Assert.False(File.Exists(LicenseService.LicenseStatePath));
            }
        }

        private static void WriteFirstRun(DateTime firstRunUtc)
        {
            Directory.CreateDirectory(LicenseService.LicenseDirectory);
            // Writes state holding only the first-run time, in round-trip ISO 8601 form, so
            // Evaluate counts the trial from that moment.
            File.WriteAllText(LicenseService.LicenseStatePath,
                "{ \"FirstRunUtc\": \"" + firstRunUtc.ToString("o", CultureInfo.InvariantCulture) + "\" }");
        }

        private static string Base64Url(byte[] bytes)
        {
            // Base64Url: standard Base64 with the padding dropped and + and / replaced by - and _.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
