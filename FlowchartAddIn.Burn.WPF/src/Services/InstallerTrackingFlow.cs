using WixToolset.BootstrapperApplicationApi;

namespace FlowchartAddIn.Burn.WPF.Services
{
    /// <summary>Hands the analytics service what it needs from the bundle, once the telemetry switch is read.</summary>
    public static class InstallerTrackingFlow
    {
        /// <summary>A bundle variable that points analytics elsewhere, for example at this machine.</summary>
        public const string EndpointVariable = "AnalyticsEndpoint";

        public static void Init(IEngine engine)
        {
            if (!InstallerAnalyticsService.IsEnabled)
                return;

            var endpoint = engine.ContainsVariable(EndpointVariable) ? engine.GetVariableString(EndpointVariable) : null;
            InstallerAnalyticsService.Instance.Configure(engine, engine.GetVariableString("WixBundleVersion"), endpoint);
        }
    }
}
