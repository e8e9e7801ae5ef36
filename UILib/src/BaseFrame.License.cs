/*
 * Runs the licence and trial lifecycle that gates the account and post panes. LicenseStatus is the
 * shared state: UpdateUIByLicense writes it and redraws the controls, and TrialTimer reads it
 * every second. At startup the saved key is checked. Success means ACTIVATED with an hourly
 * recheck. Failure means TRIAL, with a per-second countdown from CreateAt plus TrialDays and an
 * hourly server refresh of the trial terms. Running out of time or a failed refresh moves to
 * EXPIRED, and the Activate and Deactivate buttons switch between the two sets of timers.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Timers;
using System.Threading;
using CFLib;
using LCLib;
using MDLib;
using Newtonsoft.Json.Linq;
using IxviRio;
using UTLib;
using System.Text.RegularExpressions;
using Timer = System.Timers.Timer;

namespace UILib
{
    public partial class BaseFrame
    {
		private LICENSE_STATUS LicenseStatus = LICENSE_STATUS.IDLE;

		/// <summary>
		/// LicenseTimer repeats on its own; TrialServerTimer does not and is re-armed by its
		/// handler.
		/// </summary>
		private Timer LicenseTimer = new Timer() { Interval = 1 * 60 * 60 * 1000, AutoReset = true };	// 1h
		private Timer TrialTimer = new Timer() { Interval = 1 * 1000, AutoReset = true };				// 1s
		private Timer TrialServerTimer = new Timer() { Interval = 1 * 60 * 60 * 1000, AutoReset = false };	// 1h

		#region License
		public void InitLicense()
		{
			REG.LoadLicense();
			REG.LoadTrialSettings();

			// A zero or negative CreateAt marks a first run, so the trial clock starts now; the
			// server's value can replace it later.
			if (REG.Settings.CreateAt <= 0) {
				REG.Settings.CreateAt = Utilities.GetLongTimestamp();
				REG.SaveTrialSettings();
			}

			if (string.IsNullOrEmpty(REG.Settings.MachineID)) {
				REG.Settings.MachineID = HWInfo.GetDeviceId();
			}

			LicenseTimer.Elapsed += LicenseTimer_Elapsed;
			TrialServerTimer.Elapsed += TrialServerTimer_Elapsed;
			TrialTimer.Elapsed += TrialTimer_Elapsed;

			// IDLE disables the account and post panes until the first licence check finishes.
			UpdateUIByLicense(LICENSE_STATUS.IDLE);

			new Thread(new ThreadStart(() => {
				// GetTrialServerSettings always returns retry as false, so this loop makes a
				// single call.
				while (true) {
					bool result, retry;
					GetTrialServerSettings(out result, out retry);

					if (!retry) {
						// Stop retry
						break;
					}

					Thread.Sleep(5 * 60 * 1000);
				}
			})).Start();

			new Thread(new ThreadStart(() => {
				LicenseTimer_Elapsed(null, null);
			})).Start();
		}

		private bool CheckLicenseKey(string key, out string error)
		{
			if (string.IsNullOrEmpty(key)) {
				error = "ライセンスキーが空です";
				return false;
			}

			if (string.IsNullOrEmpty(REG.Settings.MachineID)) {
				REG.Settings.MachineID = HWInfo.GetDeviceId();
			}

			// MachineID is filled on demand so the key is checked against a device id even before
			// InitLicense has set one.
			return LICENSE.CheckLicenseKey(key, REG.Settings.MachineID, out error);
		}

		private void CheckUpdate()
		{
			JObject recentVersion = LICENSE.GetUpdate(REG.Settings.AppEdition);
			if (recentVersion != null) {
				string newVersion = (string)recentVersion.SelectToken("version");

				Dispatcher.Invoke(new Action(() => {
					BtnUpdate.Content = "🔄 Update (ver " + newVersion + ")";
					// Any version string that differs from Version, older or newer, shows the
					// button; a null server reply leaves the button as it was.
					BtnUpdate.Visibility = !string.IsNullOrEmpty(newVersion) && newVersion != Version ? Visibility.Visible : Visibility.Collapsed;
				}));
			}
		}

		private void UpdateLicenseInfo(bool result, string message)
		{
			Dispatcher.Invoke(new Action(() => {
				TbxLicenseInfo.Text = message;
				TbxLicenseInfo.Foreground = result ? Brushes.Green : Brushes.Red;
			}));
		}

		private void UpdateUIByLicense(LICENSE_STATUS licenseStatus)
		{
			// Stored first, outside the dispatcher call, because TrialTimer_Elapsed reads it from
			// a timer thread.
			LicenseStatus = licenseStatus;
			Dispatcher.Invoke(new Action(() => {
				TbxLicenseKey.Text = LicenseStatus == LICENSE_STATUS.ACTIVATED ? HideLicenseKey(REG.Settings.LicenseKey) : REG.Settings.LicenseKey;
				TbxLicenseKey.IsReadOnly = LicenseStatus == LICENSE_STATUS.ACTIVATED;
				BtnActivate.Visibility = LicenseStatus == LICENSE_STATUS.ACTIVATED ? Visibility.Collapsed : Visibility.Visible;
				BtnDeactivate.Visibility = LicenseStatus == LICENSE_STATUS.ACTIVATED ? Visibility.Visible : Visibility.Collapsed;

				LblAppLicense.Content = licenseStatus == LICENSE_STATUS.ACTIVATED ? "(Activated)" :
										licenseStatus == LICENSE_STATUS.EXPIRED ? "(Expired)" :
										licenseStatus == LICENSE_STATUS.TRIAL ? "(Trial)" : "";

				GrdAccount.IsEnabled = licenseStatus == LICENSE_STATUS.ACTIVATED || licenseStatus == LICENSE_STATUS.TRIAL;
				UCPost.IsEnabled = licenseStatus == LICENSE_STATUS.ACTIVATED || licenseStatus == LICENSE_STATUS.TRIAL;
			}));

			// Any state other than ACTIVATED or TRIAL stops a running post job, and only EXPIRED
			// also shows the server's trial message.
			if (licenseStatus != LICENSE_STATUS.ACTIVATED && licenseStatus != LICENSE_STATUS.TRIAL) {
				UCPost.UpdateUIByRunning(false);
				if (licenseStatus == LICENSE_STATUS.EXPIRED) {
					MessageBox.Show(REG.Settings.TrialMessage);
				}
			}
		}

		private string HideLicenseKey(string key)
		{
			if (string.IsNullOrEmpty(key) || key.Length <= 5) {
				return key;
			}

			// Keeps the last five characters and masks the rest except dashes, so "ABCD-EFGH-IJKL"
			// becomes "※※※※-※※※※-IJKL".
			return Regex.Replace(key.Substring(0, key.Length - 5), "[^-]", "※") + key.Substring(key.Length - 5, 5);
		}

		private void GetTrialServerSettings(out bool success, out bool retry)
		{
			string msg;
			JObject jTrial = LICENSE.CheckTrial(REG.Settings.MachineID, REG.Settings.AppEdition, out msg);
			// No reply counts as a failed check, which ends the trial in TrialServerTimer_Elapsed.
			if (jTrial == null) {
				success = false;
				retry = false;
				return;
			}

			// Only an explicit error of true fails, so a missing error field counts as success.
			// Missing fields keep the current settings.
			success = (bool?)jTrial.SelectToken("error") != true;
			retry = false;
			if (success) {
				REG.Settings.TrialDays = (int?)jTrial.SelectToken("trial_limit") ?? REG.Settings.TrialDays;
				REG.Settings.TrialMessage = (string)jTrial.SelectToken("message") ?? REG.Settings.TrialMessage;
				long? inTime = (long?)jTrial.SelectToken("installed_time");
				if (inTime != null) {
					// installed_time is scaled by 1000 to the millisecond unit that CreateAt is
					// compared in.
					REG.Settings.CreateAt = (long)inTime * 1000;
				}
				REG.SaveTrialSettings();
			}
		}
		#endregion

		#region Timers
		private void LicenseTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			string error;
			bool success = CheckLicenseKey(REG.Settings.LicenseKey, out error);

			UpdateLicenseInfo(success, error);
			// A failed key check starts the trial timers, and TrialTimer may then switch to
			// EXPIRED within a second.
			if (!success) {
				TrialServerTimer.Interval = 1 * 60 * 60 * 1000; // 1h
				TrialServerTimer.Start();
				TrialTimer.Start();
				UpdateUIByLicense(LICENSE_STATUS.TRIAL);
			} else {
				UpdateUIByLicense(LICENSE_STATUS.ACTIVATED);
				// Started here because the first call comes from a plain thread, not from the
				// timer.
				LicenseTimer.Start();
			}

			CheckUpdate();
		}

		private void TrialServerTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			bool result, retry;
			GetTrialServerSettings(out result, out retry);

			if (result) {
				TrialServerTimer.Interval = 1 * 60 * 60 * 1000; // 1h
				TrialServerTimer.Start();
			} else {
				if (retry) {
					TrialServerTimer.Interval = 5 * 60 * 1000;  // 5m
					TrialServerTimer.Start();
				} else {
					//END TRIAL
					TrialTimer.Stop();
					UpdateUIByLicense(LICENSE_STATUS.EXPIRED);
				}
			}
		}

		private void TrialTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (LicenseStatus != LICENSE_STATUS.TRIAL) {
				TrialServerTimer.Stop();
				TrialTimer.Stop();
			} else {
				// Milliseconds left are CreateAt plus TrialDays days minus now; a 3-day trial adds
				// 259,200,000 ms.
				long remainMilisec = REG.Settings.CreateAt + REG.Settings.TrialDays * 24L * 3600 * 1000 - Utilities.GetLongTimestamp();
				if (remainMilisec <= 0) {
					TrialServerTimer.Stop();
					TrialTimer.Stop();
					UpdateUIByLicense(LICENSE_STATUS.EXPIRED);
				} else {
					TimeSpan remaintTime = TimeSpan.FromMilliseconds(remainMilisec);
					Dispatcher.Invoke(new Action(() => {
						// One day, 2 h, 3 m and 4 s left shows as "(Trial - 01日 02:03:04)".
						LblAppLicense.Content = "(Trial - " + string.Format("{0:D2}日 {1:D2}:{2:D2}:{3:D2}", remaintTime.Days, remaintTime.Hours, remaintTime.Minutes, remaintTime.Seconds) + ")";
					}));
				}
			}
		}
		#endregion

		#region Events
		private void BtnActivate_Click(object sender, RoutedEventArgs e)
		{
			// The key is read on the UI thread before the worker starts.
			string license = TbxLicenseKey.Text;

			new Thread(new ThreadStart(() => {
				string error;
				bool result = CheckLicenseKey(license, out error);

				UpdateLicenseInfo(result, error);
				if (result) {
					REG.Settings.LicenseKey = license;
					REG.SaveLicense();

					UpdateUIByLicense(LICENSE_STATUS.ACTIVATED);

					// Stopping the trial timers keeps a pending server check from setting EXPIRED
					// over the activation.
					TrialServerTimer.Stop();
					TrialTimer.Stop();
					LicenseTimer.Start();
				}
			})).Start();
		}

		private void BtnDeactivate_Click(object sender, RoutedEventArgs e)
		{
			new Thread(new ThreadStart(() => {
				string error;
				bool result = LICENSE.ResetLicenseKey(REG.Settings.LicenseKey, REG.Settings.MachineID, out error);

				UpdateLicenseInfo(result, error);
				if (result) {
					REG.Settings.LicenseKey = "";
					REG.SaveLicense();

					// CreateAt is left unchanged, so the countdown resumes from the original start
					// instead of a fresh trial.
					UpdateUIByLicense(LICENSE_STATUS.TRIAL);

					LicenseTimer.Stop();

					TrialServerTimer.Interval = 60 * 60 * 1000;	// 1h
					TrialServerTimer.Start();
					TrialTimer.Start();
				}
			})).Start();
		}
		#endregion
	}
}
