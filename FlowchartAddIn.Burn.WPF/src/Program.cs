/*
 * Entry point that runs the bootstrapper application; an exception escaping it is shown in a
 * message box and gives exit code -1, otherwise the process returns 0.
 */
using System;
using FlowchartAddIn.Burn.WPF;
using WixToolset.BootstrapperApplicationApi;
using MessageBox = System.Windows.MessageBox;

namespace FlowchartAddIn.Burn.WPF
{

    class Program
    {
        static int Main()
        {
            try
            {
                ManagedBootstrapperApplication.Run(new FlowchartBootstrapper());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
                return -1;
            }
            return 0;
        }
    }
}
