using System.ServiceProcess;
using SocseLib;
namespace ServerChkPrecios
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Configuration is loaded before the service is created so the log folder, IP and port
            // are set when anything first logs or listens.
            Global.CargarConfiguracion();
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new DalravanServerVerificadorPrecios() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
