/*
 * Main window whose code-behind only loads its markup.
 */
using System.Windows;
using FlowchartAddIn.Feedback.Appzi.Common;

namespace FlowchartAddIn.Feedback;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
