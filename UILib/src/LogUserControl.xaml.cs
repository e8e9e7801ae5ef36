/*
 * Keeps a newest-first, capped list of timestamped log lines that any thread can append to. The
 * list is bound to the view only on Loaded. Entries added earlier are kept in the collection and
 * appear once it is bound.
 */
using MDLib;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace UILib
{
    public partial class LogUserControl : UserControl
    {
        private const int MAX_LOG = 2000;
        private ObservableCollection<LogModel> LogsList = new ObservableCollection<LogModel>();
        /// <summary>
        /// Serialises AddLog callers and the clear button around the collection.
        /// </summary>
        private object LogObject = new object();

        public LogUserControl()
        {
            InitializeComponent();
        }

        private void Initialize()
        {
            this.Dispatcher.Invoke(() => {
                LsvLogsList.ItemsSource = LogsList;
            });
        }

        // 添加一条日志
        public void AddLog(string history)
        {
            // The lock is taken on the UI thread, inside Dispatcher.Invoke, so it covers the insert
            // and the trim together and a caller waiting on the UI thread never holds it.
            this.Dispatcher.Invoke(() => {
                lock (LogObject)
                {
                    LogsList.Insert(0, new LogModel() { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Content = history });
                    // Inserting at index 0 puts the newest entry on top. The oldest entries are
                    // trimmed from the end, so the 2001st entry drops the last one and the count
                    // stays at 2000.
                    while (LogsList.Count > MAX_LOG)
                    {
                        LogsList.RemoveAt(LogsList.Count - 1);
                    }
                }
            });
        }

        // 初始化
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize();
        }

        // 清空日志
        private void BtnClearLog_Click(object sender, RoutedEventArgs e)
        {
            lock (LogObject)
            {
                LogsList.Clear();
            }
        }
    }
}
