/*
 * Runs ValesRepository and the inherited Consultas against a ServidorSql started in the same
 * process. xUnit builds a new instance for every test, so each constructor starts a fresh server
 * on port 0, where the system picks a free port, and opens a connection into the inherited
 * _Context. As a result, vales start empty and IdVale numbering restarts at 1 in every test.
 */
using System.Data.SqlClient;
using Newtonsoft.Json;
using Repository.SqlServer;
using Xunit;

namespace Tests
{
    // Each test has its own stand-in server; the class is the subclass that reaches Consultas.
    public class RepositoryTests : BaseRepository
    {
        /// <summary>
        /// IdVale comes last because the server appends it to the parsed JSON after Concepto and
        /// Activo.
        /// </summary>
        const string Gasolina = "{\"Concepto\":\"Gasolina\",\"Activo\":true,\"IdVale\":1}";
        static readonly object ValeGasolina = new { Concepto = "Gasolina", Activo = true };
        readonly ValesRepository _Vales;

        public RepositoryTests()
        {
            _Context = new SqlConnection($"Server=127.0.0.1,{new ServidorSql(0).Puerto};User Id=sa;Password=x");
            _Context.Open();
            _Vales = new ValesRepository(_Context);
        }

        [Fact]
        public async Task InsertUpdateGuardaDosValesYCambiaUno()
        {
            var lPrimero = await _Vales.InsertUpdate(ValeGasolina, 1);
            var lSegundo = await _Vales.InsertUpdate(new { Concepto = "Despensa", Activo = true }, 1);
            // Past 4000 characters the JSON travels as NVARCHAR(MAX), in several packets.
            var lVale = new { IdVale = 2, Concepto = new string('x', 5000), Activo = false };
            var lCambio = await _Vales.InsertUpdate(lVale, 2);

            Assert.Equal(Gasolina, lPrimero.Data);
            Assert.Contains("\"IdVale\":2", lSegundo.Data);
            // Data must equal the entity's own JSON, so the update has to keep property order and
            // all 5000 characters intact through multi-packet requests and replies.
            Assert.Equal((1, JsonConvert.SerializeObject(lVale)), (lCambio.Success, lCambio.Data));
        }

        [Fact]
        public async Task GetBuscaPorTextoYActivo()
        {
            await _Vales.InsertUpdate(ValeGasolina, 1);
            await _Vales.InsertUpdate(new { Concepto = "Despensa", Activo = true }, 1);
            await _Vales.InsertUpdate(new { Concepto = "Gasolina", Activo = false }, 1);

            // The search ignores case, so GASOLINA matches the first vale. The third vale is
            // dropped as inactive, and Despensa lacks the text.
            var lResultado = await _Vales.Get(1, true, "GASOLINA");
            var lDesconocida = await _Vales.Get(9, true, "");

            Assert.Equal((1, $"[{Gasolina}]"), (lResultado.Success, lResultado.Data));
            Assert.Equal(0, lDesconocida.Success);
        }

        [Fact]
        public async Task ConsultasLeePorPosicion()
        {
            await _Vales.InsertUpdate(ValeGasolina, 1);

            var lResultado = Assert.Single(await Consultas(1, true, "", "[coi].[spValesConsultas]", 5));

            Assert.Equal((1, $"[{Gasolina}]", ""), (lResultado.Success, lResultado.Data, lResultado.MessageError));
        }

        [Fact]
        public async Task ProcedimientoDesconocidoLlegaComoSqlException()
        {
            // ThrowsAsync demands exactly Exception, so the SqlException that carries the server's
            // error 2812 is expected as its inner exception.
            var lError = await Assert.ThrowsAsync<Exception>(() => Consultas(1, true, "", "[coi].[spNoExiste]"));

            Assert.Equal(2812, Assert.IsType<SqlException>(lError.InnerException).Number);
        }
    }
}
