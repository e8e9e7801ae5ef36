/*
 * Shows saved accounts in an overlay and reports the user's choice through two events.
 * InitAccountsList fills the bound collection from SQLib.SQL and sends every change through the
 * dispatcher, so it can be called from any thread. Picking a row raises AccountSelected, and the
 * add button raises NewAccountSelected. Both events are raised on new background threads, so
 * handlers must dispatch their own UI work.
 */
using MDLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace UILib
{
    public partial class AccountSelect : UserControl
    {
        /// <summary>
        /// Bound to LsvAccounts on load, and changed only on the UI thread.
        /// </summary>
        private ObservableCollection<AccountModel> AccountsList = new ObservableCollection<AccountModel>();
        public event EventHandler NewAccountSelected;
        public event EventHandler<AccountModel> AccountSelected;

        public AccountSelect()
        {
            InitializeComponent();
        }

        public void InitAccountsList()
        {
            this.Dispatcher.Invoke(() => {
                AccountsList.Clear();
            });

            // 初始化账户列表的视图
            SQLib.SQL.ReadAccountsTable(out List<AccountModel> accounts);
            // With no stored accounts the list stays empty and the add-account flow starts
            // instead. NewAccountSelected then receives null event args.
            if (accounts.Count == 0)
            {
                this.Dispatcher.Invoke(() => {
                    BtnNewAccount_Click(null, null); // 账户为空默认打开添加账户页面
                });
                return;
            }

            this.Dispatcher.Invoke(() => {
                foreach (AccountModel account in accounts)
                {
                    AccountsList.Add(account);
                }
            });
        }

        #region 基础元素事件
        // 初始化
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 初始化界面
            LsvAccounts.ItemsSource = AccountsList;
        }

        // 点击空白区域关闭页面
        private void GrdBackground_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void LsvAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LsvAccounts == null)
                return;
            // SelectedItem is null when the selection is cleared, and no event is raised then.
            AccountModel account = LsvAccounts.SelectedItem as AccountModel;
            if (account != null)
            {
                Thread thread = new Thread(new ThreadStart(() => {
                    AccountSelected?.Invoke(this, account);
                }));
                thread.Start();
            }
        }
#endregion

        #region Content("accountSelect")
        private void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            // Each row's DataContext is its AccountModel, so this is the clicked row's account.
            // The row leaves the view first, and storage is deleted afterwards off the UI thread.
            AccountModel account = (sender as Button).DataContext as AccountModel;

            this.Dispatcher.Invoke(() => {
                AccountsList.Remove(account);
            });
            Thread thread = new Thread(new ThreadStart(() => {
                if (SQLib.SQL.CheckAccountExist(account))
                    SQLib.SQL.DeleteAccount(account);
            }));
            thread.Start();
        }

        private void BtnNewAccount_Click(object sender, RoutedEventArgs e)
        {
            Thread thread = new Thread(new ThreadStart(() => {
                NewAccountSelected?.Invoke(this, e);
            }));
            thread.Start();
        }
        #endregion
    }
}
