/*
 * Declares an async search and a generic insert-or-update, each answering with a ResultadoDto.
 */
using Models;

namespace Repository.Interfaces
{
    public interface IValesRepository
    {
        Task<ResultadoDto> Get(int pOpciones, bool pActivo, string pBusqueda);
        Task<ResultadoDto> InsertUpdate<TEntity>(TEntity pEntidad, int pOpciones);
    }
}
