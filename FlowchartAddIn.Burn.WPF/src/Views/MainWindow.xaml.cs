/*
 * Code-behind for the setup window. It applies the theme and a Mica backdrop, loads the EULA into
 * the rich text box once the window has loaded, and turns a user close into the view model's
 * cancel-and-shutdown path. Closing goes through only after the dispatcher has begun shutting
 * down.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using FlowchartAddIn.Burn.WPF.Helpers;
using FlowchartAddIn.Burn.WPF.ViewModels;

namespace FlowchartAddIn.Burn.WPF.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            ThemeHelper.ApplyTheme(Resources);
            SourceInitialized += MainWindow_SourceInitialized;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // SourceInitialized is raised once the window's native handle exists, which applying
            // the backdrop needs.
            WindowBackdrop.Apply(this, WindowBackdrop.BackdropType.Mica);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ThemeHelper.RegisterWindowForThemeUpdates(this);
            LoadLicenseRtf();
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (DataContext is not ApplicationViewModel vm)
            {
                return;
            }

            vm.TryRequestUserCancelAndShutdown("WindowCloseButton");
            // The close is cancelled whenever a view model is present; the window goes away only
            // after dispatcher shutdown has started, which the first check lets through.
            e.Cancel = true;
        }

        private void LoadLicenseRtf()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream("FlowchartAddIn.Burn.WPF.Resources.Eula.rtf");
                if (stream != null)
                {
                    // Selecting everything first makes Load replace the whole document; a missing
                    // resource or a load error leaves the box unchanged.
                    LicenseRtfBox.SelectAll();
                    LicenseRtfBox.Selection.Load(stream, DataFormats.Rtf);
                }
            }
            catch
            {
            }
        }
    }
}
