/*
 * Runs the application from the notification area: startup builds and shows the main window, and
 * closing that window only hides it, so the process keeps running. The tray icon's left click
 * toggles the window, and its menu either shows the window or exits. Exit asks the main window to
 * stop its engine and save, then disposes the icon and shuts the application down.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;

namespace AudioBridge
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created after the window in OnStartup and disposed by both ExitApp and OnExit; the
        /// null-conditional disposals cover an exit before it exists.
        /// </summary>
        private NotifyIcon trayIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // An exception that reaches no handler on any thread ends in a message box with its
            // full text.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
                System.Windows.MessageBox.Show(args.ExceptionObject.ToString(),
                    "Критическая ошибка", MessageBoxButton.OK, MessageBoxImage.Error);

            // The window is created here, not by StartupUri, so that its Closing handler is
            // attached and closing the window only hides it.
            MainWindow = new MainWindow();
            MainWindow.Closing += MainWindow_Closing;
            MainWindow.Show();

            CreateTrayIcon();
        }

        private void CreateTrayIcon()
        {
            Icon icon = null;
            // The resource name is the assembly's default namespace plus the file name; when it
            // doesn't match, the stream is null and the stock application icon is used.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("AudioBridge.icon.ico"))
            {
                if (stream != null)
                {
                    icon = new Icon(stream);
                }
                else
                {
                    icon = SystemIcons.Application;
                }
            }

            trayIcon = new NotifyIcon
            {
                Icon = icon,
                Text = "AudioBridge",
                Visible = true
            };

            var menu = new ContextMenuStrip();
            var showItem = new ToolStripMenuItem("Show");
            showItem.Click += (s, e) => ShowWindow();
            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => ExitApp();
            menu.Items.Add(showItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);
            trayIcon.ContextMenuStrip = menu;

            trayIcon.MouseClick += (s, e) =>
            {
                // Only the left button toggles; the right button opens the context menu through
                // ContextMenuStrip.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    var win = MainWindow;
                    if (win != null && win.IsVisible)
                        win.Hide();
                    else
                        ShowWindow();
                }
            };
        }

        private void ShowWindow()
        {
            var win = MainWindow;
            if (win != null)
            {
                // Without this, a minimized window would be shown and activated but stay
                // minimized.
                if (win.WindowState == WindowState.Minimized)
                    win.WindowState = WindowState.Normal;
                if (!win.IsVisible)
                    win.Show();
                win.Activate();
                // Setting Topmost and clearing it at once brings the window in front of others
                // without leaving it always on top.
                win.Topmost = true;
                win.Topmost = false;
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var win = sender as Window;
            if (win != null)
            {
                // Cancelling the close keeps the window object alive, so ShowWindow can show it
                // again.
                e.Cancel = true;
                win.Hide();
            }
        }

        private void ExitApp()
        {
            var mw = MainWindow as MainWindow;
            if (mw != null)
            {
                mw.StopEngineAndSave();
            }
            // Disposing the icon before shutdown removes it from the notification area.
            trayIcon?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Covers shutdowns that don't go through the Exit item.
            trayIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
