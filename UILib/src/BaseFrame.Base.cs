/*
 * Handles the frame's startup and window plumbing. Initialize is meant to run once. It claims a
 * named mutex so only one instance runs, shows the title and version, and creates the database on
 * a background thread behind the upgrade overlay. It then starts licence, account and post setup
 * and a daily check. Window buttons and title-bar drags are passed to the host window through
 * events, and account-selection and login events from the child controls are routed into
 * ThreadsNet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CFLib;
using MDLib;
using SQLib;
using THRLib;
using UTLib;

namespace UILib
{
    public partial class BaseFrame
    {
		/// <summary>
		/// AutoReset is off; BDTimer_Elapsed re-arms it after choosing the next delay.
		/// </summary>
		private System.Timers.Timer BDTimer = new System.Timers.Timer() { Interval = 24 * 3600 * 1000, AutoReset = false };	// 24h
		private string WorkDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
		private string Version = "";

		public BaseFrame()
		{
			InitializeComponent();
		}

		public void Initialize(string workDirectory, string version)
		{
			WorkDirectory = workDirectory;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

			// If another instance holds the mutex, nothing else is set up.
			if (!InitMutex()) {
				return;
			}

			Version = version;

			Dispatcher.Invoke(new Action(() => {
				LblAppTitle.Content = REG.Settings.AppDisplay;
				LblAppVersion.Content = "(v " + Version + ")";
			}));

			// Runs alongside the Init calls below rather than before them. A failed database setup
			// shows a message and leaves the overlay visible.
			new Thread(new ThreadStart(() => {
				Dispatcher.Invoke(new Action(() => {
					GrdUpgradeDB.Visibility = Visibility.Visible;
				}));

				if (!SQL.Initialize(WorkDirectory)) {
					MessageBox.Show("Cannot create db", REG.Settings.AppDisplay);
					return;
				}

				Dispatcher.Invoke(new Action(() => {
					GrdUpgradeDB.Visibility = Visibility.Collapsed;
				}));
			})).Start();

			InitLicense();
			InitAccount();
			InitPost();

			BDTimer.Elapsed += BDTimer_Elapsed;
			BDTimer.Start();
			// The first check runs at once on its own thread instead of waiting a full interval.
			new Thread(new ThreadStart(() => {
				BDTimer_Elapsed(null, null);
			})).Start();
		}

		public void BaseFrame_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Equality means exactly Ctrl, so Ctrl+Shift+P and similar combinations do not match.
			if (Keyboard.Modifiers == ModifierKeys.Control) {
				switch (e.Key) {
					case Key.P:
						REG.Settings.UseProxy = !REG.Settings.UseProxy;
						if (REG.Settings.UseProxy) {
							MessageBox.Show("Turn on proxy: " + REG.Settings.ProxyAddress + " - " + REG.Settings.ProxyPort.ToString());
						} else {
							MessageBox.Show("Turn off proxy");
						}
						e.Handled = true;
						break;
					case Key.T:
						BtnTest.Visibility = BtnTest.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
						e.Handled = true;
						break;
					case Key.I:
						MessageBox.Show("Proxy: " + (REG.Settings.UseProxy ? "On" : "Off"));
						e.Handled = true;
						break;
				}
			}
		}

		public void UpdateWindowState(WindowState state)
		{
			BtnWindowState.Content = state == WindowState.Maximized ? "\xe923" : "\xe922";
		}

		public void UpdateScale(double scaleX, double scaleY)
		{
			GrdMain.LayoutTransform = new ScaleTransform(scaleX, scaleY);
		}

		public void Close()
		{
			// Null when InitMutex failed, so only an instance that owns the mutex releases it.
			if (Mutex != null) {
				Mutex.ReleaseMutex();
				Mutex.Close();
			}
		}

		#region Utils
		private bool InitMutex()
		{
			// WaitOne(0) tries to take ownership without waiting and fails at once while another
			// process with the same AppName holds it.
			Mutex = new Mutex(false, REG.Settings.AppName);
			if (!Mutex.WaitOne(0, false)) {
				Mutex.Close();
				Mutex = null;

				ApplicationShutdown?.Invoke(this, null);
				return false;
			}

			return true;
		}

		private void BDTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			bool isAuth;

			// A passing check waits a day. A failed one with isAuth set retries soon. A failed one
			// without it asks the host to close.
			if (IxviRio.DORRIVIK.CheckLicense(REG.Settings.AppName, out isAuth)) {
				BDTimer.Interval = 24 * 3600 * 1000; // 24h
			} else {
				if (isAuth) {
					BDTimer.Interval = 5 * 60 * 1000; // 5m
				} else {
					ApplicationClosing?.Invoke(this, null);
				}
			}

			BDTimer.Start();
		}
		#endregion

		#region Events
		private void GrdTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A double-click on the title bar toggles the window state, like the state button.
			if (e.ClickCount == 2) {
				BtnWindowState_Click(null, null);
			}
		}

		private void GrdTitleBar_MouseMove(object sender, MouseEventArgs e)
		{
			if (Mouse.LeftButton == MouseButtonState.Pressed) {
				ApplicationDragMove?.Invoke(this, null);
			}
		}

		private void BtnLogin_Click(object sender, RoutedEventArgs e)
		{
			Dispatcher.Invoke(new Action(() => {
				UCAccountSelect.Visibility = Visibility.Visible;
			}));
			new Thread(new ThreadStart(() => {
				UCAccountSelect.InitAccountsList();
			})).Start();
		}

		private void BtnWindowMinimize_Click(object sender, RoutedEventArgs e)
		{
			ApplicationStateChanged?.Invoke(this, WindowState.Minimized);
		}

		private void BtnWindowState_Click(object sender, RoutedEventArgs e)
		{
			ApplicationStateSwitched?.Invoke(this, null);
		}

		private void BtnWindowClose_Click(object sender, RoutedEventArgs e)
		{
			ApplicationClosing?.Invoke(this, null);
		}

		private void BtnTest_Click(object sender, RoutedEventArgs e)
		{
			MessageBox.Show("TEST");
		}

		private void BtnUpdate_Click(object sender, RoutedEventArgs e)
		{
			// Running copies of the updater are killed first so the new launch is the only one.
			// The updater is looked up beside the entry assembly, not in WorkDirectory.
			foreach (var item in Process.GetProcessesByName(REG.Settings.UpdateFileName)) {
				item.Kill();
			}

			try {
				Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), REG.Settings.UpdateFileName + ".exe"));
			} catch {
				MessageBox.Show("更新できません。 開発者に連絡してください。");
			}
		}

		private void ImgProfile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Process.Start(new ProcessStartInfo("https://www.threads.net/@" + ThreadsNet.Account.Username) { UseShellExecute = true });
		}

		private void BtnUpdateFriend_Click(object sender, RoutedEventArgs e)
		{
			new Thread(new ThreadStart(async () => {
				if (await ThreadsNet.UpdateProfile()) {
					UpdateAccountInfo();
				} else {
					MessageBox.Show("再ログインするか、別のアカウントを使用してください。");
				}
			})).Start();
		}

		private void BtnLogout_Click(object sender, RoutedEventArgs e)
		{
			// A fresh ThreadsNet has an empty token, so UpdateProfile shows the login button and
			// reloads an empty config before the account picker opens.
			ThreadsNet = new();
			UpdateProfile(ThreadsNet.Account);
			BtnLogin_Click(null, null);
		}

		private void UCAccountSelect_NewAccountSelected(object sender, EventArgs e)
		{
			Dispatcher.Invoke(new Action(() => {
				UCAccountSelect.Visibility = Visibility.Collapsed;
				UCThreadsLogin.InitializeLoginInput();
			}));
		}

		private void UCAccountSelect_AccountSelected(object sender, AccountModel e)
		{
			// Saved credentials are copied from the chosen account into the new ThreadsNet.
			ThreadsNet = new ThreadsNet {
				Account = e,
				Username = e.Username,
				Password = e.Password
			};

			Dispatcher.Invoke(new Action(() => {
				UCAccountSelect.Visibility = Visibility.Collapsed;
			}));

			// The thread only starts the async call; after the first await, the rest continues on
			// a thread-pool thread.
			new Thread(new ThreadStart(async () => {
				if (await ThreadsNet.UpdateProfile()) {
					UpdateAccountInfo();
				} else {
					Dispatcher.Invoke(new Action(() => {
						UCAccountSelect.Visibility = Visibility.Visible;
					}));

					MessageBox.Show("再ログインするか、別のアカウントを使用してください。");
				}
			})).Start();
		}

		private void UCThreadsLogin_AccountInputted(object sender, Dictionary<string, string> e)
		{
			// Both keys must be present; a missing one throws KeyNotFoundException.
			string username = e["username"];
			string password = e["password"];

			new Thread(new ThreadStart(async () => {
				await LoginThreads(username, password);

				// The login input is re-enabled whether the login succeeded or not.
				Dispatcher.Invoke(new Action(() => {
					UCThreadsLogin.UCLoginInput.IsEnabled = true;
				}));
			})).Start();
		}
		#endregion
	}
}
