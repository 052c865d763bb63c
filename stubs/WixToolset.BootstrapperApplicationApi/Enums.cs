// Stand-in for the enums of WiX's WixToolset.BootstrapperApplicationApi: only the members the installer uses.
namespace WixToolset.BootstrapperApplicationApi
{
    public enum Display
    {
        Unknown,
        Embedded,
        None,
        Passive,
        Full,
    }

    public enum LaunchAction
    {
        Unknown,
        Uninstall,
        Install,
        Repair,
    }

    public enum LogLevel
    {
        Standard,
        Verbose,
        Error,
    }
}
