/*
 * Holds one running service per test class, through xUnit's IClassFixture, and the lookups made
 * against it. ServicioEnMarcha takes a free port, starts the service on it and stops it in Dispose
 * once the class's tests are done. Consultar wraps a code in the terminal's request XML. Pantalla
 * sends any text, parses the XML reply and collects one attribute from every Etiqueta element in
 * document order. ConsultaTests use this to check products read from the text file, unknown codes,
 * requests split across two writes, input that is not XML, and the logo image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ServerChkPrecios.Tests
{
    /// <summary>
    /// One running service for all the lookups, on a port of its own.
    /// </summary>
    public class ServicioEnMarcha : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the port is already chosen
        /// when Iniciar starts the service on it.
        /// </summary>
        public readonly int Puerto = Terminal.PuertoLibre();
        private readonly DalravanServerVerificadorPrecios _servicio;

        public ServicioEnMarcha()
        {
            _servicio = Terminal.Iniciar(Puerto);
        }

        /// <summary>
        /// Asks for the code as a terminal does; see Pantalla.
        /// </summary>
        public List<string> Consultar(string codigo, string atributo = "valor")
        {
            // The code is inserted into the XML as it is. ElLogoLlegaComoImagenEnBase64 passes
            // "imagen" to read picture data instead of label text.
            return Pantalla("<Consulta><Identificacion>" + codigo + "</Identificacion></Consulta>", atributo);
        }

        /// <summary>
        /// Sends the request as it is and gives back one attribute (valor unless another is named)
        /// of each label of the answer's screen, in order.
        /// </summary>
        public List<string> Pantalla(string pedido, string atributo = "valor")
        {
            XmlDocument respuesta = new XmlDocument();
            respuesta.LoadXml(Terminal.Consultar(Puerto, pedido));
            // GetAttribute gives an empty string when a label lacks the attribute, so the list
            // always has one entry per label.
            return respuesta.GetElementsByTagName("Etiqueta").Cast<XmlElement>().Select(e => e.GetAttribute(atributo)).ToList();
        }

        public void Dispose()
        {
            Terminal.Detener(_servicio);
        }
    }

    public class ConsultaTests : IClassFixture<ServicioEnMarcha>
    {
        private readonly ServicioEnMarcha _servicio;

        public ConsultaTests(ServicioEnMarcha servicio)
        {
            _servicio = servicio;
        }

        [Fact]
        public void UnProductoDelArchivoDeTextoLlenaSuPantalla()
        {
            Assert.Equal(new[] { "Aceite de Girasol, 900ml", "$ 250.50", "7790002" }, _servicio.Consultar("7790002"));
        }

        [Fact]
        public void UnCodigoQueNoEstaDaLaPantallaDeError()
        {
            Assert.Equal(new[] { "No se encontraron los datos solicitados." }, _servicio.Consultar("7790999"));
        }

        [Fact]
        public void UnPedidoQueLlegaEnDosPartesSeLeeEntero()
        {
            // The split falls inside the code "7790002", so the product is only found if the
            // service waits for the second part, sent 500 ms later. The raw reply is checked here,
            // and it writes its attributes in single quotes.
            Assert.Contains("valor='Aceite de Girasol, 900ml'", Terminal.Consultar(_servicio.Puerto, "<Consulta><Identificacion>77900", "02</Identificacion></Consulta>"));
        }

        [Fact]
        public void UnPedidoQueNoEsXmlDaFuncionNoDefinida()
        {
            // The request is not XML at all, and the reply is the single "Función no definida"
            // label.
            Assert.Equal(new[] { "Función no definida" }, _servicio.Pantalla("Identificacion 7790002"));
        }

        [Fact]
        public void ElLogoLlegaComoImagenEnBase64()
        {
            // Single throws unless the reply holds exactly one label.
            string imagen = _servicio.Consultar("Logo", "imagen").Single();
            using (Image recibida = Image.FromStream(new MemoryStream(Convert.FromBase64String(imagen))))
            using (Image logo = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logo.jpg")))
            {
                // The image is decoded from Base64 and only its width and height are compared with
                // the local Logo.jpg.
                Assert.Equal(logo.Size, recibida.Size);
            }
        }
    }
}
