/*
 * Drives the service the way its host and a terminal would. Iniciar loads the configuration,
 * overrides the port, and calls the non-public OnStart through reflection. Detener calls OnStop
 * the same way. Consultar connects over TCP, writes the request in parts and reads until the
 * service closes the connection. Global is static and every Iniciar rewrites Global.Puerto, which
 * is why the assembly attribute below runs the tests one at a time. ServicioTests start and stop
 * their own instances to check the log and that stopping releases the port.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerChkPrecios.Tests
{
    /// <summary>
    /// Starts the service as mono-service does (Global.CargarConfiguracion, then OnStart) and talks
    /// to it over TCP on 127.0.0.1 as a terminal would.
    /// </summary>
    internal static class Terminal
    {
        /// <summary>
        /// A port that the system has just handed out as free, so that a run does not meet the
        /// connections of an earlier run still waiting on a fixed port.
        /// </summary>
        public static int PuertoLibre()
        {
            // Port 0 lets the system pick a port. The listener is stopped at once, so the port is
            // known to be free only at that moment.
            TcpListener prueba = new TcpListener(IPAddress.Loopback, 0);
            prueba.Start();
            int puerto = ((IPEndPoint)prueba.LocalEndpoint).Port;
            prueba.Stop();
            return puerto;
        }

        public static DalravanServerVerificadorPrecios Iniciar(int puerto)
        {
            Global.CargarConfiguracion();
            // This is set after CargarConfiguracion, so OnStart sees the port chosen by the test
            // whatever the configuration holds.
            Global.Puerto = puerto;
            DalravanServerVerificadorPrecios servicio = new DalravanServerVerificadorPrecios();
            // The empty string array is wrapped in an object array, so it reaches OnStart as its
            // one argument rather than as the argument list.
            Invocar(servicio, "OnStart", new object[] { new string[0] });
            return servicio;
        }

        public static void Detener(DalravanServerVerificadorPrecios servicio)
        {
            Invocar(servicio, "OnStop", new object[0]);
        }

        private static void Invocar(DalravanServerVerificadorPrecios servicio, string metodo, object[] argumentos)
        {
            // GetMethod returns null when no non-public instance method has that name. Exceptions
            // thrown inside the method arrive wrapped in TargetInvocationException.
            typeof(DalravanServerVerificadorPrecios).GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(servicio, argumentos);
        }

        /// <summary>
        /// Sends the request's parts half a second apart, as separate network segments.
        /// </summary>
        public static string Consultar(int puerto, params string[] partes)
        {
            using (TcpClient cliente = new TcpClient("127.0.0.1", puerto))
            {
                // If no data arrives within 10000 ms, the read at the end fails instead of waiting
                // forever.
                cliente.ReceiveTimeout = 10000;
                NetworkStream stream = cliente.GetStream();
                for (int n = 0; n < partes.Length; n++)
                {
                    if (n > 0)
                    {
                        // No pause comes before the first part. With three parts, the sends take
                        // about 1000 ms in all.
                        Thread.Sleep(500);
                    }
                    byte[] envio = Encoding.UTF8.GetBytes(partes[n]);
                    stream.Write(envio, 0, envio.Length);
                }
                // ReadToEnd returns only when the service closes its side, so every call depends
                // on the service closing the connection after answering.
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }

    public class ServicioTests
    {
        [Fact]
        public void ElServicioIniciadoAtiendeUnPedidoYLoRegistra()
        {
            int puerto = Terminal.PuertoLibre();
            DalravanServerVerificadorPrecios servicio = Terminal.Iniciar(puerto);
            try
            {
                // Checks that the loaded configuration makes the service report loopback as its
                // address.
                Assert.Equal("127.0.0.1", Global.IPServer);
                string pedido = "<Consulta><Identificacion>000</Identificacion></Consulta>";
                XmlDocument respuesta = new XmlDocument();
                respuesta.LoadXml(Terminal.Consultar(puerto, pedido));
                Assert.Equal("RespuestaConsulta", respuesta.DocumentElement.Name);
                // The log name is built from today's date as yyyyMMdd, for example
                // SvrChk20240115.log, inside the configured log folder.
                string log = Path.Combine(Global.CarpetaLog, "SvrChk" + System.DateTime.Now.ToString("yyyyMMdd") + ".log");
                Assert.Contains(pedido, File.ReadAllText(log));
            }
            finally
            {
                Terminal.Detener(servicio);
            }
        }

        [Fact]
        public void ElServicioDetenidoLiberaElPuertoYVuelveAIniciar()
        {
            int puerto = Terminal.PuertoLibre();
            Terminal.Detener(Terminal.Iniciar(puerto));
            // Once stopped, the connection must be refused. Starting again on the same port then
            // proves that OnStop released it.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", puerto));
            DalravanServerVerificadorPrecios servicio = Terminal.Iniciar(puerto);
            try
            {
                Assert.Contains("<RespuestaConsulta>", Terminal.Consultar(puerto, "<Consulta><Identificacion>000</Identificacion></Consulta>"));
            }
            finally
            {
                Terminal.Detener(servicio);
            }
        }
    }
}
