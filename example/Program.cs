// Saves two vales, updates one and searches; args[0] is the connection string.
using System.Data.SqlClient;
using Models;
using Repository.SqlServer;

// The connection is opened once and shared by every repository call below, and it is disposed only
// after all four awaits have finished.
using (var lConexion = new SqlConnection(args[0]))
{
    lConexion.Open();
    var lRepositorio = new ValesRepository(lConexion);
    Mostrar(await lRepositorio.InsertUpdate(new { Concepto = "Gasolina", Activo = true }, 1));
    Mostrar(await lRepositorio.InsertUpdate(new { Concepto = "Despensa", Activo = true }, 1));
    // Option 2 changes an existing vale, chosen by the IdVale the entity carries, here 2, and sets
    // it inactive.
    Mostrar(await lRepositorio.InsertUpdate(new { IdVale = 2, Concepto = "Despensa", Activo = false }, 2));
    // Option 1 of Get searches the active vales for the text gasolina.
    Mostrar(await lRepositorio.Get(1, true, "gasolina"));
}

static void Mostrar(ResultadoDto pResultado)
{
    Console.WriteLine($"{pResultado.Success} {pResultado.Data} {pResultado.MessageError}");
}
