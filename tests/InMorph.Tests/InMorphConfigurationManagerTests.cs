/*
 * Settings are round-tripped through the real file at GetConfigFilePath, and loading is checked
 * for migrating old fields and filling defaults. Every test writes that same file and deletes it
 * before finishing.
 */
using System.IO;
using InMorph.Configuration;
using Xunit;

namespace InMorph.Tests
{
    public class InMorphConfigurationManagerTests
    {
        [Fact]
        public void SavesLoadsAndDeletesSettingsFile()
        {
            // Starting from a deleted file makes the null result from LoadConfiguration part of
            // the check.
            InMorphConfigurationManager.DeleteConfiguration();
            Assert.Null(InMorphConfigurationManager.LoadConfiguration());

            InMorphConfigurationManager.SaveConfiguration(new InMorphAdapterConfiguration
            {
                AdapterHost = "localhost",
                AdapterPort = 1080,
                AdapterHttpPort = 8085,
                EquipmentId = "INMORPH-01",
                NotificationsEnabled = false,
                TcpListenPort = 12575
            });
            var loaded = InMorphConfigurationManager.LoadConfiguration();

            Assert.Equal("localhost", loaded.AdapterHost);
            Assert.Equal(1080, loaded.AdapterPort);
            Assert.Equal(8085, loaded.AdapterHttpPort);
            Assert.Equal("INMORPH-01", loaded.EquipmentId);
            Assert.False(loaded.NotificationsEnabled);
            Assert.Equal(12575, loaded.TcpListenPort);
            // DatabasePath was never set before saving, yet it loads as the default
            // "data/inmorph.db".
            Assert.Equal("data/inmorph.db", loaded.DatabasePath);

            InMorphConfigurationManager.DeleteConfiguration();
            Assert.False(InMorphConfigurationManager.ConfigFileExists());
        }

        [Fact]
        public void MigratesOldFieldsAndFillsDefaultsOnLoad()
        {
            // The JSON has only the old URL fields, an invalid TcpListenPort of 0 and an empty
            // DatabasePath.
            File.WriteAllText(InMorphConfigurationManager.GetConfigFilePath(),
                "{\"BaseUrl\": \"http://lab-host:1090/\", \"NotificationServerBaseUrl\": \"http://other-host:8090/\"," +
                " \"TcpListenPort\": 0, \"DatabasePath\": \"\"}");

            var loaded = InMorphConfigurationManager.LoadConfiguration();
            InMorphConfigurationManager.DeleteConfiguration();

            Assert.Equal("lab-host", loaded.AdapterHost);
            Assert.Equal(1090, loaded.AdapterPort);
            Assert.Equal(8090, loaded.AdapterHttpPort);
            Assert.Null(loaded.NotificationServerBaseUrl);
            Assert.Equal(InMorphAdapterConfiguration.DefaultTcpListenPort, loaded.TcpListenPort);
            Assert.Equal("data/inmorph.db", loaded.DatabasePath);
        }

        [Fact]
        public void DropsNotificationUrlThatIsTheHl7Address()
        {
            // The notification URL points to the same host and port as HL7 (lab-host:1080), so it
            // is discarded: AdapterHttpPort stays 0 instead of taking 1080.
            File.WriteAllText(InMorphConfigurationManager.GetConfigFilePath(),
                "{\"AdapterHost\": \"lab-host\", \"AdapterPort\": 1080, \"NotificationServerBaseUrl\": \"http://lab-host:1080/\"}");

            var loaded = InMorphConfigurationManager.LoadConfiguration();
            InMorphConfigurationManager.DeleteConfiguration();

            Assert.Equal(0, loaded.AdapterHttpPort);
            Assert.Null(loaded.NotificationServerBaseUrl);
        }
    }
}
