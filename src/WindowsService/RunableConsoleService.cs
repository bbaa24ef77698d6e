using System;
using System.ComponentModel.Composition;
using Intel.SBA.Common.Contracts;

namespace Intel.SBA.WindowsService
{
    // This class is used when we run in a console environment,
    // all we have to do is start our service host!
    [Export("RunableConsoleService", typeof(RunableConsoleService))]
    internal class RunableConsoleService : IRunable
    {
        [Import]
        public IServiceHost ServiceHost { get; set; }

        /// <summary>
        /// Blocks on a key press, so the pieces keep running until a key is pressed in the console.
        /// </summary>
        public void Run()
        {
            Console.WriteLine("Loading Services...");
            Console.WriteLine("Starting Services...");

            this.ServiceHost.Start();

            Console.WriteLine("Press a Key to Stop Services");
            Console.ReadKey();

            Console.WriteLine("Stopping Services...");
            this.ServiceHost.Stop();

            Console.WriteLine("Shutdown Complete");
        }
    }
}
