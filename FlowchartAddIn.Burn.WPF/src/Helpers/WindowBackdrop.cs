using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FlowchartAddIn.Burn.WPF.Helpers
{
    /// <summary>Asks Windows for a system backdrop on a window; where Windows has none, nothing happens.</summary>
    public static class WindowBackdrop
    {
        public enum BackdropType
        {
            Mica = 2,
        }

        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Apply(Window window, BackdropType type)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            var value = (int)type;
            try
            {
                // Windows before 11 22H2 answers with an error HRESULT, which leaves the window as it is.
                DwmSetWindowAttribute(handle, DWMWA_SYSTEMBACKDROP_TYPE, ref value, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
