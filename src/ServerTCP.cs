using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using SocseLib;
using System.Net;

namespace ServerChkPrecios
{
    /// <summary>
    /// Accepts terminal connections on a listener built elsewhere and hands each one to its own
    /// ClienteTCP thread.
    /// </summary>
    public class ServerTCP
    {
       private  TcpListener _server;
       private bool _stopServer;

       public ServerTCP(TcpListener server) 
        {
            _server = server;
        }

       /// <summary>
       /// Sets the flag that the accept loop checks and stops the listener, so that a thread
       /// blocked in AcceptTcpClient returns, the loop leaves and the port is freed.
       /// </summary>
       public void stopServer()
        {
            _stopServer = true;
            _server.Stop();
        }

        /// <summary>
        /// Checks that the port is free before starting, then runs the accept loop on a separate
        /// thread so the caller returns at once. Any failure is only logged, so the service keeps
        /// running without listening.
        /// </summary>
        public void StartServer()
        {
            try
            {
                if (_server != null)
                {
                    // The port is read back from the endpoint the listener was built with, so the
                    // check below tests the same port that Start will bind.
                    int PortServer = ((System.Net.IPEndPoint)_server.LocalEndpoint).Port;
                    if (PuertoDisponible(PortServer) == false)
                    {
                        throw new Exception("El puerto " + PortServer.ToString() + " no está disponible");
                    }

                    _server.Start();
                    (new Thread(this.ServerThreadStart)).Start();
                }
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("StartServer - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", false);
            }    
        }

        private void ServerThreadStart()
        {
            TcpClient clientSocket = null;
            ClienteTCP nuevoCliente = null;
            // A SocketException from one accept is logged and the loop goes on; any other
            // exception type leaves the loop and ends the thread.
            while (!this._stopServer)
            {
                    try
                    {
                        clientSocket = null;
                        Funciones.GrabaLog("ServerThreadStart - Llegó pedido", Global.CarpetaLog, "SvrChk", "I", false, Global.CantidadDiasLog);
                        clientSocket = this._server.AcceptTcpClient();

                        Funciones.GrabaLog("ServerThreadStart - Acepto cliente", Global.CarpetaLog, "SvrChk", "I", false, Global.CantidadDiasLog);
                        nuevoCliente = new ClienteTCP(clientSocket);
                        Funciones.GrabaLog("ServerThreadStart - Creo nuevo cliente", Global.CarpetaLog, "SvrChk", "I", false, Global.CantidadDiasLog);
                        
                        (new Thread(nuevoCliente.startClient)).Start();
                

                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        Funciones.GrabaLog("ServerThreadStart - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", false);
                    }
                
            }
            Funciones.GrabaLog("ServerThreadStart - Salio del while por _stopServer =false", Global.CarpetaLog, "SvrChk", "E", false);
        }

        /// <summary>
        /// Returns false if any active TCP connection, TCP listener or UDP listener already uses
        /// the port, and also returns false if the system query itself fails.
        /// </summary>
        private bool PuertoDisponible(int port)
        {
            try
            {
                bool isAvailable = true;
                // Evaluate current system tcp connections. This is the same information provided
                // by the netstat command line application, just in .Net strongly-typed object
                // form.  We will look through the list, and if our port we would like to use
                // in our TcpClient is occupied, we will set isAvailable to false.
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                System.Net.NetworkInformation.TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

                foreach (System.Net.NetworkInformation.TcpConnectionInformation tcpi in tcpConnInfoArray)
                {
                    if (tcpi.LocalEndPoint.Port == port)
                    {
                        isAvailable = false;
                        break;
                    }
                }

                // Evaluate the local tcp connection info. Similar concept to above, however this associated
                // with the current machine's network operations (i.e. listeners and local endpoint 
                // communication that can be found on your local machine and not over the network)
                if (isAvailable == true)
                {
                    // Checked after the connection list because a port can be listening with no
                    // connection open yet.
                    IPEndPoint[] localEndPoints = ipGlobalProperties.GetActiveTcpListeners();
                    foreach (IPEndPoint endPoint in localEndPoints)
                    {
                        if (endPoint.Port == port)
                        {
                            isAvailable = false;
                        }
                    }
                }

                // Similar concept to the TCP endpoint evaluation. However, utilizes the UDP protocol.
                if (isAvailable == true)
                {
                    IPEndPoint[] udplocalList = ipGlobalProperties.GetActiveUdpListeners();
                    foreach (IPEndPoint endPoint in udplocalList)
                    {
                        if (endPoint.Port == port)
                        {
                            isAvailable = false;
                        }
                    }
                }

                return isAvailable;
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("ServerTCP - PuertoDisponible -" + ex.Message, Global.CarpetaLog, "SvrChk", "E");
                return false;
            }
        }
    }
}
