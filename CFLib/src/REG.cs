/*
 * The program's settings. REG.Settings holds the names, the proxy and the licence and trial
 * values; the licence key and the trial settings are kept in the current user's registry under
 * Software\<AppName>.
 */
using Microsoft.Win32;
using System;

namespace CFLib
{
    public class SettingsModel
    {
        public string AppName = "ThreadsPoster";
        public string AppDisplay = "Threads 自動投稿";
        public int AppEdition = 1;
        public string UpdateFileName = "Updater";

        public bool UseProxy = false;
        public string ProxyAddress = "127.0.0.1";
        public int ProxyPort = 8888;
        public string CredentialUsername = "";
        public string CredentialPassword = "";

        public string MachineID = "";
        public string LicenseKey = "";

        // 体験版（3日間）
        public long CreateAt = 0;
        public int TrialDays = 3;
        public string TrialMessage = "体験期間が終了しました。ライセンスキーを入力してください。";
    }

    public static class REG
    {
        public static SettingsModel Settings = new SettingsModel();

        private static string KeyPath => @"Software\" + Settings.AppName;

        public static void LoadLicense()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                Settings.LicenseKey = key?.GetValue("LicenseKey") as string ?? Settings.LicenseKey;
            }
        }

        public static void SaveLicense()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("LicenseKey", Settings.LicenseKey ?? "");
            }
        }

        public static void LoadTrialSettings()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                if (key == null) return;
                Settings.CreateAt = Convert.ToInt64(key.GetValue("CreateAt", Settings.CreateAt));
                Settings.TrialDays = Convert.ToInt32(key.GetValue("TrialDays", Settings.TrialDays));
                Settings.TrialMessage = key.GetValue("TrialMessage") as string ?? Settings.TrialMessage;
            }
        }

        public static void SaveTrialSettings()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("CreateAt", Settings.CreateAt, RegistryValueKind.QWord);
                key.SetValue("TrialDays", Settings.TrialDays, RegistryValueKind.DWord);
                key.SetValue("TrialMessage", Settings.TrialMessage ?? "");
            }
        }
    }
}
