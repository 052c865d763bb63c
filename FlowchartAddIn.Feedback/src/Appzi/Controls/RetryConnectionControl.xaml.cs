/*
 * Retry panel that exposes a command and its parameter as dependency properties, so both can be
 * set by binding. The class holds no retry logic of its own. Acting on the values is left to
 * whatever reads them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FlowchartAddIn.Feedback.Appzi.Controls;

public partial class RetryConnectionControl : UserControl
{
    /// <summary>
    /// Registered with a null default and no change callback, so assigning it runs nothing in this
    /// class.
    /// </summary>
    public static readonly DependencyProperty RetryButtonCommandProperty =
        DependencyProperty.Register(
            nameof(RetryButtonCommand),
            typeof(ICommand),
            typeof(RetryConnectionControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty RetryButtonCommandParameterProperty =
        DependencyProperty.Register(
            nameof(RetryButtonCommandParameter),
            typeof(object), // CommandParameter is of 'object' type.
            typeof(RetryConnectionControl),
            new PropertyMetadata(null));

    public RetryConnectionControl()
    {
        InitializeComponent();
    }

    public ICommand RetryButtonCommand
    {
        set { SetValue(RetryButtonCommandProperty, value); }
        // Returns null when no command is bound, even though the property type is not nullable.
        get { return (ICommand)GetValue(RetryButtonCommandProperty); }
    }    
    
    public object RetryButtonCommandParameter
    {
        set { SetValue(RetryButtonCommandParameterProperty, value); }
        get { return GetValue(RetryButtonCommandParameterProperty); }
    }
}
