/*
 * Decides whether one device configuration XML file has to be removed on one specific machine
 * model, removes it, and reports the outcome as a CleanUpResult. CleanUp is the only public entry
 * point and runs its checks in a fixed order: it checks the model in the BIOS registry key, then
 * scans the XML for the deviceHandle value, then checks for running processes, and finally takes
 * ownership of the file and deletes it. A registry value under an uninstall key is rewritten after
 * a skipped or successful run, but not after NA, Busy or Failed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;
using System;


namespace TouchDisplayLinkConnectivityImprovementTool
{
    /// <summary>
    /// TouchDisplayLink接続安定化ツールのためのモジュール
    /// </summary>
    public class ConfigCleaner
    {
        /// <summary>
        /// クリーンアップ結果
        /// </summary>
        public enum CleanUpResult
        {
            // 正常に完了
            Done = 0,

            // TDLINKが終了していないため作業中止
            Busy = 1,

            // エラー
            Failed = 2,

            // 作業不要のためスキップ
            Skipped = 3,
            
            // 適応外モデル
            NA = 4,
        }

        /// <summary>
        /// クリーンアップ処理
        /// </summary>
        /// <returns></returns>
        public static CleanUpResult CleanUp()
        {
            // Any unexpected exception in the steps below maps to Failed, and the inner try around
            // NeedToDelete does the same for file or XML read errors such as a malformed file.
            try
            {
                // 対象のOSか判定
                if (!IsApplicable()) return CleanUpResult.NA;

                // 構成情報ファイル削除が必要な条件か判定
                try
                {
                    // When the file is absent or holds a different handle value, nothing is
                    // deleted, but the registry value is still updated before returning Skipped.
                    if (!NeedToDelete()) { UpdateRegistry(); return CleanUpResult.Skipped; }
                }
                catch
                {
                    return CleanUpResult.Failed;
                }

                // TDLINKが起動中は削除できない
                if (!IsTdlinkStopped()) return CleanUpResult.Busy;

                // 削除結果
                if (!DeleteFile()) return CleanUpResult.Failed;
            }
            catch
            {
                return CleanUpResult.Failed;
            }

            // Reached only after a successful delete, so the registry value is updated only on the
            // Done and Skipped paths.
            UpdateRegistry();

            return CleanUpResult.Done;
        }

        /// <summary>
        /// CPCPがインストールされたクライアントPCのBIOS製品名から対象機種であるか判定します。
        /// </summary>
        /// <returns>対象のOS</returns>
        private static bool IsApplicable()
        {
            bool applicable = false;

            try
            {
                // Opened read-only under HKLM; a missing key gives null, so the method returns
                // false and CleanUp reports NA.
                using (var key = Registry.LocalMachine.OpenSubKey(BiosDescriptionRegKey))
                {
                    if (key != null)
                    {
                        var productName = key.GetValue(ProductNameFieldName) as string;
                        if (!string.IsNullOrEmpty(productName))
                        {
                            // string.Compare without options is culture-aware and case-sensitive,
                            // so only that exact product name marks the machine as applicable.
                            if (string.Compare(productName, ProductNameFieldValue) == 0)
                                applicable = true;
                        }
                    }
                }
            }
            catch { }

            return applicable;
        }

        /// <summary>
        /// TDLINK構成情報ファイルが存在し，かつdeviceHandleの値がd6b5068d-27ed-406f-9a17-25ece3e8a45a
        /// または6fc7ad32-d8ac-4764-bdc0-664b4ae0043eのいずれかの場合にTrueを返します。
        /// </summary>
        /// <returns></returns>
        private static bool NeedToDelete()
        {
            if (!File.Exists(CpcpConfigurationFile)) return false;

            bool needToDelete = false;
            bool deviceHandleValueDetected = false;
            using (FileStream fileStream = new FileStream(CpcpConfigurationFile, FileMode.Open, FileAccess.Read))
            using (XmlReader xmlReader = XmlReader.Create(fileStream))
            {
                // Holds the names of open elements with the innermost on top. Enumerating a Stack
                // yields the top first, and CpcpDeviceHandleLocation was built from a root-first
                // array, so both stacks enumerate innermost first: at
                // CpcpDeviceConfiguration/DeviceMetadata/deviceHandle both yield deviceHandle,
                // DeviceMetadata, CpcpDeviceConfiguration, and SequenceEqual matches.
                Stack<string> elementNames = new Stack<String>();
                // Stops at the first text node found at the target path, so only the first
                // deviceHandle value is checked even if more exist.
                while (!deviceHandleValueDetected && xmlReader.Read())
                {
                    switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Self-closing elements produce no EndElement, so pushing them would
                            // unbalance the stack for the pop below.
                            if (!xmlReader.IsEmptyElement)
                                elementNames.Push(xmlReader.Name);
                            break;
                        case XmlNodeType.Text:
                            if (CpcpDeviceHandleLocation.SequenceEqual(elementNames, StringComparer.OrdinalIgnoreCase))
                            {
                                deviceHandleValueDetected = true;
                                // Case-insensitive match against the two listed handle values; any
                                // other value leaves needToDelete false.
                                if (CpcpDeviceHandleValue.Contains(xmlReader.Value, StringComparer.OrdinalIgnoreCase))
                                    needToDelete = true;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            elementNames.Pop();
                            break;
                        case XmlNodeType.Attribute:
                        default:
                            break;
                    }
                }
            }
            return needToDelete;
        }

        /// <summary>
        /// TDLINK構成情報ファイル削除のためTDLINKが終了しているか判定します。
        /// </summary>
        /// <returns>終了している場合は true、起動中の場合は false</returns>
        private static bool IsTdlinkStopped()
        {
            // ProcessName has no .exe extension, and the Equals call below is ordinal and
            // case-sensitive, so names must match TdlinkProcessName exactly.
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                // Reading ProcessName can throw for a process that has already exited; such a
                // process is skipped instead of failing the whole check.
                try
                {
                    var processName = p.ProcessName;
                    if (TdlinkProcessName.Exists(x => x.Equals(processName))) return false;
                }
                catch { }
            }
            return true;
        }

        /// <summary>ファイル削除処理</summary>
        /// <returns>削除した場合は true、失敗した場合は false</returns>
        private static bool DeleteFile()
        {
            bool isSuccess = true;

            try
            {
                // アクセス権取得
                GetAccessControl(CpcpConfigurationFile);

                // 削除
                File.Delete(CpcpConfigurationFile);
            }
            catch { }

            // Success is judged only by whether the file still exists, not by exceptions, so a
            // file that was already gone also counts as deleted.
            if (File.Exists(CpcpConfigurationFile))
            {
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// ファイルアクセス権取得
        /// </summary>
        /// <param name="fileName"></param>
        private static void GetAccessControl(string fileName)
        {
            // Takes ownership for the current Windows identity, grants it full control and then
            // clears ReadOnly, because File.Delete cannot remove a read-only file. Every failure
            // is ignored, and DeleteFile still attempts the delete.
            string userName = WindowsIdentity.GetCurrent().Name;
            var ntAccount = new NTAccount(userName);

            try
            {
                // 削除するファイルのアクセス権情報を取得します。
                FileSecurity securityInfo = File.GetAccessControl(fileName);

                //削除するファイルのオーナー情報を現在のユーザー名に変更します。
                securityInfo.SetOwner(ntAccount);

                //ユーザーにフルコントロールの権限を与えます。
                FileSystemAccessRule rule = new FileSystemAccessRule(ntAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                // SetAccessRule replaces any existing Allow rules for this account instead of
                // adding another one.
                securityInfo.SetAccessRule(rule);
                File.SetAccessControl(fileName, securityInfo);

                //削除するファイルの読み取り専用を解除します。
                FileAttributes attribute = File.GetAttributes(fileName);
                // Clears only the ReadOnly bit and keeps all other attributes.
                attribute = attribute & ~FileAttributes.ReadOnly;
                File.SetAttributes(fileName, attribute);
            }
            catch { }
        }

        /// <summary>
        /// レジストリの InstallDate 値を書き換えます。
        /// </summary>
        private static void UpdateRegistry()
        {
            try
            {
                // Opened writable under HKLM; a failure to open or write is swallowed, so
                // CleanUp's result does not reflect this step.
                using (var key = Registry.LocalMachine.OpenSubKey(QuickAgentUninstallRegKey, true))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(IndicationFieldName) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Only one of the two old values is replaced; a value that has already
                            // been rewritten, or any other value, is left alone, so repeated runs
                            // change nothing.
                            if (string.Equals(value, IndicationFieldOldValueStd) || string.Equals(value, IndicationFieldOldValuePro))
                            {
                                key.SetValue(IndicationFieldName, IndicationFieldNewValue);
                            }
                        }
                    }
                }
            }
            catch { }
        }

 

        /// <summary>
        /// TDLINK構成情報ファイル削除に必要な条件
        /// </summary>
        private static readonly string CpcpConfigurationFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + @"SHARP\Cpcp\CpcpDeviceConfiguration.xml";

        /// <summary>CpcpDeviceConfiguration/DeviceMetadata/deviceHandle</summary>
        private static readonly Stack<string> CpcpDeviceHandleLocation = new Stack<string>(new[] { "CpcpDeviceConfiguration", "DeviceMetadata", "deviceHandle" });

        /// <summary>不具合情報が含まれる値</summary>
        private static readonly List<string> CpcpDeviceHandleValue = new List<string>() { "d6b5068d-27ed-406f-9a17-25ece3e8a45a", "6fc7ad32-d8ac-4764-bdc0-664b4ae0043e" };

        /// <summary>TDLINK実行プロセス名</summary>
        private static readonly List<string> TdlinkProcessName = new List<string>() { "TouchDisplayLink", "TouchDisplayLinkClient", "TouchDisplayLinkLauncher" };

        /// <summary>BiosDescriptionキー名</summary>
        private static readonly string BiosDescriptionRegKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>製品名フィールド名</summary>
        private static readonly string ProductNameFieldName = @"SystemProductName";

        /// <summary>製品名フィールド値</summary>
        private static readonly string ProductNameFieldValue = @"TA-H10L/S10L";

        /// <summary>QuickAgentUninstallキー名（既存値：20140109,20140110）</summary>
        private static readonly string QuickAgentUninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8B3F6A84-C4BE-455E-A755-1D461635355C}";

        /// <summary>日付フィールド名</summary>
        private static readonly string IndicationFieldName = @"InstallDate";

        /// <summary>日付フィールド値Pro（ツールによる書き換えが行われていない）</summary>
        private static readonly string IndicationFieldOldValuePro = @"20140109";

        /// <summary>日付フィールド値Std（ツールによる書き換えが行われていない）</summary>
        private static readonly string IndicationFieldOldValueStd = @"20140110";

        /// <summary>日付フィールド値（ツールによる書き換えが行われた）</summary>
        private static readonly string IndicationFieldNewValue = @"20140111";
    }
}
