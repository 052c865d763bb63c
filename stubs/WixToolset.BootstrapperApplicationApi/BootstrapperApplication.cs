// Stand-in for WiX's BootstrapperApplication base class: the engine field, OnCreate, Run and the engine
// events that the installer handles. The stand-in engine (Engine) raises the events.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public abstract class BootstrapperApplication
    {
        protected IEngine engine;

        public event EventHandler<DetectBeginEventArgs>? DetectBegin;
        public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
        public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
        public event EventHandler<ProgressEventArgs>? Progress;
        public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

        protected virtual void OnCreate(CreateEventArgs args)
        {
            engine = args.Engine;
        }

        protected abstract void Run();

        internal void Create(CreateEventArgs args) => OnCreate(args);

        internal void RunApplication() => Run();

        /// <summary>
        /// These raisers are internal, non-virtual methods called by the stub Engine; in WiX the On
        /// methods are protected virtual, so a derived application can override them.
        /// </summary>
        internal void OnDetectBegin(DetectBeginEventArgs args) => DetectBegin?.Invoke(this, args);

        internal void OnDetectComplete(DetectCompleteEventArgs args) => DetectComplete?.Invoke(this, args);

        internal void OnPlanComplete(PlanCompleteEventArgs args) => PlanComplete?.Invoke(this, args);

        internal void OnProgress(ProgressEventArgs args) => Progress?.Invoke(this, args);

        internal void OnApplyComplete(ApplyCompleteEventArgs args) => ApplyComplete?.Invoke(this, args);
    }
}
