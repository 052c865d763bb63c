// Stand-in for WiX's IEngine: the calls the installer makes on the Burn engine.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IEngine
    {
        void Detect();

        void Plan(LaunchAction action);

        void Apply(IntPtr hwndParent);

        void Quit(int exitCode);

        void Log(LogLevel level, string message);

        bool ContainsVariable(string name);

        string GetVariableString(string name);
    }
}
