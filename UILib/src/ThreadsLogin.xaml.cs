/*
 * Shows LoginInput as an overlay over a dimmed background. InitializeLoginInput clears the fields
 * and shows the overlay, Cancel or a click on the background hides it, and the credentials
 * LoginInput reports are raised again as this control's AccountInputted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UILib
{
	public partial class ThreadsLogin : UserControl
	{
		public event EventHandler<Dictionary<string, string>> AccountInputted;

		public ThreadsLogin()
		{
			InitializeComponent();
		}

		public void InitializeLoginInput()
		{
			this.Dispatcher.Invoke(() =>
			{
				UCLoginInput.TbxUsername.Clear();
				UCLoginInput.PwbPassword.Clear();
				UCLoginInput.Visibility = Visibility.Visible;
				this.Visibility = Visibility.Visible;
			});
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			UCLoginInput.BtnCancel.Click += (s, ev) =>
			{
				this.Visibility = Visibility.Collapsed;
			};

			// ユーザー名とパスワードの確認が完了したら、ログイン情報のイベントを発生
			UCLoginInput.AccountInputted += (s, ev) =>
			{
				AccountInputted?.Invoke(this, ev);
			};
		}

		private void GrdBackground_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.Visibility = Visibility.Collapsed;
		}
	}
}
