/*
 * Name and code strings of a modality, nothing more.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Modality
    {
        public string name { get; set; }
        public string code { get; set; }
    }
}
