/*
 * Collects a username and password and hands both to subscribers of AccountInputted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace UILib
{
    public partial class LoginInput : UserControl
    {
        public event EventHandler<Dictionary<string, string>> AccountInputted;

        public LoginInput()
        {
            InitializeComponent();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string username = TbxUsername.Text;
            string password = PwbPassword.Password;
            // Nothing happens unless both fields are non-empty.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                // The control stays disabled after a submit, since nothing in this class enables
                // it again.
                this.Dispatcher.Invoke(() => {
                    this.IsEnabled = false;
                });
                // Handlers run synchronously on the UI thread and read the values under the keys
                // "username" and "password".
                AccountInputted?.Invoke(this, 
                    new Dictionary<string, string>() { { "username", username }, { "password", password } });
            }
        }
    }
}
