/*
 * Groups OsNum and OsSerie with a single RclStat, all as strings.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class OsAgrupada
    {
        public string OsNum { get; set; }
        public string OsSerie { get; set; }
        public string RclStat { get; set; }
    }
}
