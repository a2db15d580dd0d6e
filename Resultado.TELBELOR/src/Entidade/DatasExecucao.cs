/*
 * Nome, Inicial and Final are kept as strings, with Quantidade as the only integer.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class DatasExecucao
    {
        public string Nome { get; set; }
        public string Inicial { get; set; }
        public string Final { get; set; }
        public int Quantidade { get; set; }
    }
}
