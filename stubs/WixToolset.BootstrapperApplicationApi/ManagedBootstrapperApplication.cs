// Stand-in for Burn's managed host: hands the application a stand-in engine and the command line, then
// runs it on an STA thread of its own and waits for it.
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    public static class ManagedBootstrapperApplication
    {
        public static void Run(BootstrapperApplication application)
        {
            Create(application, Environment.GetCommandLineArgs().Skip(1).ToArray());

            Exception? failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    application.RunApplication();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Burn's part before Run: reads the command line, builds the engine with its variables and
        /// calls the application's OnCreate. The registration folder defaults to the engine's own.
        /// </summary>
        public static Engine Create(BootstrapperApplication application, string[] args, string? registrationFolder = null)
        {
            var command = new BootstrapperCommand(args);
            var engine = new Engine(application, command.Variables, registrationFolder);
            application.Create(new CreateEventArgs(engine, command));
            return engine;
        }
    }
}
