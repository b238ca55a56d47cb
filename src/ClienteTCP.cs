/*
 * Serves one accepted TCP connection: startClient reads a request until it loads as XML,
 * ObtenerRespuesta turns it into a reply layout, and the reply is sent back as UTF-8 before the
 * socket is closed. ObtenerTipoFuncion maps the Identificacion code to a function name and stores
 * the normalized code in _codigo, which ObtenerCamposConsulta later binds into its query, so
 * classification has to run first. The function name picks files beside the executable: a .xml
 * layout and, for layouts with %VALORn% placeholders, a .ODBC source and a .sql query, or
 * Productos.csv when the source is TEXTO. A failure at any step becomes an error layout from
 * LeerArchivoError.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using SocseLib;
using System.Xml;
using System.Collections;
using System.IO;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;

namespace ServerChkPrecios
{
    public class ClienteTCP
    {
        /// <summary>
        /// Owned by this instance and closed in startClient's finally, so each ClienteTCP answers
        /// one request and is then done.
        /// </summary>
        private TcpClient clientSocket;
        /// <summary>
        /// Normalized code set by ObtenerTipoFuncion and read by ObtenerCamposConsulta as the query
        /// value; it stays empty for "Logo", and it is kept per instance, so concurrent connections
        /// don't share it.
        /// </summary>
        private string _codigo = "";
        /// <summary>
        /// How long startClient waits for the rest of a request that is not whole XML yet, in
        /// microseconds.
        /// </summary>
        private const int EsperaMicrosegundos = 2000000;

        public ClienteTCP(TcpClient clt)
        {
            clientSocket = clt;
        }

        /// <summary>
        /// Reads in chunks of 10 bytes until the request is whole: while DataAvailable is true, and
        /// while it is not whole XML yet, for as long as more bytes arrive within
        /// EsperaMicrosegundos. The decoder keeps a multibyte UTF-8 character split across two
        /// chunks for the next one.
        /// </summary>
        public void startClient()
        {
            try
            {
                Byte[] bytes = new Byte[10];
                Char[] caracteres = new Char[bytes.Length];
                Decoder decodificador = System.Text.Encoding.UTF8.GetDecoder();
                String m = null;
                NetworkStream stream = clientSocket.GetStream();
                m = "";
                Funciones.GrabaLog("SatrtClient - Datos disponibles =" + stream.DataAvailable, Global.CarpetaLog, "SvrChk", "I", false, Global.CantidadDiasLog);
                int i;
                // Suppose a request arrives in two packets. After the first read, DataAvailable
                // may be false and the text may not parse yet, so Poll waits up to two seconds for
                // the rest. Poll also reports readable when the peer closes; Read then returns 0
                // and the loop ends. Once the text parses and no bytes are buffered, the loop
                // stops without waiting.
                do
                {
                    i = stream.Read(bytes, 0, bytes.Length);
                    m += new String(caracteres, 0, decodificador.GetChars(bytes, 0, i, caracteres, 0));
                }
                while (stream.DataAvailable || (i > 0 && !MensajeCompleto(m) && clientSocket.Client.Poll(EsperaMicrosegundos, SelectMode.SelectRead)));
                Funciones.GrabaLog("ClienteTCP - Recibí - |" + m + "|", Global.CarpetaLog, "SvrChk", "I", false, Global.CantidadDiasLog);
                // ObtenerRespuesta catches its own errors and returns an error layout, so a reply
                // is written for any request that was read, even an empty or malformed one.
                m = ObtenerRespuesta(m);
                byte[] envio = System.Text.Encoding.UTF8.GetBytes(m);
                stream.Write(envio, 0, envio.Length);
                Funciones.GrabaLog("ClienteTCP - Respondí - |" + m + "|", Global.CarpetaLog, "SvrChk", "I", false, Global.CantidadDiasLog);
                stream.Close();
           
            }
            catch (Exception ex)
            {
                // A failure while reading or writing is only logged; the client gets no reply, and
                // the socket is still closed in finally.
                Funciones.GrabaLog("ClienteTCP - startClient - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", false, Global.CantidadDiasLog);
            }
            finally
            {
                clientSocket.Close();
            }
        }

        /// <summary>
        /// True once the text read so far loads as an XML document.
        /// </summary>
        private static bool MensajeCompleto(string mensaje)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading never fetches external DTDs or entities that the text
                // refers to.
                doc.XmlResolver = null;
                // Partial text such as "<Consulta><Identi" throws XmlException and yields false,
                // which keeps startClient polling; an empty string also yields false.
                doc.LoadXml(mensaje);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a fixed sample layout with TipoFuncion 2, five labels (two of them image-only)
        /// and TiempoExposicion 5; it reads no request data.
        /// </summary>
        private string ObtenerRespuesta_()
        {
            string respuesta = "";
            try
            {
                respuesta = "<RespuestaConsulta>";
                respuesta += "<TipoFuncion>2</TipoFuncion>";
                respuesta += "  <Etiquetas>";
                respuesta += "     <Etiqueta valor='' x='100' y='0' ancho='600' alto='100' fuente='' colorLetra='0' colorFondo='0' alineacionHorizontal='0' imagen='logo2.jpg' />";
                respuesta += "     <Etiqueta valor='Arroz Gallo' x='300' y='50' ancho='300' alto='300' fuente='Arial;0;30' colorLetra='50000' colorFondo='16776960' alineacionHorizontal='0' imagen='' />";
                respuesta += "     <Etiqueta valor='$ 100.01' x='200' y='250' ancho='500' alto='100' fuente='Times New Roman;0;36' colorLetra='16744512' colorFondo='0' alineacionHorizontal='0' imagen='' />";
                respuesta += "     <Etiqueta valor='779000000001' x='300' y='320' ancho='300' alto='150' fuente='Tahoma;1;80;' colorLetra='16766720' colorFondo='0' alineacionHorizontal='0' imagen='' />";
                respuesta += "     <Etiqueta valor='' x='600' y='450' ancho='200' alto='100' fuente='' colorLetra='0' colorFondo='0' alineacionHorizontal='0' imagen='logo.jpg' />";
                respuesta += "  </Etiquetas>";
                respuesta += "  <TiempoExposicion>5</TiempoExposicion>";
                respuesta += "</RespuestaConsulta>";

                return respuesta;
            }
            catch (Exception)
            {
                return respuesta;
            }

        }
   

        /// <summary>
        /// Classifies the code, loads the layout, then fills placeholders. Any exception along the
        /// way ends in the catch and becomes the error layout carrying the exception message. That
        /// includes the exceptions raised here for an unknown code, a blank layout or no data.
        /// </summary>
        private string ObtenerRespuesta(string mensaje)
        {
            try
            {
                String respuesta = "";
               
                Funciones.GrabaLog("Llego mensaje\r" + mensaje, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);

                // Must run before ObtenerCamposConsulta, because it sets the _codigo value that
                // the query uses.
                string nombreFuncion = ObtenerTipoFuncion(mensaje);
               
                Funciones.GrabaLog("Tipo mensaje=" + nombreFuncion, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
 
                // Empty means the request had no Identificacion element, didn't load, or had a
                // code that matches none of the length rules.
                if (nombreFuncion.Equals(""))
                {
                    throw new Exception ("Función no definida");
                }

                switch (nombreFuncion)
                {
 
                    case "ConsultaClienteAvance":
                        break;
                    default:
                        break;
                }
                // A missing layout file comes back as the Error.xml text rather than as empty, so
                // the check below only catches a layout file that exists but is empty.
                string cfgRespuesta = ObtenerConfigRespuesta(nombreFuncion);
                
                Funciones.GrabaLog("cfgRespuesta=" + cfgRespuesta, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);

                if (cfgRespuesta.Equals(""))
                {
                    throw new Exception("Error de configuracion de función '" + nombreFuncion + "'");
                }

                // %VALOR is checked first, so a layout holding both kinds of placeholder gets its
                // data filled and its %IMAGEN text left as it is.
                respuesta = cfgRespuesta;

                //Reemplazar campos por datos obtenidos         
                if (respuesta.Contains("%VALOR"))
                {
                   ArrayList lstCampos = ObtenerCamposConsulta(nombreFuncion);

                    // ObtenerCamposConsulta logs and swallows its own errors, so a missing .ODBC
                    // or .sql file, a failed connection or an unknown product all surface here as
                    // an empty list.
                    if (lstCampos.Count == 0)
                    {
                        throw new Exception("No se encontraron los datos solicitados.");
                    }

                    int i = 0;
                    int ID = 0;
                    String marcador = "";
                    String strValue = "";
                    // Fields map by position: for [code, description, price], %VALOR1% gets the
                    // code, %VALOR2% the description and %VALOR3% the price. Rows are flattened,
                    // so with three columns the second row starts at %VALOR4%. The closing % keeps
                    // %VALOR1% from matching inside %VALOR10%, and placeholders with no field stay
                    // in the text.
                    for (; i < lstCampos.Count; i++)
                    {
                        ID = i + 1;
                        marcador = "%VALOR" + ID + "%";
                        strValue = Funciones.FiltrarXML(lstCampos[i].ToString());
                        respuesta = respuesta.Replace(marcador, strValue);
                    }
                }
                else if (respuesta.Contains("%IMAGEN"))
                {
                    // The logo path is fixed to Logo.jpg in the application folder. If the file is
                    // missing, FromFile throws and the request gets the error layout. If
                    // ObtenerImagen fails, %IMAGEN is replaced with an empty string. Every %IMAGEN
                    // occurrence gets the same base64 text.
                    using (Image image = Image.FromFile(System.IO.Path.Combine(Funciones.GetAppPath(), "Logo.jpg")))
                    {
                        string strImage = ObtenerImagen(image, ImageFormat.Jpeg);
                        respuesta = respuesta.Replace("%IMAGEN", strImage);
                    }
                }   
               
                return respuesta;
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("ClienteTCP - ObtenerRespuesta - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", false, Global.CantidadDiasLog);
                // The exception message becomes the text shown in the error layout.
                return LeerArchivoError(ex.Message);
            }
        }

        /// <summary>
        /// Rules are tried in order and the first match wins: "Logo" alone; 8 characters with * or
        /// % at index 2 (for example "AB*12345" becomes _codigo "AB%12345"); 13 characters starting
        /// with 9998; exactly 19 characters; then any other length from 7 to 13. So a 13-character
        /// code starting with 9998, or an 8-character code with % at index 2, never reaches
        /// ConsultaProducto.
        /// </summary>
        private string ObtenerTipoFuncion(string mensaje)
        {
            string codigo = "";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {      
 
                doc.LoadXml(mensaje);
             
                XmlNodeList nodos = doc.GetElementsByTagName("Identificacion");
                // Only the first Identificacion element counts. With none, the indexer gives null,
                // InnerText throws, and the catch returns empty.
                codigo = nodos[0].InnerText;
                Funciones.GrabaLog("codigo=" + codigo, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                if (codigo.Equals("Logo"))
                {
                    return "Logo";
                }
                else if (codigo.Length == 8 & (codigo.Substring(2,1)=="%" ||codigo.Substring(2,1) =="*" )) 
                {
                    _codigo = codigo.Replace("*", "%");
                    return "ConsultaClienteBelvaTro";
                }
                else if (codigo.Length == 13 & codigo.Substring(0, 4) == "9998") 
                {
                    _codigo = codigo;
                    return "ConsultaClienteAvance";
                }
                else if (codigo.Length == 19 )
                {
                    // Takes the eight characters from index 11: "1234567890100001234" gives
                    // "00001234", which Funciones.CInt converts and ToString formats again.
                    _codigo = Funciones.CInt(codigo.Substring(11)).ToString();
                    return "ConsultaClienteLannevo";
                }
                else if (codigo.Length >= 7 && codigo.Length <=13)
                {

                    _codigo = codigo;
                    return "ConsultaProducto";
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("ObtenerTipoFuncion - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", Global.CantidadDiasLog);
                return "";
            }
        }

        /// <summary>
        /// The layout is the file named after the function; when that file is missing, Error.xml is
        /// used, with its %ERROR% placeholder filled with the configuration error.
        /// </summary>
        private string ObtenerConfigRespuesta(string nombreFuncion)
        {
            // Returns the layout file text, or the Error.xml text when the layout file is missing;
            // a missing Error.xml throws out of here to ObtenerRespuesta's catch.
            string respuesta = "";
            // For "ConsultaProducto" this names ConsultaProducto.xml in the application base
            // directory.
            string nombreArchivo = AppDomain.CurrentDomain.BaseDirectory + "\\" + nombreFuncion +  ".xml";
            if (System.IO.File.Exists(nombreArchivo))
            {
                StreamReader sr = new StreamReader(nombreArchivo);
                respuesta = sr.ReadToEnd();
                sr.Close();
            }
            else
            {
                Funciones.GrabaLog("ObtenerTipoFuncion - No se encontró el archivo = " + nombreArchivo, Global.CarpetaLog, "SvrChk", "E", Global.CantidadDiasLog);
                //leer archivo Error.xml
                string nombreArchivoError = AppDomain.CurrentDomain.BaseDirectory + "\\Error.xml";
                StreamReader sr = new StreamReader(nombreArchivoError);
                respuesta = sr.ReadToEnd();
                sr.Close();
                respuesta = respuesta.Replace("%ERROR%", Funciones.FiltrarXML("Error de configuracion de función '" + nombreFuncion + "'"));
            }
            

            return respuesta;
        }

        /// <summary>
        /// Returns every column of every row as strings, in row order. On any error it logs and
        /// returns what was collected so far, which may be empty or only some of the rows.
        /// </summary>
        private ArrayList ObtenerCamposConsulta(string nombreFuncion)
        {
            ArrayList lstCampos = new ArrayList();
            try
            {
                String odbc ="";
                String SQL ="";
                String separador = ",";

                string nombreArchivo = AppDomain.CurrentDomain.BaseDirectory + "\\" + nombreFuncion + ".ODBC";
                StreamReader sr;
                if (System.IO.File.Exists(nombreArchivo))
                {
                    sr = new StreamReader(nombreArchivo);
                    odbc = sr.ReadToEnd();
                    sr.Close();
                }
                else
                {
                    throw new Exception("No existe el archivo " + nombreArchivo);
                }

                nombreArchivo = AppDomain.CurrentDomain.BaseDirectory + "\\" + nombreFuncion + ".sql";           
                if (System.IO.File.Exists(nombreArchivo))
                {
                    StreamReader sr2 = new StreamReader(nombreArchivo);
                    SQL=sr2.ReadToEnd();
                    sr2.Close();
                }
                else
                {
                    throw new Exception("No existe el archivo " + nombreArchivo);
                }

                // Both files must exist and be non-empty even when the source is TEXTO, where the
                // SQL is never run.
                if (odbc.Equals(""))
                {
                    throw new Exception("Configuracion de nombre de ODBC Incorrecto");
                }

                if (SQL.Equals(""))
                {
                    throw new Exception("Configuracion de consulta Incorrecta");
                }

                // Counts %CODIGO% occurrences from the drop in length: a query holding it twice
                // shrinks by 16 characters, and 16 / 8 gives 2 parameters.
                int cantidadParametros = (SQL.Length - SQL.Replace("%CODIGO%", "").Length) / "%CODIGO%".Length;
                // The quoted form is replaced first, so '%CODIGO%' becomes a bare ? marker rather
                // than the string literal '?'.
                SQL = SQL.Replace("'%CODIGO%'", "?").Replace("%CODIGO%", "?");

                // The whole .ODBC text is compared, so it must be exactly TEXTO in any case, with
                // no trailing newline or spaces. Any other text is used as the connection string.
                if (odbc.ToUpper().Equals("TEXTO"))
                {
                    Funciones.GrabaLog("ObtenerCamposConsulta - Busca en archivo de texto", Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                    lstCampos = BuscarEnArchivoTexto(separador, _codigo);
                }
                else
                {
                    using (OdbcConnection cnn = new OdbcConnection())
                    {
                        cnn.ConnectionString = odbc;
                        Funciones.GrabaLog("ObtenerCamposConsulta - Abre conexión ODBC", Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                        cnn.Open();
                        OdbcCommand cmd = new OdbcCommand(SQL, cnn);
                        // ODBC binds ? markers by position, so the parameter names don't matter;
                        // each marker gets the same _codigo.
                        for (int p = 0; p < cantidadParametros; p++)
                        {
                            cmd.Parameters.AddWithValue("@codigo" + p, _codigo);
                        }
                        using (OdbcDataReader dr = cmd.ExecuteReader())
                        {
                            // Columns are appended without row boundaries, which is why the
                            // %VALORn% numbering runs on across rows.
                            while (dr.Read())
                            {
                                int i = 0;
                                for (; i < dr.FieldCount; i++)
                                {
                                    lstCampos.Add(dr[i].ToString());
                                }
                            }
                            dr.Close();
                        }
                        cnn.Close();
                    }
                }

                return lstCampos;
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("ObtenerCamposConsulta - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", Global.CantidadDiasLog);
                return lstCampos;
            }
         }

        /// <summary>
        /// The built-in layout is made first so that it is returned when Error.xml can't be read.
        /// Otherwise the Error.xml text replaces it, with %ERROR% filled in. If that file has no
        /// %ERROR%, the message does not appear in the reply.
        /// </summary>
        private string LeerArchivoError(string mensajeError)
        {
            Funciones.GrabaLog("LeerArchivoError - mensajeError="+mensajeError, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
            string respuesta = "<RespuestaConsulta>";
            respuesta += "  <Etiquetas>";
            respuesta += "    <Etiqueta valor='" + Funciones.FiltrarXML(mensajeError) + "' x='0' y='250' ancho='800' alto='100' fuente='Arial;1;36' colorLetra='50000' colorFondo='16776960' alineacionHorizontal='0' imagen='' />";
            respuesta += "  </Etiquetas>";
            respuesta += "  <TiempoExposicion>5</TiempoExposicion>";
            respuesta += "</RespuestaConsulta>";

            try
            {
                //leer archivo Error.xml
                string nombreArchivoError = AppDomain.CurrentDomain.BaseDirectory + "\\Error.xml";
                StreamReader sr = new StreamReader(nombreArchivoError);
                respuesta = sr.ReadToEnd();
                sr.Close();
                respuesta = respuesta.Replace("%ERROR%", Funciones.FiltrarXML(mensajeError));
                Funciones.GrabaLog("LeerArchivoError - respuesta=" + respuesta, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                return respuesta;
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("LeerArchivoError - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", Global.CantidadDiasLog);
                return respuesta;
            }
        }

        /// <summary>
        /// Scans Productos.csv line by line for the first line of exactly three fields whose first
        /// field equals the code, ignoring case. A match returns the code as written in the file,
        /// the description with one surrounding quote stripped from each side, and the price as
        /// "0.00". No match, a missing file or any error gives an empty list.
        /// </summary>
        private ArrayList BuscarEnArchivoTexto(string separador, string codigo)
        {
            ArrayList lstCampos = new ArrayList();
 
            try
            {
                String nombreArchivoPL = Funciones.GetAppPath() + "\\Productos.csv";
                //abre archivo de productos (Formato CODIGO + DESCRIPCION_PROD + PRECIO)
                if (System.IO.File.Exists(nombreArchivoPL))
                {
                    Int32 cantidadCampos = 0;
                    String[] arrayDatos = new String[255];

                    Boolean encontroPrecio = false;
                    String lineaArchivo = "";
                    System.IO.StreamReader archivo = new System.IO.StreamReader(nombreArchivoPL, System.Text.Encoding.UTF8);

                    Funciones.GrabaLog("LeerEnArchivoTexto - Comenzó busqueda del codigo '" + codigo + "' ...", Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                    lineaArchivo = archivo.ReadLine();
                    while (lineaArchivo != null)
                    {

                        cantidadCampos = Funciones.SplitLineSep(arrayDatos, lineaArchivo, separador);
                        // Lines with any other field count are logged and skipped without stopping
                        // the scan.
                        if (cantidadCampos != 3)
                        {
                            //No cuenta con 3 campos
                            Funciones.GrabaLog("LeerEnArchivoTexto - Se encontro un registro que no contine 3 campos." + lineaArchivo, Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                        }
                        else
                        {
                            if (arrayDatos[0].ToLower() == codigo.ToLower())
                            {
                                encontroPrecio = true;
                                // The break keeps arrayDatos holding the matching line; reading on
                                // would overwrite it with the next line's fields.
                                break;
                            }
                        }
                        lineaArchivo = archivo.ReadLine();
                    }
                    archivo.Close();

                    if (encontroPrecio)
                    {                     
                        double precio;
                        lstCampos.Add(arrayDatos[0]);
                        // Strips one leading and one trailing quote, so "\"Arroz Gallo\"" becomes
                        // "Arroz Gallo"; the length checks leave a lone quote character as it is.
                        if (arrayDatos[1].StartsWith("\"") && arrayDatos[1].Length > 1)
                        {
                            arrayDatos[1] = arrayDatos[1].Substring(1);
                        }
                        if (arrayDatos[1].EndsWith("\"") && arrayDatos[1].Length > 1)
                        {
                            arrayDatos[1] = arrayDatos[1].Substring(0, arrayDatos[1].Length - 1);
                        }
                        lstCampos.Add(arrayDatos[1]);
                        precio = Funciones.CDouble(arrayDatos[2]);
                        // Formats with two decimals in the current culture, so 100.1 becomes
                        // 100.10 with that culture's decimal separator.
                        lstCampos.Add(precio.ToString("0.00"));
                        Funciones.GrabaLog("LeerEnArchivoTexto - descripcion '" + arrayDatos[1] + "'", Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                        Funciones.GrabaLog("LeerEnArchivoTexto - Finalizó busqueda del codigo '" + codigo + "'", Global.CarpetaLog, "SvrChk", "I", Global.CantidadDiasLog);
                    }
                }
                else
                {
                    throw new Exception( "NO existe el archivo" + nombreArchivoPL);
                }
               
                return lstCampos;
         
            }
            catch (Exception ex)
            {
                Funciones.GrabaLog("LeerEnArchivoTexto - " + ex.Message, Global.CarpetaLog, "SvrChk", "E", Global.CantidadDiasLog);
                return new ArrayList();
            }
        }

        /// <summary>
        /// Encodes the image in the given format into memory and returns the bytes as base64; any
        /// failure returns an empty string.
        /// </summary>
        private string ObtenerImagen(Image imagen, ImageFormat format)
        {
            string devolver = "";
            try
            {
               
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    imagen.Save(memoryStream, format);
                    Byte[] imageBytes = memoryStream.ToArray();
                    devolver = Convert.ToBase64String(imageBytes);
                }
                return devolver;
            }
            catch (Exception)
            {
                return "";
            }
        }

    }
}
