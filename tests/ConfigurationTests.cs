/*
 * Checks the configuration layer: CRC-32 against a known check value, SystemConfiguration through
 * its marshalled bytes and back, the wrapper's XML save and load merged into a struct, per-type
 * settings, and device id refusal. Each test uses its own data and temp path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using RensaTo.Interface.ATS;
using RensaTo.Utils;
using Xunit;

namespace RensaTo.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void Crc32IsTheStandardCheckValue()
        {
            // These nine ASCII digits are the standard CRC-32 check input, whose IEEE CRC-32 is
            // 0xCBF43926. A change to the polynomial, bit reflection, initial value or final XOR
            // would show up here.
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0xCBF43926u, ATSUtils.CRC32(data, data.Length));
        }

        [Fact]
        public void SystemConfigurationSurvivesTheDeviceByteLayout()
        {
            SystemConfiguration config = ATSUtils.GetDefaultSystemConfiguration();
            // One field inside a nested struct array and one boolean are set, so the round trip is
            // checked below the top-level fields.
            config.IOChannels[2].PWMTrigger = 1850;
            config.TriggerConfig[1].absoluteAngleEnable = true;

            byte[] bytes = ATSUtils.ConfigurationAsByteArray(config);
            SystemConfiguration back = ATSUtils.ByteArrayAsConfiguration(bytes);

            Assert.Equal(Marshal.SizeOf(typeof(SystemConfiguration)), bytes.Length);
            Assert.Equal("Default Configuration", GuiUtils.GetSanitizedCharArrayValue(back.FriendlyName));
            Assert.Equal(1850, back.IOChannels[2].PWMTrigger);
            Assert.True(back.TriggerConfig[1].absoluteAngleEnable);
            // Re-serialising the parsed copy must give the same CRC over the full length, which
            // checks every byte of the layout and not just the fields asserted.
            Assert.Equal(ATSUtils.CRC32(bytes, bytes.Length), ATSUtils.CRC32(ATSUtils.ConfigurationAsByteArray(back), bytes.Length));
        }

        [Fact]
        public void WizardSaveToFileLoadsBackIntoTheDeviceConfiguration()
        {
            var wrapper = new SystemConfigWrapper();
            wrapper.MergeConfiguration(ATSUtils.GetDefaultSystemConfiguration());
            wrapper.SafetyAltitude = 12;
            wrapper.IOChannels[4].TriggerDelay = 250;
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

            Assert.True(wrapper.Save(path));
            // A path under a folder that was never created makes Save return false rather than
            // throw.
            Assert.False(wrapper.Save(Path.Combine(path + ".missing", "config.xml")));
            SystemConfigWrapper loaded = SystemConfigWrapper.Load(path);
            var merged = new SystemConfigWrapper();
            merged.MergeConfiguration(loaded);
            SystemConfiguration config = merged.ToStruct();

            Assert.Equal(12, config.SafetyAltitude);
            Assert.Equal(250, config.IOChannels[4].TriggerDelay);
            Assert.Equal((byte)SystemState.Armed, config.IOChannels[4].TriggerState);
            Assert.Equal("Default Configuration", GuiUtils.GetSanitizedCharArrayValue(config.FriendlyName));
            File.Delete(path);
        }

        [Fact]
        public void SettingIsWrittenAndReadBackFromConfigXml()
        {
            // A new GUID-named folder keeps this file apart from earlier runs and from other
            // tests.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "config.xml");

            new Configuration(path).WriteElement<bool>("AutoConnect", true, true, typeof(ConfigurationTests));
            var reread = new Configuration(path);

            Assert.True(reread.ReadElement<bool>("AutoConnect", false, typeof(ConfigurationTests)));
            Assert.Equal(10, reread.ReadElement<int>("DebugConsoleHistoryDepth", 10, typeof(ConfigurationTests)));
            // The same key read under another type gives false, not the true written above, so
            // stored values are kept apart by the type passed.
            Assert.False(reread.ReadElement<bool>("AutoConnect", false, typeof(string)));
        }

        [Fact]
        public void MadeUpLicenceDeviceIdIsRefused()
        {
            Assert.False(Hash.VerifyDeviceID("0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF"));
            Assert.False(Hash.VerifyDeviceID(string.Empty));
        }
    }
}
