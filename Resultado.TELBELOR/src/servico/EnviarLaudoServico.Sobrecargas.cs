using System.Collections.Generic;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {
        /// <summary>
        /// The sends without the shared counter, as a background job calls them: each runs the ref
        /// form with a counter of its own.
        /// </summary>
        public void EnviarLaudos(OsAgrupada item, List<FilaEnvioClickvita> minhaLista, string urlReq, string urlExame, int tempoParaProcessarMinutos, int totalProcessosParalelos)
        {
            int contadorParalelos = 1;
            EnviarLaudos(item, minhaLista, urlReq, urlExame, tempoParaProcessarMinutos, totalProcessosParalelos, ref contadorParalelos);
        }

        public void EnviarLaudosConcatenados(OsAgrupada item, List<FilaEnvioClickvita> minhaLista, string urlReq, string urlExame, string logarDadosClickVita, bool anexaPDF)
        {
            int contadorParalelos = 1;
            EnviarLaudosConcatenados(item, minhaLista, urlReq, urlExame, logarDadosClickVita, ref contadorParalelos, anexaPDF);
        }

        /// <summary>
        /// The reads by a date window: each runs its plain form with the window as the first entry
        /// of datasExecucao.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosDt(string ignorar, string dataCorteIni, string dataCorteFin, string dtViaIni)
        {
            setdatasExecucao(new List<DatasExecucao> { new DatasExecucao { Inicial = dataCorteIni, Final = dataCorteFin } });
            return BuscarLaudos(ignorar);
        }

        public List<FilaEnvioClickvita> BuscarLaudosConcatenarIntegrarDt(string dataCorteIni, string dataCorteFin, string dtViaIni)
        {
            setdatasExecucao(new List<DatasExecucao> { new DatasExecucao { Inicial = dataCorteIni, Final = dataCorteFin } });
            return BuscarLaudosConcatenarIntegrar();
        }

        public List<FilaEnvioClickvita> BuscarLaudosConcatenarDt(string dataCorteIni, string dataCorteFin, string dtViaIni)
        {
            setdatasExecucao(new List<DatasExecucao> { new DatasExecucao { Inicial = dataCorteIni, Final = dataCorteFin } });
            return BuscarLaudosConcatenar();
        }

        public List<FilaEnvioClickvita> BuscarLaudosEnviadosAlteradosDt(string dataCorteIni, string dataCorteFin, string dtViaIni)
        {
            return BuscarLaudosEnviadosAlterados(dataCorteIni);
        }
    }
}
