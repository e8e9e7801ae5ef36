/*
 * Drives the signed-in account section: it shows the current account's profile, logs in through
 * ThreadsNet, saves the account and loads that account's post settings, schedules and posts into
 * UCPost. ThreadsNet.Account is the shared state. Whenever it changes, UpdateProfile redraws the
 * header and then UpdateConfigByAccount reloads everything UCPost shows. Database work runs on new
 * threads, while every control change goes through Dispatcher.Invoke, so these methods can be
 * called from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CFLib;
using Drawing = System.Drawing;
using MDLib;
using Newtonsoft.Json.Linq;
using SQLib;
using THRLib;
using UTLib;

namespace UILib
{
    public partial class BaseFrame : UserControl
    {
		public event EventHandler ApplicationShutdown;
		public event EventHandler ApplicationClosing;
		public event EventHandler ApplicationDragMove;
		public event EventHandler<WindowState> ApplicationStateChanged;
		public event EventHandler ApplicationStateSwitched;
		public Mutex Mutex;

		/// <summary>
		/// Empty account used only to draw the logged-out header at startup; every later lookup
		/// uses ThreadsNet.Account.
		/// </summary>
		private AccountModel Account = new AccountModel();
		private ThreadsNet ThreadsNet = new ThreadsNet();

		private void InitAccount()
		{
			UpdateProfile(Account);

			UCAccountSelect.NewAccountSelected += UCAccountSelect_NewAccountSelected;
			UCAccountSelect.AccountSelected += UCAccountSelect_AccountSelected;
			UCThreadsLogin.AccountInputted += UCThreadsLogin_AccountInputted;
		}

		private void UpdateProfile(AccountModel account)
		{
			Dispatcher.Invoke(new Action(() => {
				// An empty Token means logged out, so only the login button shows; any token shows
				// the profile grid instead.
				BtnLogin.Visibility = string.IsNullOrEmpty(account.Token) ? Visibility.Visible : Visibility.Collapsed;
				GrdProfile.Visibility = string.IsNullOrEmpty(account.Token) ? Visibility.Collapsed : Visibility.Visible;

				if (!string.IsNullOrEmpty(account.Token)) {
					// Empty parts are dropped from the join, so an empty FullName with Username
					// "abc" gives "@abc".
					TbxUsername.Text = string.Join(" | ", new List<string> { account.FullName, "@" + account.Username }.Where(i => !string.IsNullOrEmpty(i)));
					TbxFollowersCount.Text = account.FollowersCount.ToString();
					TbxFollowingCount.Text = account.FollowingCount.ToString();

					if (!string.IsNullOrEmpty(account.ProfilePicture)) {
						BitmapImage bitmapImage = new BitmapImage();
						bitmapImage.BeginInit();
						// UriKind.Absolute makes a relative picture path throw here instead of
						// loading.
						bitmapImage.UriSource = new Uri(account.ProfilePicture, UriKind.Absolute);
						bitmapImage.EndInit();
						ImgProfile.Source = bitmapImage;
					} else {
						// An account with no picture clears the one shown before.
						ImgProfile.Source = null;
					}
				}
			}));

			// Config loading reads ThreadsNet.Account, not the account argument, so callers set
			// ThreadsNet before calling.
			UpdateConfigByAccount();
		}

		private void UpdateAccountByRunning()
		{
			UpdateProfileEnabled(!UCPost.IsRunning);
		}

		private void UpdateProfileEnabled(bool isEnabled)
		{
			Dispatcher.Invoke(new Action(() => {
				GrdAccount.IsEnabled = isEnabled;
			}));
		}

		private async Task LoginThreads(string username, string password)
		{
			ThreadsNet.Username = username;
			ThreadsNet.Password = password;
			// On failure the login panel stays open and neither the profile nor the database
			// changes.
			if (!await ThreadsNet.Login()) {
				MessageBox.Show("エラーが発生しました。", REG.Settings.AppDisplay);
				return;
			}

			UpdateAccountInfo();

			Dispatcher.Invoke(new Action(() => {
				UCThreadsLogin.Visibility = Visibility.Collapsed;
			}));
		}

		#region Profile
		private void UpdateAccountInfo()
		{
			UpdateProfile(ThreadsNet.Account);

			new Thread(new ThreadStart(() => {
				// Upsert keyed on the account, so picking the same account again updates its row
				// instead of adding one.
				if (SQL.CheckAccountExist(ThreadsNet.Account)) {
					SQL.UpdateAccount(ThreadsNet.Account);
				} else {
					SQL.InsertAccount(ThreadsNet.Account);
				}
			})).Start();
		}
		#endregion

		#region Config
		private void UpdateConfigByAccount()
		{
			new Thread(new ThreadStart(() => {
				// A missing saved config falls back to default settings, so UCPost.Config is never
				// left null by this load.
				UCPost.Config = SQL.GetPostConfig(ThreadsNet.Account) ?? new PostConfigModel();

				List<ScheduleModel> schedules = new();
				List<PostModel> posts = new();

				SQL.ReadSchedulesTable(ref schedules, ThreadsNet.Account);
				SQL.ReadPostsTable(ref posts, ThreadsNet.Account);

				UCPost.UpdateConfig(!string.IsNullOrEmpty(ThreadsNet.Account.Token));

				Dispatcher.Invoke(new Action(() => {
					UCPost.SchedulesList.Clear();
					// Schedules are shown sorted by time and posts in database order. Index is
					// rebuilt 1-based from the list count, so the third item added gets 3.
					foreach (var item in schedules.OrderBy(s => s.Time)) {
						item.Index = UCPost.SchedulesList.Count + 1;
						UCPost.SchedulesList.Add(item);
					}

					UCPost.PostsList.Clear();
					foreach (var item in posts) {
						item.Index = UCPost.PostsList.Count + 1;
						UCPost.PostsList.Add(item);
					}
				}));
			})).Start();
		}
		#endregion
	}
}
