/*
 * Tests ConfigCleaner.CleanUp against a file-backed registry, a real configuration XML file and a
 * real running process, checking both the returned result and its side effects. The static
 * constructor points the registry at a fresh temporary folder. The instance constructor resets the
 * registry values before each test, and Dispose removes the configuration file afterwards. Each
 * test then sets its own case through WriteConfiguration and SetValue, calls CleanUp, and checks
 * whether the file still exists and what InstallDate now reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;


namespace TouchDisplayLinkConnectivityImprovementTool.Tests
{
    /// <summary>
    /// ConfigCleaner.CleanUp のテスト
    /// （Mono のファイル版レジストリ、実際の構成情報ファイル、実際のプロセスを使用）
    /// </summary>
    public class ConfigCleanerTests : IDisposable
    {
        /// <summary>BiosDescriptionキー名</summary>
        private static readonly string BiosDescriptionRegKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>QuickAgentUninstallキー名</summary>
        private static readonly string QuickAgentUninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8B3F6A84-C4BE-455E-A755-1D461635355C}";

        /// <summary>TDLINK構成情報ファイル（ConfigCleaner と同じパス）</summary>
        private static readonly string CpcpConfigurationFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + @"SHARP\Cpcp\CpcpDeviceConfiguration.xml";

        /// <summary>不具合情報が含まれる deviceHandle の値</summary>
        private static readonly string BadDeviceHandle = "6fc7ad32-d8ac-4764-bdc0-664b4ae0043e";

        /// <summary>
        /// 最初のレジストリアクセスより前に、Mono のレジストリを一時フォルダに置きます。
        /// </summary>
        static ConfigCleanerTests()
        {
            // A static constructor runs before any instance exists, so this variable is in place
            // before the first Registry.LocalMachine access. A random folder name keeps each run
            // from reading values left by an earlier one.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        /// <summary>
        /// 対象機種で InstallDate が未書き換えの状態にします。
        /// </summary>
        public ConfigCleanerTests()
        {
            // xUnit creates a new instance for every test while the registry folder lives for the
            // whole run, so these values must be reset here each time to undo changes made by the
            // previous test.
            SetValue(BiosDescriptionRegKey, "SystemProductName", "TA-H10L/S10L");
            SetValue(QuickAgentUninstallRegKey, "InstallDate", "20140109");
        }

        /// <summary>
        /// 構成情報ファイルを削除します。
        /// </summary>
        public void Dispose()
        {
            // File.Delete does not throw when the file is already gone, so tests that expect
            // CleanUp to delete it still dispose without error.
            File.Delete(CpcpConfigurationFile);
        }

        [Fact]
        public void NotTargetModel_IsNA_AndChangesNothing()
        {
            // A configuration that would otherwise be cleaned is written first, so an NA result
            // shows the model check alone blocked the cleanup.
            WriteConfiguration(BadDeviceHandle);
            // "TA-H10L" alone does not match the full product name set in the constructor, so it
            // counts as another model.
            SetValue(BiosDescriptionRegKey, "SystemProductName", "TA-H10L");
            Assert.Equal(ConfigCleaner.CleanUpResult.NA, ConfigCleaner.CleanUp());

            using (var key = Registry.LocalMachine.OpenSubKey(BiosDescriptionRegKey, true))
            {
                // A missing SystemProductName value must also give NA.
                key.DeleteValue("SystemProductName");
            }
            Assert.Equal(ConfigCleaner.CleanUpResult.NA, ConfigCleaner.CleanUp());

            Assert.True(File.Exists(CpcpConfigurationFile));
            Assert.Equal("20140109", InstallDate());
        }

        [Fact]
        public void NoDeleteNeeded_IsSkipped_AndMarksOnlyOldInstallDate()
        {
            // A handle other than BadDeviceHandle means the file needs no deletion.
            WriteConfiguration("00000000-0000-0000-0000-000000000000");
            // From these two cases, 20140110 is rewritten to 20140111 while 20200101 is left
            // alone, even though both calls return Skipped.
            SetValue(QuickAgentUninstallRegKey, "InstallDate", "20140110");
            Assert.Equal(ConfigCleaner.CleanUpResult.Skipped, ConfigCleaner.CleanUp());
            Assert.True(File.Exists(CpcpConfigurationFile));
            Assert.Equal("20140111", InstallDate());

            File.Delete(CpcpConfigurationFile);
            SetValue(QuickAgentUninstallRegKey, "InstallDate", "20200101");
            Assert.Equal(ConfigCleaner.CleanUpResult.Skipped, ConfigCleaner.CleanUp());
            Assert.Equal("20200101", InstallDate());
        }

        [Fact]
        public void TouchDisplayLinkRunning_IsBusy_AndKeepsFile()
        {
            WriteConfiguration(BadDeviceHandle);
            // The copied program is named TouchDisplayLink, so the running process carries that
            // name and CleanUp sees it as running. It is placed in a random temporary folder to
            // avoid clashes.
            string program = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "TouchDisplayLink");
            File.Copy("/bin/sleep", program, true);
            using (var process = Process.Start(program, "60"))
            {
                try
                {
                    // The 60-second sleep keeps the process alive for this call. The finally block
                    // kills it and waits, so no process is left behind even if the assertion
                    // fails.
                    Assert.Equal(ConfigCleaner.CleanUpResult.Busy, ConfigCleaner.CleanUp());
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            Assert.True(File.Exists(CpcpConfigurationFile));
            Assert.Equal("20140109", InstallDate());
        }

        [Fact]
        public void BadDeviceHandle_IsDone_DeletesFileAndMarksInstallDate()
        {
            WriteConfiguration(BadDeviceHandle);
            Assert.Equal(ConfigCleaner.CleanUpResult.Done, ConfigCleaner.CleanUp());
            Assert.False(File.Exists(CpcpConfigurationFile));
            Assert.Equal("20140111", InstallDate());
        }

        [Fact]
        public void MalformedConfiguration_IsFailed_AndChangesNothing()
        {
            // The XML is cut off with its elements unclosed, so it cannot be parsed.
            File.WriteAllText(CpcpConfigurationFile, "<CpcpDeviceConfiguration><DeviceMetadata>");
            Assert.Equal(ConfigCleaner.CleanUpResult.Failed, ConfigCleaner.CleanUp());
            Assert.True(File.Exists(CpcpConfigurationFile));
            Assert.Equal("20140109", InstallDate());
        }

        /// <summary>構成情報ファイルを書き込みます。</summary>
        private static void WriteConfiguration(string deviceHandle)
        {
            // The handle is placed into the XML text as it is, without escaping.
            File.WriteAllText(CpcpConfigurationFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<CpcpDeviceConfiguration>\n  <DeviceMetadata>\n    <deviceHandle>" + deviceHandle + "</deviceHandle>\n  </DeviceMetadata>\n</CpcpDeviceConfiguration>\n");
        }

        /// <summary>HKLM のキーに値を書き込みます。</summary>
        private static void SetValue(string keyName, string name, string value)
        {
            // CreateSubKey opens the key if it exists, or creates it, in writable form.
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>QuickAgent の InstallDate を読み取ります。</summary>
        private static string InstallDate()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(QuickAgentUninstallRegKey))
            {
                // The as cast returns null when the value is missing or is not a string.
                return key.GetValue("InstallDate") as string;
            }
        }
    }
}
