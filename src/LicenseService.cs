/*
 * Decides whether capture is allowed, from an offline signed license key or, without one, from a
 * trial clock started on first run. A key has three dot-separated parts: TryParseSignedKey checks
 * the prefix, then TryParseStoredPayload verifies an RSA SHA-256 signature over the decoded
 * payload bytes and only then reads sku, name, product and exp from the JSON text. TryActivate
 * validates a key and saves its text and raw parts in a small JSON state file. Evaluate reloads
 * that file on every call, verifies the stored key again and maps it to a LicenseStatus, falling
 * back to counting days from the recorded first run. ClearActivation blanks the key fields but
 * keeps the first-run time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Paid-product licensing for the field build.
    ///
    /// Offline signed keys (work without internet in the field):
    ///   • sku full / field  → full license (no expiry unless the key contains one)
    ///   • sku trial / demo  → trial; 14 days from activation unless the key
    ///     carries exp=
    ///
    /// Format (one line):
    ///   TM1.&lt;base64url(payload-json)&gt;.&lt;base64url(rsa-sha256-signature)&gt;
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Used for the length of the first-run trial and for the default expiry given to a trial
        /// key that carries no exp.
        /// </summary>
        public const int TrialDays = 14;
        public const string ProductId = "NorteRel";

        /// <summary>
        /// When false, trial expiry never blocks capture
        /// (keys still activate; no lock modal).
        /// </summary>
        public static bool IsPublicLicensedBuild => true;

        // Public key only — safe to ship.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>tZTMmNUkh8rENqlZ5ZGTLYGZW1uQBvvJ/8pfR7mtT6ee73U8NlWaI+NXmZymxzDPLHgGegJJKieWcoyYX9ScwH7EIRftqS9Zm01iQ6Ms9x5WIPiOKPCfmXXz6yOZbtjXrmAVwenyb1MDzP68ky2Jy7kOHUCMb5cWvtpVyifywBd2HC5ZEWVQgCq4ZJ5KRRb5QDt4ZemB95ecyoZrig0bZFURb9tequmBAq8u8f2ZwUFIL9vzv20s2v3cYked/rTq8GCoj8Nlh2r3SGJmbRy89OPtGE5/QIVt3uhPOWDvn1Ud5xTWXb+b3N45kmdo2Vf3OdX2IIsySowM30dC244XyQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Under the per-user local application data folder, so each Windows account has its own
        /// first-run date and activated key.
        /// </summary>
        public static string LicenseDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TM Drake SLS");

        public static string LicenseStatePath => Path.Combine(LicenseDirectory, "license-state.json");

        /// <summary>
        /// TrialDaysRemaining is -1 when no day count applies (a full key, or a trial key without
        /// expiry) and 0 once a trial has ended.
        /// </summary>
        public sealed class LicenseStatus
        {
            public LicenseKind Kind { get; set; }
            public string Summary { get; set; }
            public string Detail { get; set; }
            public int TrialDaysRemaining { get; set; }
            public string LicensedTo { get; set; }
            public bool IsAllowed { get; set; }
            public bool IsPrivateBuild { get; set; }
        }

        public enum LicenseKind
        {
            UnlockedPrivate,
            Trial,
            Licensed,
            TrialExpired,
            Invalid
        }

        public static LicenseStatus Evaluate()
        {
            // State is read from disk on every call, so an activation or clear shows up on the
            // next Evaluate. If the file is missing, the state returned is stamped with the
            // current time, and the first-run check below saves it.
            var state = LoadOrCreateState();

            if (!string.IsNullOrWhiteSpace(state.ActivatedKeyPayload) ||
                !string.IsNullOrWhiteSpace(state.ActivatedKeyDisplay))
            {
                // The saved full key text is tried first; if it is empty or fails, the separately
                // saved payload and signature are tried. Either way the signature is checked again
                // on each call, and the saved Sku and LicensedTo fields are not used.
                if (TryParseSignedKey(state.ActivatedKeyDisplay ?? string.Empty, out var payload, out _)
                    || TryParseStoredPayload(state.ActivatedKeyPayload, state.ActivatedKeySignature, out payload, out _))
                {
                    // MinValue means the key carried no exp that could be parsed; an expiry
                    // exactly equal to now counts as expired.
                    var expired = payload.ExpiryUtc != DateTime.MinValue && payload.ExpiryUtc <= DateTime.UtcNow;

                    // An unexpired full or field key takes priority over the trial clock and
                    // allows capture with no day count.
                    if (!expired && (payload.Sku == "full" || payload.Sku == "field"))
                    {
                        return new LicenseStatus
                        {
                            Kind = LicenseKind.Licensed,
                            Summary = "Licensed (offline key)",
                            Detail = string.IsNullOrEmpty(payload.Name)
                                ? "Full offline key activated"
                                : "Licensed to " + payload.Name,
                            LicensedTo = payload.Name,
                            IsAllowed = true,
                            IsPrivateBuild = !IsPublicLicensedBuild,
                            TrialDaysRemaining = -1
                        };
                    }

                    if (!expired && (payload.Sku == "trial" || payload.Sku == "demo"))
                    {
                        var daysLeft = -1;
                        if (payload.ExpiryUtc != DateTime.MinValue)
                        {
                            // Rounded up, so any part of a day counts as a whole day: an expiry
                            // 1.2 days away shows 2, and 0.1 days shows 1.
                            daysLeft = Math.Max(0, (int)Math.Ceiling((payload.ExpiryUtc - DateTime.UtcNow).TotalDays));
                        }

                        return new LicenseStatus
                        {
                            Kind = LicenseKind.Trial,
                            Summary = daysLeft >= 0
                                ? "Trial key — " + daysLeft + " day(s) left"
                                : "Trial key active",
                            Detail = !string.IsNullOrEmpty(payload.Name)
                                ? "Trial for " + payload.Name + (payload.ExpiryUtc != DateTime.MinValue
                                    ? " · until " + payload.ExpiryUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                    : string.Empty)
                                : "Offline trial key",
                            LicensedTo = payload.Name,
                            IsAllowed = true,
                            IsPrivateBuild = !IsPublicLicensedBuild,
                            TrialDaysRemaining = daysLeft
                        };
                    }

                    if (expired)
                    {
                        if (!IsPublicLicensedBuild)
                        {
                            return new LicenseStatus
                            {
                                Kind = LicenseKind.TrialExpired,
                                Summary = "Trial key expired",
                                Detail = "Private build still runs unlocked · clear key or enter a new one",
                                IsAllowed = true,
                                IsPrivateBuild = true,
                                TrialDaysRemaining = 0
                            };
                        }
                    }
                }
            }

            if (!IsPublicLicensedBuild)
            {
                return new LicenseStatus
                {
                    Kind = LicenseKind.UnlockedPrivate,
                    Summary = "Private field build (unlocked)",
                    Detail = "No license gate · you can still Activate a trial/full key to test",
                    IsAllowed = true,
                    IsPrivateBuild = true,
                    TrialDaysRemaining = -1
                };
            }

            // Reached when there is no key, when the key fails verification, or when it is expired
            // or has an unrecognised sku; each of these uses the first-run trial clock.
            var firstRun = state.FirstRunUtc;
            // When no date was recorded or the state file is absent, the trial starts now and is
            // saved, so later calls count from this moment.
            if (firstRun == DateTime.MinValue || !File.Exists(LicenseStatePath))
            {
                firstRun = DateTime.UtcNow;
                state.FirstRunUtc = firstRun;
                SaveState(state);
            }

            // Whole UTC calendar days, ignoring the time of day. With a first run on day D, every
            // call on D gives 14 days remaining, D+13 gives 1, and D+14 gives 0, which ends the
            // trial.
            var elapsedDays = (int)(DateTime.UtcNow.Date - firstRun.Date).TotalDays;
            var remaining = TrialDays - elapsedDays;

            if (remaining > 0)
            {
                return new LicenseStatus
                {
                    Kind = LicenseKind.Trial,
                    Summary = "Trial — " + remaining + " day(s) left",
                    Detail = "Trial started " + firstRun.ToLocalTime().ToString(
                                 "yyyy-MM-dd", CultureInfo.InvariantCulture)
                             + " · " + TrialDays + " days",
                    TrialDaysRemaining = remaining,
                    IsAllowed = true,
                    IsPrivateBuild = false
                };
            }

            // The only status in this method with IsAllowed set to false.
            return new LicenseStatus
            {
                Kind = LicenseKind.TrialExpired,
                Summary = "Trial ended — enter license key",
                Detail = "Offline activation: Settings → License → paste key from vendor-site.example / seller",
                TrialDaysRemaining = 0,
                IsAllowed = false,
                IsPrivateBuild = false
            };
        }

        public static bool TryActivate(string keyText, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(keyText))
            {
                message = "Enter a license key";
                return false;
            }

            var key = keyText.Trim();

            // NormalizeKey inside the parser removes line breaks, so a key that wraps across lines
            // when pasted still parses.
            if (!TryParseSignedKey(key, out var payload, out var error))
            {
                message = error ?? "Invalid key";
                return false;
            }

            // Parsing fills a missing product with ProductId, so only a key that names another
            // product is refused here; the comparison is case-sensitive.
            if (payload.Product != ProductId && !string.IsNullOrEmpty(payload.Product))
            {
                message = "Key is for a different product";
                return false;
            }

            // An expired key is refused before the state is touched, so any key activated earlier
            // stays in place.
            if (payload.ExpiryUtc != DateTime.MinValue && payload.ExpiryUtc < DateTime.UtcNow)
            {
                message = "This key has expired";
                return false;
            }

            // A missing sku means "full"; lower-casing lets "Trial" and "TRIAL" pass the check
            // below.
            var sku = (payload.Sku ?? "full").ToLowerInvariant();
            if (sku != "full" && sku != "field" && sku != "trial" && sku != "demo")
            {
                message = "Unknown key type: " + sku;
                return false;
            }

            // Trial keys: default +14 days from now if exp missing
            if ((sku == "trial" || sku == "demo") && payload.ExpiryUtc == DateTime.MinValue)
            {
                // Midnight UTC today plus 14 days: a key activated at any hour of UTC day D
                // expires at the start of D+14, and this date appears in the message below.
                payload.ExpiryUtc = DateTime.UtcNow.Date.AddDays(TrialDays);
            }

            // The existing state is loaded rather than replaced, so the first-run date is kept.
            // The raw payload and signature are saved alongside the display text, which gives
            // Evaluate a second way to verify the key.
            var stored = LoadOrCreateState();
            stored.ActivatedKeyDisplay = NormalizeKey(keyText);
            stored.ActivatedKeyPayload = payload.RawPayloadB64;
            stored.ActivatedKeySignature = payload.RawSigB64;
            stored.LicensedTo = payload.Name ?? string.Empty;
            stored.Sku = sku;
            SaveState(stored);

            if (sku == "trial" || sku == "demo")
            {
                message = "Trial key activated until "
                          + payload.ExpiryUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                message = "License activated (offline)";
            }

            if (!IsPublicLicensedBuild) message += " · private build (gate off)";
            return true;
        }

        public static void ClearActivation()
        {
            // FirstRunUtc is not touched, so clearing a key does not restart the trial.
            var state = LoadOrCreateState();
            state.ActivatedKeyDisplay = string.Empty;
            state.ActivatedKeyPayload = string.Empty;
            state.ActivatedKeySignature = string.Empty;
            state.LicensedTo = string.Empty;
            state.Sku = string.Empty;
            SaveState(state);
        }

        private static string NormalizeKey(string key)
        {
            // Only CR and LF are removed from inside the key; Trim removes whitespace at the ends.
            return key.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
        }

        /// <summary>TM1.base64url(json).base64url(sig)</summary>
        private static bool TryParseSignedKey(string key, out Payload payload, out string error)
        {
            payload = null;
            error = null;

            key = NormalizeKey(key);
            // A valid key has exactly three parts because base64url text never contains '.'. The
            // "TM1" prefix is matched without regard to case.
            var parts = key.Split('.');
            if (parts.Length != 3 || !parts[0].Equals("TM1", StringComparison.OrdinalIgnoreCase))
            {
                error = "Key format must be TM1.<payload>.<signature>";
                return false;
            }

            return TryParseStoredPayload(parts[1], parts[2], out payload, out error);
        }

        private static bool TryParseStoredPayload(string payloadB64, string sigB64, out Payload payload, out string error)
        {
            payload = null;
            error = null;
            try
            {
                // Bad base64 throws here and is reported by the catch below as "Could not read
                // key".
                var payloadBytes = FromBase64Url(payloadB64);
                var sigBytes = FromBase64Url(sigB64);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // RSACryptoServiceProvider hashes the payload bytes with SHA-256 and checks a
                    // PKCS#1 v1.5 signature. Any change to the encoded payload text fails this
                    // check, so the JSON fields are read only from signed content.
                    if (!rsa.VerifyData(
                            payloadBytes,
                            CryptoConfig.MapNameToOID("SHA256"),
                            sigBytes))
                    {
                        error = "Key signature invalid";
                        return false;
                    }
                }

                var json = Encoding.UTF8.GetString(payloadBytes);
                // Missing fields get defaults: sku "full", an empty name, and a product equal to
                // ProductId. ExpiryUtc stays MinValue unless exp parses.
                payload = new Payload
                {
                    Sku = ExtractJsonString(json, "sku") ?? "full",
                    Name = ExtractJsonString(json, "name") ?? string.Empty,
                    Product = ExtractJsonString(json, "product") ?? ProductId,
                    ExpiryUtc = DateTime.MinValue,
                    RawPayloadB64 = payloadB64,
                    RawSigB64 = sigB64
                };

                var exp = ExtractJsonString(json, "exp");
                // A date without a zone is taken as UTC, so a bare calendar date means midnight
                // UTC. An exp that does not parse is ignored, which leaves the key with no expiry.
                if (!string.IsNullOrEmpty(exp) &&
                    DateTime.TryParse(exp, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var expUtc))
                {
                    payload.ExpiryUtc = expUtc;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Could not read key: " + ex.Message;
                return false;
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            // Converts base64url to standard base64 and restores the padding. A 22-character
            // string (length % 4 == 2) gets "==", and a 23-character one gets "=". Length % 4 == 1
            // is left as is, and FromBase64String throws.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        private static string ExtractJsonString(string json, string key)
        {
            // This is a text search, not a JSON parser. It finds the first quoted occurrence of
            // the key name, ignoring case, and returns the text between the next pair of double
            // quotes after the following colon: {"sku": "trial"} gives trial.
            var needle = "\"" + key + "\"";
            var idx = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            var colon = json.IndexOf(':', idx + needle.Length);
            if (colon < 0) return null;
            var startQuote = json.IndexOf('"', colon + 1);
            if (startQuote < 0) return null;
            var endQuote = json.IndexOf('"', startQuote + 1);
            if (endQuote < 0) return null;
            return json.Substring(startQuote + 1, endQuote - startQuote - 1);
        }

        /// <summary>
        /// RawPayloadB64 and RawSigB64 keep the encoded text exactly as received, so it can be
        /// saved and verified again later.
        /// </summary>
        private sealed class Payload
        {
            public string Sku { get; set; }
            public string Name { get; set; }
            public string Product { get; set; }
            public DateTime ExpiryUtc { get; set; }
            public string RawPayloadB64 { get; set; }
            public string RawSigB64 { get; set; }
        }

        /// <summary>
        /// Mirrors the state file. Evaluate reads FirstRunUtc and the key text, payload and
        /// signature fields; LicensedTo and Sku are saved but never read back there.
        /// </summary>
        private sealed class LicenseFile
        {
            public DateTime FirstRunUtc { get; set; }
            public string ActivatedKeyDisplay { get; set; }
            public string ActivatedKeyPayload { get; set; }
            public string ActivatedKeySignature { get; set; }
            public string LicensedTo { get; set; }
            public string Sku { get; set; }
        }

        /// <summary>
        /// Any read or parse error gives a fresh state, as if the file were absent. The old
        /// contents stay on disk until the next SaveState overwrites them.
        /// </summary>
        private static LicenseFile LoadOrCreateState()
        {
            try
            {
                if (File.Exists(LicenseStatePath))
                {
                    var json = File.ReadAllText(LicenseStatePath);
                    var f = new LicenseFile();
                    var firstRun = ExtractJsonString(json, "FirstRunUtc");
                    if (!string.IsNullOrEmpty(firstRun) &&
                        DateTime.TryParse(firstRun, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t))
                    {
                        f.FirstRunUtc = t.ToUniversalTime();
                    }
                    f.ActivatedKeyDisplay = ExtractJsonString(json, "ActivatedKeyDisplay") ?? string.Empty;
                    f.ActivatedKeyPayload = ExtractJsonString(json, "ActivatedKeyPayload") ?? string.Empty;
                    f.ActivatedKeySignature = ExtractJsonString(json, "ActivatedKeySignature") ?? string.Empty;
                    f.LicensedTo = ExtractJsonString(json, "LicensedTo") ?? string.Empty;
                    f.Sku = ExtractJsonString(json, "Sku") ?? string.Empty;
                    return f;
                }
            }
            catch
            {
                // fall through
            }

            // This fresh state is not written here; Evaluate saves it when it finds the file
            // missing.
            return new LicenseFile { FirstRunUtc = DateTime.UtcNow };
        }

        private static void SaveState(LicenseFile f)
        {
            try
            {
                // Failures are swallowed, so callers get no signal that the state was not written.
                Directory.CreateDirectory(LicenseDirectory);
                // Simple JSON (no JavaScriptSerializer dependency issues in WPF net48)
                var sb = new StringBuilder();
                sb.AppendLine("{");
                // The round-trip "o" format keeps the UTC marker, which LoadOrCreateState relies
                // on when it parses the value back.
                sb.AppendLine("  \"FirstRunUtc\": \"" + f.FirstRunUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + "\",");
                sb.AppendLine("  \"ActivatedKeyDisplay\": \"" + Escape(f.ActivatedKeyDisplay) + "\",");
                sb.AppendLine("  \"ActivatedKeyPayload\": \"" + Escape(f.ActivatedKeyPayload) + "\",");
                sb.AppendLine("  \"ActivatedKeySignature\": \"" + Escape(f.ActivatedKeySignature) + "\",");
                sb.AppendLine("  \"LicensedTo\": \"" + Escape(f.LicensedTo) + "\",");
                sb.AppendLine("  \"Sku\": \"" + Escape(f.Sku) + "\"");
                sb.AppendLine("}");
                File.WriteAllText(LicenseStatePath, sb.ToString());
            }
            catch
            {
                // ignore
            }
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of each quote is not doubled again.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
