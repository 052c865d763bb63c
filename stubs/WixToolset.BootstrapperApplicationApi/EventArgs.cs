// Stand-in for the event arguments of WiX's WixToolset.BootstrapperApplicationApi: only the members the installer reads.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public class CreateEventArgs : EventArgs
    {
        public CreateEventArgs(IEngine engine, IBootstrapperCommand command)
        {
            Engine = engine;
            Command = command;
        }

        public IEngine Engine { get; }
        public IBootstrapperCommand Command { get; }
    }

    /// <summary>Base of the events that end an engine step with an HRESULT.</summary>
    public abstract class StatusEventArgs : EventArgs
    {
        protected StatusEventArgs(int status)
        {
            Status = status;
        }

        public int Status { get; }
    }

    public class DetectBeginEventArgs : EventArgs
    {
        public DetectBeginEventArgs(bool installed)
        {
            Installed = installed;
        }

        /// <summary>Whether the bundle is registered as installed on this machine.</summary>
        public bool Installed { get; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs
    {
        public DetectCompleteEventArgs(int status) : base(status) { }
    }

    public class PlanCompleteEventArgs : StatusEventArgs
    {
        public PlanCompleteEventArgs(int status) : base(status) { }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int overallPercentage)
        {
            OverallPercentage = overallPercentage;
        }

        public int OverallPercentage { get; }
    }

    public class ApplyCompleteEventArgs : StatusEventArgs
    {
        public ApplyCompleteEventArgs(int status) : base(status) { }
    }
}
