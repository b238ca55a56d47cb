using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;

namespace ServerChkPrecios
{
    /// <summary>
    /// The Windows service: on start it listens on the configured IP and port through a
    /// ServerTCP, and on stop it stops that server.
    /// </summary>
    public class DalravanServerVerificadorPrecios : ServiceBase
    {
        private ServerTCP _serverTCP;

        public DalravanServerVerificadorPrecios()
        {
            this.ServiceName = "DalravanServerVerificadorPrecios";
        }

        protected override void OnStart(string[] args)
        {
            _serverTCP = new ServerTCP(new TcpListener(IPAddress.Parse(Global.IPServer), Global.Puerto));
            _serverTCP.StartServer();
        }

        protected override void OnStop()
        {
            _serverTCP.stopServer();
        }
    }
}
