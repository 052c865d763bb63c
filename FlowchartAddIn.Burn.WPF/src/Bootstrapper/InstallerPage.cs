namespace FlowchartAddIn.Burn.WPF.Bootstrapper
{
    /// <summary>The wizard pages; exactly one is visible at a time.</summary>
    public enum InstallerPage
    {
        Welcome,
        Uninstall,
        License,
        PowerPointState,
        Progress,
        Finish,
        Error,
    }
}
