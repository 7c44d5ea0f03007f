/*
 * Checks machine identity and local licensing services against the real host. It covers hardware
 * keys from ZalreFenLicensing and HardwareId, and the ISystemInformation service, whose values are
 * compared with what Linux exposes under /proc, /etc and /sys. It also covers hardware, trial and
 * usage restrictions, password string encryption and a RegistryKeys round trip. Every restriction
 * goes through Validate, which checks it in LicenseServices.Current.LicenseContext with this test
 * class as the licensed type. SystemInformation_ReportsThisMachine reads Linux-only paths, so it
 * needs a Linux host.
 */
using System;
using System.IO;
using System.Linq;
using Babel.Licensing;
using Licensing.Common;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    /// <summary>Machine identity (GenerateHardwareKey, HardwareId), the environment services, trial state (TrialStateStore) and string encryption.</summary>
    public class MachineTests
    {
        /// <summary>
        /// Read on every access rather than cached, so each check uses whatever context
        /// LicenseServices.Current holds at that moment.
        /// </summary>
        private static ILicenseContext Context
        {
            get { return LicenseServices.Current.LicenseContext; }
        }

        /// <summary>
        /// Passes this test class as the licensed type and null as the last argument; the tests
        /// compare only the returned ValidationResult.
        /// </summary>
        private static ValidationResult Validate(Restriction restriction)
        {
            return restriction.Validate(Context, typeof(MachineTests), null);
        }

        /// <summary>
        /// Changes only the last hex digit: 0 becomes 1 and any other digit becomes 0, so
        /// "...-D2E27" turns into "...-D2E20". Length and grouping stay the same, so a refusal can
        /// only come from the content. The key must not be empty.
        /// </summary>
        private static string OtherKey(string key)
        {
            // the same components, the digest of other facts
            char last = key[key.Length - 1];
            return key.Substring(0, key.Length - 1) + (last == '0' ? '1' : '0');
        }

        [Fact]
        public void GenerateHardwareKey_GivesThisMachinesKeyInGroups()
        {
            // Uses a custom application name; two separate instances made with the same name must
            // give the same key.
            string key = ZalreFenLicensing.CreateForCustom("SomeTestApp").GenerateHardwareKey();

            // Groups of exactly five uppercase hex digits joined by hyphens, with at least two
            // groups.
            Assert.Matches("^[0-9A-F]{5}(-[0-9A-F]{5})+$", key);
            Assert.Equal(key, ZalreFenLicensing.CreateForCustom("SomeTestApp").GenerateHardwareKey());
            Assert.True(HardwareId.IsValid(key));
            // IsValid also accepts the key with its hyphens removed and in lowercase, so neither
            // grouping nor case is part of what it checks.
            Assert.True(HardwareId.IsValid(key.Replace("-", "").ToLowerInvariant()));
            Assert.False(HardwareId.IsValid(OtherKey(key)));
        }

        [Fact]
        public void SystemInformation_ReportsThisMachine()
        {
            var info = (ISystemInformation)Context.GetService(typeof(ISystemInformation));

            // Each expected value comes from the operating system directly, independent of the
            // library's code.
            Assert.Equal(File.ReadAllText("/proc/sys/kernel/hostname").Trim(), info.SystemName);
            Assert.Equal(Environment.ProcessorCount, info.LogicalProcessorCount);
            // Substring(12) drops the 12 characters of "PRETTY_NAME=", and the quotes are trimmed.
            // StartsWith lets the service report more text after that name.
            Assert.StartsWith(File.ReadLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"'), info.OperatingSystem);
            // The first /proc/meminfo line gives total memory in kB, so a line "MemTotal: 16384
            // kB" yields 16384 * 1024 = 16777216 bytes.
            long memTotal = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ').Last(s => s.Length > 0 && char.IsDigit(s[0]))) * 1024;
            Assert.Equal(memTotal, info.TotalPhysicalMemory);
            // Expected addresses come from interfaces whose operstate is "up" and whose type is
            // not 772, uppercased. All-zero addresses are dropped because trimming '0' and ':'
            // leaves nothing. Both sides are sorted, and empty entries from the service are
            // ignored.
            var macs = Directory.GetDirectories("/sys/class/net").Where(d => File.ReadAllText(Path.Combine(d, "operstate")).Trim() == "up" && File.ReadAllText(Path.Combine(d, "type")).Trim() != "772")
                .Select(d => File.ReadAllText(Path.Combine(d, "address")).Trim().ToUpperInvariant()).Where(m => m.Trim('0', ':').Length > 0).OrderBy(m => m);
            Assert.Equal(macs, info.EthernetCards.Where(m => m.Length > 0).OrderBy(m => m));
        }

        [Theory]
        [InlineData(HardwareComponents.Cpu | HardwareComponents.Bios, 4)]
        [InlineData(HardwareComponents.NetworkInterface, 5)]
        [InlineData(HardwareComponents.LogicalHardDrive | HardwareComponents.VolumeSerialNumber | HardwareComponents.Motherboard, 10)]
        public void HardwareId_KeyOfAnyComponentsIsValidHereOnly(HardwareComponents components, int tokenSize)
        {
            // ToMachineKey splits the key into tokens of at most tokenSize characters.
            string key = new HardwareId(components).ToMachineKey(tokenSize);

            // Uses <= because the last token may be shorter than tokenSize.
            Assert.True(key.Split('-').All(t => t.Length <= tokenSize));
            Assert.True(HardwareId.IsValid(key));
            Assert.False(HardwareId.IsValid(OtherKey(key)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("XYZ")]
        [InlineData("0098F-BEEA7-9DC81-D2E27")] // no component
        [InlineData("FF98F-BEEA7-9DC81-D2E27")] // unknown components
        [InlineData("3A98F-BEEA7-9DC81-D2E27-00")] // too long
        public void HardwareId_RefusesMalformedKeys(string key)
        {
            // Malformed keys give false instead of throwing, including the empty string.
            Assert.False(HardwareId.IsValid(key));
        }

        [Fact]
        public void HardwareRestriction_HoldsForThisMachinesKeyOnly()
        {
            string key = ZalreFenLicensing.CreateForCustom("SomeTestApp").GenerateHardwareKey();

            // The restriction holds only for the exact key this machine generates.
            Assert.Equal(ValidationResult.Valid, Validate(new HardwareRestriction { HardwareKey = key }));
            Assert.Equal(ValidationResult.Invalid, Validate(new HardwareRestriction { HardwareKey = OtherKey(key) }));
        }

        [Fact]
        public void TrialRestriction_ExpiresWhenItsDaysHavePassed()
        {
            // A fresh Guid gives an Id used by no earlier run, so zero trial days must report
            // Expired.
            Assert.Equal(ValidationResult.Expired, Validate(new TrialRestriction { Id = Guid.NewGuid().ToString("N"), ExpireDays = 0 }));
        }

        [Theory]
        [InlineData(0.0, ValidationResult.Invalid)]
        [InlineData(1.0, ValidationResult.Valid)]
        public void TrialRestriction_RunTimeCountsFromStartup(double days, ValidationResult expected)
        {
            // A run time of zero is refused, while one day is accepted and leaves TimeLeft between
            // zero and that day.
            var trial = new TrialRestriction { Id = "runtime", RunTime = TimeSpan.FromDays(days) };

            Assert.Equal(expected, Validate(trial));
            if (expected == ValidationResult.Valid)
                Assert.InRange(trial.TimeLeft.Value, TimeSpan.Zero, TimeSpan.FromDays(days));
        }

        [Theory]
        [InlineData(0, ValidationResult.Invalid)]
        [InlineData(1000, ValidationResult.Valid)]
        public void TrialRestriction_RunInstancesBoundsRunningInstances(int instances, ValidationResult expected)
        {
            // The test expects a limit of 0 running instances to be refused and a limit of 1000 to
            // be accepted.
            Assert.Equal(expected, Validate(new TrialRestriction { Id = "instances", RunInstances = instances }));
        }

        [Fact]
        public void UsageRestriction_ChecksUsageModeAndProcess()
        {
            // The process list is matched against the application name this service reports.
            string application = ((IEnvironmentInformation)Context.GetService(typeof(IEnvironmentInformation))).ApplicationName;

            // Usage is a "; "-separated list and ProcessList a comma-separated one. Each passes
            // here because one of its entries matches this context or application. Each of the
            // next two asserts sets only one list, and that list has no matching entry, so each
            // gives Invalid.
            Assert.Equal(ValidationResult.Valid, Validate(new UsageRestriction { Usage = "designtime; " + Context.ContextName, ProcessList = "other," + application }));
            Assert.Equal(ValidationResult.Invalid, Validate(new UsageRestriction { Usage = "designtime" }));
            Assert.Equal(ValidationResult.Invalid, Validate(new UsageRestriction { ProcessList = "other.exe" }));
        }

        [Fact]
        public void StringEncrypter_RoundTripsWithTheRightPasswordOnly()
        {
            const string text = "Licensee: ZalreFen – Größe 42";
            string cipher = text.Encrypt("secret");

            Assert.NotEqual(text, cipher);
            Assert.NotEqual(cipher, text.Encrypt("secret")); // a new IV each time
            Assert.Equal(text, cipher.Decrypt("secret"));
            // The byte-array password overload must round-trip the same way.
            Assert.Equal(text, text.Encrypt(new byte[] { 1, 2, 3 }).Decrypt(new byte[] { 1, 2, 3 }));
            // Empty text still encrypts and decrypts back to empty.
            Assert.Equal("", "".Encrypt("secret").Decrypt("secret"));

            // A password differing only in case either throws, which TryDecrypt maps to null, or
            // yields other text; both make the assertion pass.
            Assert.NotEqual(text, TryDecrypt(cipher, "Secret"));

            // Every UTF-8 byte of the password counts, not only as many as it has characters.
            string sized = text.Encrypt("Größe-2025");
            Assert.Equal(text, sized.Decrypt("Größe-2025"));
            // "Größe-2025" has 10 characters but 12 UTF-8 bytes, because ö and ß take two bytes
            // each. The two passwords differ only in their last two characters, which are bytes 11
            // and 12. A key built from just the first 10 bytes would treat them as the same
            // password.
            Assert.NotEqual(text, TryDecrypt(sized, "Größe-2099"));

            // Turns the InvalidOperationException a bad decryption throws into null, so a refusal
            // can be checked with NotEqual.
            string TryDecrypt(string encrypted, string password)
            {
                try { return encrypted.Decrypt(password); }
                catch (InvalidOperationException) { return null; }
            }
        }

        [Fact]
        public void StringEncrypter_RefusesCutCipherText()
        {
            string cipher = "some text".Encrypt("secret");
            // Decodes the Base64 cipher text, keeps its first 20 bytes and re-encodes them, giving
            // well-formed Base64 of truncated cipher text.
            string cut = Convert.ToBase64String(Convert.FromBase64String(cipher).Take(20).ToArray());

            Assert.Throws<InvalidOperationException>(() => cut.Decrypt("secret"));
        }

        [Fact]
        public void RegistryKeys_RoundTripsALicenseForAnAssembly()
        {
            // After DeleteLicenseKey, GetLicenseKey for the same assembly returns null.
            var keys = new RegistryKeys();
            var assembly = typeof(MachineTests).Assembly;

            keys.CreateLicenseKey(assembly, "LICENSE-TEXT");
            Assert.Equal("LICENSE-TEXT", keys.GetLicenseKey(assembly));
            keys.DeleteLicenseKey(assembly);
            Assert.Null(keys.GetLicenseKey(assembly));
        }
    }
}
