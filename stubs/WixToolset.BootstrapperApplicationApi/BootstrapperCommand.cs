// Stand-in for WiX's IBootstrapperCommand and the command line as Burn reads it.
using System;
using System.Collections.Generic;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IBootstrapperCommand
    {
        Display Display { get; }

        LaunchAction Action { get; }

        MbaCommand ParseCommandLine();
    }

    /// <summary>What is left of the command line once Burn has taken its own switches and variables.</summary>
    public class MbaCommand
    {
        public MbaCommand(string[] unknownCommandLineArgs)
        {
            UnknownCommandLineArgs = unknownCommandLineArgs;
        }

        public string[] UnknownCommandLineArgs { get; }
    }

    public class BootstrapperCommand : IBootstrapperCommand
    {
        private readonly List<string> _unknownArgs = new List<string>();

        /// <summary>
        /// /quiet or -q: Display.None; /passive: Display.Passive; /uninstall and /repair pick the
        /// action; Name=Value sets an engine variable; anything else is left for the application.
        /// </summary>
        public BootstrapperCommand(string[] args)
        {
            Display = Display.Full;
            Action = LaunchAction.Install;
            foreach (var arg in args)
            {
                var isSwitch = arg.StartsWith("/") || arg.StartsWith("-");
                var name = isSwitch ? arg.Substring(1).ToLowerInvariant() : null;
                var equals = arg.IndexOf('=');
                if (name == "quiet" || name == "q")
                    Display = Display.None;
                else if (name == "passive")
                    Display = Display.Passive;
                else if (name == "uninstall")
                    Action = LaunchAction.Uninstall;
                else if (name == "repair")
                    Action = LaunchAction.Repair;
                else if (!isSwitch && equals > 0)
                    Variables[arg.Substring(0, equals)] = arg.Substring(equals + 1);
                else
                    _unknownArgs.Add(arg);
            }
        }

        public Display Display { get; }

        public LaunchAction Action { get; }

        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();

        public MbaCommand ParseCommandLine() => new MbaCommand(_unknownArgs.ToArray());
    }
}
