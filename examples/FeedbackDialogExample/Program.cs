using System;
using FlowchartAddIn.Feedback;

namespace FeedbackDialogExample;

public static class Program
{
    /// <summary>Opens the feedback dialog with no owner window and returns when it closes.</summary>
    [STAThread]
    public static void Main()
    {
        FeedbackDialog.Show();
    }
}
