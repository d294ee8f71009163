using System.ServiceProcess;

namespace WindowsService3
{
    static class Program
    {
        /// <summary>
        /// Entry point: the service host (the Windows service manager, or mono-service) runs the
        /// service through it.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new WindowsService3() });
        }
    }
}
