// Stand-in for the maker's SocseLib utility library, which no registry serves: a small working
// replacement written from its callers in ServerChkPrecios, with only the members they call.
using System;
using System.Globalization;
using System.IO;
using System.Security;

namespace SocseLib
{
    public static class Funciones
    {
        private static readonly object _bloqueoLog = new object();

        /// <summary>
        /// The folder of the running program, where the exe and its data files are, without a
        /// trailing separator.
        /// </summary>
        public static string GetAppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, '\\');
        }

        /// <summary>
        /// The integer in the text, or 0 when the text is not one.
        /// </summary>
        public static int CInt(string texto)
        {
            int valor;
            return int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out valor) ? valor : 0;
        }

        /// <summary>
        /// The number in the text, with "." as the decimal point, or 0 when the text is not one.
        /// </summary>
        public static double CDouble(string texto)
        {
            double valor;
            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor) ? valor : 0;
        }

        /// <summary>
        /// Escapes &amp; &lt; &gt; ' and " so that the value can stand inside an XML attribute.
        /// </summary>
        public static string FiltrarXML(string texto)
        {
            return texto == null ? "" : SecurityElement.Escape(texto);
        }

        /// <summary>
        /// Fills campos with the fields of linea and returns how many there are. A separator
        /// inside double quotes does not split, and the quotes stay in the field.
        /// </summary>
        public static int SplitLineSep(string[] campos, string linea, string separador)
        {
            int cantidad = 0;
            bool entreComillas = false;
            int inicio = 0;
            for (int i = 0; i <= linea.Length; i++)
            {
                if (i < linea.Length && linea[i] == '"')
                {
                    entreComillas = !entreComillas;
                }
                else if (i == linea.Length || (!entreComillas && string.CompareOrdinal(linea, i, separador, 0, separador.Length) == 0))
                {
                    campos[cantidad++] = linea.Substring(inicio, i - inicio);
                    inicio = i + separador.Length;
                    i = inicio - 1;
                }
            }
            return cantidad;
        }

        public static void GrabaLog(string mensaje, string carpeta, string prefijo, string tipo, int cantidadDias)
        {
            GrabaLog(mensaje, carpeta, prefijo, tipo, false, cantidadDias);
        }

        /// <summary>
        /// Appends one line (time, tipo, mensaje) to the daily file prefijo + yyyyMMdd + ".log" in
        /// carpeta, and echoes it to the console when consola is true. When a new day's file is
        /// started and cantidadDias is above 0, that prefijo's files older than cantidadDias days
        /// are deleted. Never throws.
        /// </summary>
        public static void GrabaLog(string mensaje, string carpeta, string prefijo, string tipo, bool consola = false, int cantidadDias = 0)
        {
            try
            {
                DateTime ahora = DateTime.Now;
                string linea = ahora.ToString("HH:mm:ss.fff") + " " + tipo + " " + mensaje;
                string archivo = Path.Combine(carpeta, prefijo + ahora.ToString("yyyyMMdd") + ".log");
                lock (_bloqueoLog)
                {
                    if (cantidadDias > 0 && !File.Exists(archivo))
                    {
                        foreach (string viejo in Directory.GetFiles(carpeta, prefijo + "*.log"))
                        {
                            if (File.GetLastWriteTime(viejo) < ahora.AddDays(-cantidadDias))
                            {
                                File.Delete(viejo);
                            }
                        }
                    }
                    File.AppendAllText(archivo, linea + Environment.NewLine);
                }
                if (consola)
                {
                    Console.WriteLine(linea);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
