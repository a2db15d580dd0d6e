/*
 * Holds two process-wide string values as static properties that any code can read or set.
 */
namespace Resultado.TELBELOR.Service
{
    public static class GlobalService
    {
        public static string ProcessamentoLiberadoGeralaudo{get;set; }
        public static string ProcessamentoLiberadoGeralaudoConcatenacao { get; set; }
    }
}
