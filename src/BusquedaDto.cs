/*
 * Carries a code and a name, both empty unless set.
 */
namespace Models
{
    public class BusquedaDto
    {
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
    }
}
