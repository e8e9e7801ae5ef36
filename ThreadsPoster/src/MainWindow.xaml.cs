/*
 * The host window of BaseFrame: it answers the frame's window events and hands it the window's
 * state and keys.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace ThreadsPoster
{
    public partial class MainWindow : Window
    {
        // The size the screen is laid out for; a larger or smaller window scales it.
        private const double DesignWidth = 1100, DesignHeight = 720;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UCBaseFrame.ApplicationShutdown += (s, ev) => Application.Current.Shutdown();
            // Can come from a timer thread.
            UCBaseFrame.ApplicationClosing += (s, ev) => Dispatcher.Invoke(Close);
            UCBaseFrame.ApplicationDragMove += (s, ev) => DragMove();
            UCBaseFrame.ApplicationStateChanged += (s, state) => WindowState = state;
            UCBaseFrame.ApplicationStateSwitched += (s, ev) =>
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

            string workDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            UCBaseFrame.Initialize(workDirectory, Assembly.GetEntryAssembly().GetName().Version.ToString(3));
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            UCBaseFrame.UpdateWindowState(WindowState);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double scale = Math.Min(ActualWidth / DesignWidth, ActualHeight / DesignHeight);
            UCBaseFrame.UpdateScale(scale, scale);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            UCBaseFrame.BaseFrame_PreviewKeyDown(sender, e);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            UCBaseFrame.Close();
        }
    }
}
