/*
 * Hosts the survey web view and runs a bound command exactly once. The command gets the bound
 * parameter or, if none is set, the control's MainWebView. The command runs at the later of two
 * moments: when the control loads, or when the command is assigned.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace FlowchartAddIn.Feedback.Appzi.Controls;

public partial class AppziSurveyControl : UserControl
{
    /// <summary>
    /// The change callback lets a command that is bound after the control has loaded still run.
    /// </summary>
    public static readonly DependencyProperty LoadedCommandProperty =
        DependencyProperty.Register(
            nameof(LoadedCommand),
            typeof(ICommand),
            typeof(AppziSurveyControl),
            new PropertyMetadata(null, OnLoadedCommandChanged));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(
            nameof(CommandParameter),
            typeof(object),
            typeof(AppziSurveyControl),
            new PropertyMetadata(null));

    /// <summary>
    /// Set only after the command accepts the parameter; it then blocks later Loaded events and
    /// command changes.
    /// </summary>
    private bool _hasInitialized;

    public AppziSurveyControl()
    {
        InitializeComponent();
    }

    public ICommand? LoadedCommand
    {
        get => (ICommand?)GetValue(LoadedCommandProperty);
        set => SetValue(LoadedCommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    private static void OnLoadedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AppziSurveyControl control)
        {
            control.TryExecuteCommand();
        }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        TryExecuteCommand();
    }

    private void TryExecuteCommand()
    {
        // A command set before loading waits for UserControl_Loaded, and a load with no command
        // waits for the property change.
        if (_hasInitialized || !IsLoaded || LoadedCommand is null)
        {
            return;
        }

        var parameter = CommandParameter ?? MainWebView;
        if (LoadedCommand.CanExecute(parameter))
        {
            // If CanExecute is false the flag stays clear, so the next load or command change
            // tries again.
            _hasInitialized = true;
            LoadedCommand.Execute(parameter);
        }
    }
}
