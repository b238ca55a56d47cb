/*
 * Holds process-wide settings used by the server and client code: log folder, listen address, port
 * and log retention days. The defaults stay in effect when a setting is missing or invalid.
 * CargarConfiguracion runs once at startup before the service starts, and reads each appSettings
 * key in its own try, so one bad key leaves the others unaffected.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using SocseLib;

namespace ServerChkPrecios
{
    public static class Global
    {
        /// <summary>
        /// Empty until CargarConfiguracion sets it to the Log folder under the application path.
        /// </summary>
        public static string CarpetaLog = "";
        public static string IPServer = "127.0.0.1";
        public static int Puerto = 5000;
        public static int CantidadDiasLog = 7;
        
        public static void CargarConfiguracion()
        {

            try
            {
                CarpetaLog = Funciones.GetAppPath() + "\\Log";
                if (!System.IO.Directory.Exists(CarpetaLog))
                {
                    try
                    {
                        // A failed create is ignored, and loading goes on.
                        System.IO.Directory.CreateDirectory(CarpetaLog);
                    }
                    catch (Exception )
                    {
                    }              
                }

                try
                {
                    IPServer = ConfigurationManager.AppSettings["IPServer"].ToString();
                }
                catch (Exception)
                {
                    string ip = GetLocalIPAddress();
                    if (ip.Equals("") == false)
                    {
                        IPServer = ip;
                    }
                }
                
                try 
	            	{	        
                        // A missing key keeps 5000 through the empty catch; a value outside 1 to
                        // 65535 is logged and reset to 5000.
                        Puerto = Funciones.CInt(ConfigurationManager.AppSettings["Puerto"].ToString());
                        if (Puerto > 65535 || Puerto <= 0 )
                        {
                            Funciones.GrabaLog("Global - CargarConfiguracion - El puerto es un valor no válido. Se asigna Puerto=5000", CarpetaLog, "SvrChk", "E",false);
                            Puerto = 5000;
                        }
                    
	            }
	            catch (Exception)
	            {		
	            }
                

                try 
	            {	        
		            // Not range-checked; a missing key keeps the default of 7.
		            CantidadDiasLog = Funciones.CInt(ConfigurationManager.AppSettings["CantidadDiasLog"].ToString());
	            }
	            catch (Exception)
	            {		
	            }
                

            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("Global - CargarConfiguracion - " + ex.Message, CarpetaLog, "SvrChk", "E", false);
            }
        }

        private static string GetLocalIPAddress()
        {
            try
            {
                string respuesta = "";
                IPHostEntry host;
                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        respuesta = ip.ToString();
                    }
                }
                return respuesta;
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("Global - GetLocalIPAddress - " + ex.Message, CarpetaLog, "SvrChk", "E", false);
                return "";
            }
        }
    }
}
