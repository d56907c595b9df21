/*
 * Runs SQL Server stored procedures on the connection held in _Context and turns their result rows
 * into ResultadoDto lists. Subclasses must set _Context before any call, since CreateCommand and
 * the Dapper path both use it. Writes send one JSON text plus an option code. Reads send a search
 * text, an option code and an active flag, either through Dapper or through a reader mapped by
 * column position.
 */
using Repository.Interfaces;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using Models;

namespace Repository.SqlServer
{
    public abstract class BaseRepository
    {
        /// <summary>
        /// Shared by every helper here and left null by this class, so a subclass constructor has
        /// to assign it.
        /// </summary>
        protected SqlConnection _Context;
        /// <summary>
        /// Every command names a stored procedure rather than SQL text; pTimeOut is in seconds.
        /// </summary>
        protected SqlCommand CreateCommand(string pQuery, int pTimeOut)
        {
            return new SqlCommand(pQuery, _Context)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = pTimeOut
            };
        }

        /// <summary>
        /// Reads by column position: column 0 must be an int and columns 1 and 2 strings, and a
        /// NULL in either string column makes GetString throw.
        /// </summary>
        protected static ResultadoDto MapToResultadoDto(SqlDataReader reader)
        {
            return new ResultadoDto()
            {
                Success = reader.GetInt32(0),
                Data = reader.GetString(1),
                MessageError = reader.GetString(2)
            };
        }

        /// <summary>
        /// Column 0 may be of any type because it is turned into text, so a numeric code 15 becomes
        /// "15"; column 1 must be a non-NULL string.
        /// </summary>
        protected static BusquedaDto MapToAyudabusquedaDto(SqlDataReader reader)
        {
            return new BusquedaDto()
            {
                Codigo = reader.GetValue(0).ToString()!,
                Nombre = reader.GetString(1)
            };
        }

        protected async Task<IEnumerable<ResultadoDto>> InsertUpdateRepository(string pJson, string pProcedimientoAlmacenado, int pOpciones, int pTimeOut = 120)
        {
            using (var command = CreateCommand(pProcedimientoAlmacenado, pTimeOut))
            {
                command.Parameters.AddWithValue("@pEntidad", pJson);
                command.Parameters.AddWithValue("@pOpciones", pOpciones);

                var lResultados = new List<ResultadoDto>();

                try
                {
                    // ExecuteReaderAsync needs _Context already open; each row read becomes one
                    // ResultadoDto, so a procedure returning no rows yields an empty list.
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            lResultados.Add(MapToResultadoDto(reader));
                        }
                    }
                    return lResultados;
                }
                catch (Exception ex)
                {
                    // Wraps the error in a plain Exception that keeps the message and carries the
                    // original as InnerException.
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        protected async Task<IEnumerable<ResultadoDto>> ConsultasDapper(int pOpciones, bool pActivo, string pBusqueda, string pProcedimientoAlmacenado, int pTimeOut = 120)
        {
            using var command = CreateCommand(pProcedimientoAlmacenado, pTimeOut);//Create command con Dapper no es necesario 

            try
            {
                // Dapper maps result columns to ResultadoDto properties by name, so the
                // procedure's columns must be named Success, Data and MessageError, in any order.
                DynamicParameters lParametros = new DynamicParameters();
                lParametros.Add("@pBusqueda", pBusqueda);
                lParametros.Add("@pOpciones", pOpciones);
                lParametros.Add("@pActivo", pActivo);
                //Sp
                return await _Context.QueryAsync<ResultadoDto>(pProcedimientoAlmacenado, lParametros, commandTimeout: pTimeOut, commandType: CommandType.StoredProcedure).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same parameters as ConsultasDapper, but it reads columns by position through
        /// MapToResultadoDto.
        /// </summary>
        protected async Task<IEnumerable<ResultadoDto>> Consultas(int pOpciones, bool pActivo, string pBusqueda, string pProcedimientoAlmacenado, int pTimeOut = 120)
        {
            using (var command = CreateCommand(pProcedimientoAlmacenado, pTimeOut))
            {
                command.Parameters.AddWithValue("@pBusqueda", pBusqueda);
                command.Parameters.AddWithValue("@pOpciones", pOpciones);
                command.Parameters.AddWithValue("@pActivo", pActivo);

                var lResultados = new List<ResultadoDto>();

                try
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            lResultados.Add(MapToResultadoDto(reader));
                        }
                    }
                    return lResultados;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }
    }
}
