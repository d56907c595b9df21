/*
 * Calls the Vales stored procedures through the base helpers and returns only the first result row
 * of each call.
 */
using Models;
using Newtonsoft.Json;
using Repository.Interfaces;
using System.Data.SqlClient;

namespace Repository.SqlServer
{
    public class ValesRepository : BaseRepository, IValesRepository
    {
        public ValesRepository(SqlConnection context)
        {
            _Context = context;
        }

        public async Task<ResultadoDto> Get(int pOpciones, bool pActivo, string pBusqueda)
        {
            try
            {
                // First throws when the procedure returns no rows, and that error is wrapped again
                // like any other failure.
                return (await ConsultasDapper(pOpciones, pActivo, pBusqueda, "[coi].[spValesConsultas]")).First();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<ResultadoDto> InsertUpdate<TEntity>(TEntity pEntidad, int pOpciones)
        {
            try
            {
                // The entity reaches the procedure as Newtonsoft JSON text in @pEntidad, with a
                // 30-second timeout instead of the default 120.
                var lEntidad = JsonConvert.SerializeObject(pEntidad);

                return (await InsertUpdateRepository(lEntidad,"[coi].[spValesInsertUpdate]",pOpciones,30)).First();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
