/*
 * Exercises RegistryService against a scratch key,
 * HKEY_CURRENT_USER\Software\PhotoViewerEnablerTests. Each test builds a RegistrySetting with
 * Setting and applies it with SetRegistrySetting. It then checks the result twice: once by reading
 * the raw registry through Microsoft.Win32, and once through the service's own reading via
 * IsEnabled. xUnit creates a fresh instance for each test and calls Dispose after it, so no test
 * sees keys left by another.
 */
using System;
using System.IO;
using Microsoft.Win32;
using PhotoViewerEnabler.service;
using Xunit;

namespace PhotoViewerEnabler.Tests
{
    /// <summary>
    /// Runs RegistryService against keys of its own under HKEY_CURRENT_USER, removed after each
    /// test.
    /// </summary>
    public class RegistryServiceTests : IDisposable
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, for Registry.CurrentUser calls; TestKey adds the hive
        /// name that RegistrySetting.RegistryKey and Registry.GetValue/SetValue expect.
        /// </summary>
        private const string TestPath = "Software\\PhotoViewerEnablerTests";
        private const string TestKey = "HKEY_CURRENT_USER\\" + TestPath;
        private readonly RegistryService _registryService = new RegistryService();

        public void Dispose()
        {
            // Passing false means a test that never created the key does not fail here.
            Registry.CurrentUser.DeleteSubKeyTree(TestPath, false);
        }

        private RegistrySetting Setting(string key, string value, RegistryValueType valueType, string enabled, string disabled)
        {
            return new RegistrySetting { RegistryKey = key, RegistryValue = value, ValueType = valueType, ValueDataEnabled = enabled, ValueDataDisabled = disabled };
        }

        /// <summary>
        /// Yields true or false for data matching the enabled or disabled state, and null for
        /// anything else, as the last test shows.
        /// </summary>
        private bool? IsEnabled(RegistrySetting setting)
        {
            return _registryService.SettingIsEnabled(setting.RegistryKey, setting.RegistryValue, setting.ValueDataEnabled, setting.ValueDataDisabled);
        }

        [Fact]
        public void EnablesAndDisablesAFileAssociation()
        {
            var setting = Setting(TestKey, ".jpg", RegistryValueType.String, "PhotoViewer.FileAssoc.Tiff", "removed");

            // False selects the enabled data, matching Program, which passes true only for
            // "disable".
            _registryService.SetRegistrySetting(ref setting, false);
            Assert.Equal("PhotoViewer.FileAssoc.Tiff", Registry.GetValue(TestKey, ".jpg", null));
            Assert.True(IsEnabled(setting));
            Assert.True(setting.SettingEnabled);

            _registryService.SetRegistrySetting(ref setting, true);
            // The disabled data "removed" deletes the value instead of writing that text.
            Assert.False(_registryService.RegistryValueExists(TestKey, ".jpg"));
            Assert.False(IsEnabled(setting));
            Assert.False(setting.SettingEnabled);
        }

        [Fact]
        public void FailedWriteThrowsKeepsTheFlagAndLogs()
        {
            string logFile = Path.Combine(Path.GetTempPath(), "PhotoViewerEnabler.log");
            // The starting length lets the later check look only at text appended during this
            // test.
            long logLength = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            // The test expects "300" written as Binary to raise OverflowException, since 300
            // exceeds a byte's range.
            var setting = Setting(TestKey, "bin", RegistryValueType.Binary, "300", "removed");

            Assert.Throws<OverflowException>(() => _registryService.SetRegistrySetting(ref setting, false));
            // The flag stays false because it is set only after the data is applied.
            Assert.False(setting.SettingEnabled);
            Assert.Contains("OverflowException", File.ReadAllText(logFile).Substring((int)logLength));
        }

        [Fact]
        public void MarkersClearValuesDeleteOneKeyOrChangeNothing()
        {
            Registry.SetValue(TestKey + "\\Clear", "a", "1");
            Registry.SetValue(TestKey + "\\Clear", "b", "2");
            // With "removedAllValues", every value in the key goes, not just "a", and the setting
            // then reads as enabled.
            var clear = Setting(TestKey + "\\Clear", "a", RegistryValueType.String, "removedAllValues", "1");
            _registryService.SetRegistrySetting(ref clear, false);
            Assert.True(IsEnabled(clear));
            using (var key = Registry.CurrentUser.OpenSubKey(TestPath + "\\Clear"))
            {
                Assert.Empty(key.GetValueNames());
            }

            Registry.SetValue(TestKey + "\\Test", "keep", "1");
            // The nested key shares its parent's name, so the test can confirm that "removedKey"
            // deletes only the innermost key and leaves the parent's "keep" value.
            Registry.SetValue(TestKey + "\\Test\\Test", "gone", "1");
            var removeKey = Setting(TestKey + "\\Test\\Test", "gone", RegistryValueType.String, "removedKey", "1");
            _registryService.SetRegistrySetting(ref removeKey, false);
            Assert.True(IsEnabled(removeKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestPath + "\\Test\\Test"));
            Assert.Equal("1", Registry.GetValue(TestKey + "\\Test", "keep", null));

            // Both markers leave the existing data as it is and count as enabled.
            foreach (string marker in new[] { "exists", "ignore" })
            {
                var unchanged = Setting(TestKey + "\\Test", "keep", RegistryValueType.String, marker, "removed");
                _registryService.SetRegistrySetting(ref unchanged, false);
                Assert.Equal("1", Registry.GetValue(TestKey + "\\Test", "keep", null));
                Assert.True(IsEnabled(unchanged));
            }
        }

        /// <summary>
        /// Each RegistryValueType must be stored as the matching RegistryValueKind, with the text
        /// data converted to it.
        /// </summary>
        [Theory]
        [InlineData(RegistryValueType.DWord, "7", RegistryValueKind.DWord)]
        [InlineData(RegistryValueType.QWord, "7", RegistryValueKind.QWord)]
        [InlineData(RegistryValueType.Binary, "10", RegistryValueKind.Binary)]
        [InlineData(RegistryValueType.MultiString, "a", RegistryValueKind.MultiString)]
        [InlineData(RegistryValueType.ExpandString, "%PATH%\\x", RegistryValueKind.ExpandString)]
        public void WritesEachKindAndReadsItBackAsEnabled(RegistryValueType valueType, string data, RegistryValueKind kind)
        {
            var setting = Setting(TestKey, "v", valueType, data, "removed");

            _registryService.SetRegistrySetting(ref setting, false);
            using (var key = Registry.CurrentUser.OpenSubKey(TestPath))
            {
                Assert.Equal(kind, key.GetValueKind("v"));
            }
            Assert.True(IsEnabled(setting));
        }

        [Fact]
        public void ReadsOtherValuesAsNullAndFindsValuesNamedLikeTheirKey()
        {
            Registry.SetValue(TestKey, "s", "other");
            Assert.Null(IsEnabled(Setting(TestKey, "s", RegistryValueType.String, "wanted", "removed")));

            Registry.SetValue(TestKey, "b", new byte[] { 1, 2 }, RegistryValueKind.Binary);
            // Stored bytes {1, 2} do not match the enabled data "1", so the value reads as other.
            Assert.Null(IsEnabled(Setting(TestKey, "b", RegistryValueType.Binary, "1", "removed")));

            // Key segments and the value name share "Opt", checking that lookup separates the key
            // path from the value name.
            Registry.SetValue(TestKey + "\\Opt\\Opt", "Opt", "on");
            Assert.True(IsEnabled(Setting(TestKey + "\\Opt\\Opt", "Opt", RegistryValueType.String, "on", "removed")));
        }
    }
}
