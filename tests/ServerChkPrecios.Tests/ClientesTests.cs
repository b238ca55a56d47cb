/*
 * Tests the customer lookups against the database that the service reads through ODBC. xUnit
 * builds a new instance for every test, so the constructor runs before each one. It reads the
 * connection string from the file copied next to the test binaries and replaces the test customers
 * with three fixed rows, one per program. The tests then ask the shared running service for each
 * card and check the labels of the screen it returns.
 */
using System;
using System.Data.Odbc;
using System.IO;
using Xunit;

namespace ServerChkPrecios.Tests
{
    /// <summary>
    /// The customer lookups through ODBC, on rows that the tests put into the database through
    /// the connection string that the service ships.
    /// </summary>
    public class ClientesTests : IClassFixture<ServicioEnMarcha>
    {
        private readonly ServicioEnMarcha _servicio;

        public ClientesTests(ServicioEnMarcha servicio)
        {
            _servicio = servicio;
            string odbc = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConsultaClienteAvance.ODBC"));
            using (OdbcConnection cnn = new OdbcConnection(odbc))
            {
                cnn.Open();
                // The rows from the previous run are removed first, so the insert always starts
                // from the same three customers and the same cards never appear twice.
                new OdbcCommand("DELETE FROM clientes WHERE nombre LIKE 'Prueba %'", cnn).ExecuteNonQuery();
                new OdbcCommand("INSERT INTO clientes (programa, tarjeta, nombre, puntos) VALUES " +
                    "('Avance', '9998000000017', 'Prueba Avance Muñoz', 1500), " +
                    "('Lannevo', '4217', 'Prueba Lannevo', 320), " +
                    "('BelvaTro', '12345678', 'Prueba BelvaTro', 75)", cnn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the Avance code equals its stored card. The Lannevo code is longer than '4217', and
        /// the BelvaTro code has '*' where the card has '3'. So these rows expect the service to
        /// match cards by more than plain equality.
        /// </summary>
        [Theory]
        [InlineData("9998000000017", "Prueba Avance Muñoz", "Puntos: 1500")]
        [InlineData("1234567890100004217", "Prueba Lannevo", "Puntos: 320")]
        [InlineData("12*45678", "Prueba BelvaTro", "Puntos: 75")]
        public void CadaTarjetaDeClienteLlenaSuPantallaDesdeLaBase(string codigo, string nombre, string puntos)
        {
            Assert.Equal(new[] { nombre, puntos }, _servicio.Consultar(codigo));
        }

        [Fact]
        public void UnClienteQueNoEstaDaLaPantallaDeError()
        {
            // This card is not among the inserted rows, so the whole screen is the single error
            // label.
            Assert.Equal(new[] { "No se encontraron los datos solicitados." }, _servicio.Consultar("9998999999999"));
        }
    }
}
