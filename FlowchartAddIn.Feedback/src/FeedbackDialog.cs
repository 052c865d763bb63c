/*
 * Opens the feedback window modally. A new messenger and Controller build the window, an optional
 * native owner handle is attached, and ShowDialog blocks until the window closes.
 */
using System;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.Messaging;

namespace FlowchartAddIn.Feedback;

public static class FeedbackDialog
{
    public static void Show(IntPtr ownerHandle = default)
    {
        var messenger = new WeakReferenceMessenger();
        var controller = new Controller();
        var mainWindow = controller.Build(messenger);
        
        if (ownerHandle != IntPtr.Zero)
            new WindowInteropHelper(mainWindow) {Owner = ownerHandle};

        mainWindow.ShowDialog();
    }
}
