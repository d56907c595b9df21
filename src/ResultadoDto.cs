/*
 * Holds an int status plus data and error strings, both defaulting to empty.
 */
namespace Models
{
    public class ResultadoDto
    {
        public int Success { get; set; }
        public string Data { get; set; } = "";
        public string MessageError { get; set; } = "";
    }
}
