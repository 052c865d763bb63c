using System;
using System.IO;

namespace FlowchartAddIn.Burn.WPF
{
    public static class Constants
    {
        /// <summary>The folder the add-in installs to, shown on the Welcome page.</summary>
        public static string InstallPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torsavan Flowchart");

        /// <summary>Where installer analytics events are posted unless the bundle variable AnalyticsEndpoint says otherwise.</summary>
        public const string AnalyticsEndpoint = "https://analytics.torsavan.com/api/installer/events";

        /// <summary>Seconds one analytics request may take, so an offline machine does not hold setup up.</summary>
        public const int AnalyticsTimeoutSeconds = 3;
    }
}
