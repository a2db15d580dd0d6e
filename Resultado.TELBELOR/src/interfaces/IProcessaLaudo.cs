/*
 * Declares laudo-generation operations over FilaRCLClickvita items: fetching them, generating for
 * a list or one item, recording a job id, and variants bounded by a parallel-process total and a
 * time in minutes.
 */
using Resultado.TELBELOR.Entidade;
using System.Collections.Generic;

namespace Resultado.TELBELOR.interfaces
{
    public interface IProcessaLaudo
    {
        /// <summary>
        /// Unlike the other single-item generators, this one takes a FilaEnvioClickvita rather than
        /// a FilaRCLClickvita.
        /// </summary>
        string GeraLaudoIndividualQtdProcessosConcatenados(FilaEnvioClickvita item, int totalProcessosParalelos, int tempoParaProcessarMinutos);
        /// <summary>
        /// Query1 serviço para retornar arquivos rcl para serem processados
        /// </summary>
        List<FilaRCLClickvita> BuscarRCLS();
        List<FilaRCLClickvita> BuscarRCLSDt(string dataCorteIni, string dataCorteFin, string dtViaIni);
        void GeraLaudos(List<FilaRCLClickvita> minhaLista);
        string GeraLaudoIndividual(Entidade.FilaRCLClickvita item);
        /// <summary>
        /// The GeraLaudoIndividual overloads differ only by the totalProcessosParalelos argument.
        /// </summary>
        string GeraLaudoIndividual(Entidade.FilaRCLClickvita item , int totalProcessosParalelos);
        void AtualizaJobId(Entidade.FilaRCLClickvita item,string jobId);
        int GetTotalProcess();
        string GeraLaudoIndividualQtdProcessos(FilaRCLClickvita item, int totalProcessosParalelos, int tempoParaProcessarMinutos);
        void ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew(string processoNome, int tempoMinutos);
        List<DatasExecucao> getdatasExecucao();
        void setdatasExecucao(List<DatasExecucao> listadt);
        /// <summary>
        /// Returns void, so the ref paralelos argument is the only value it can hand back to the
        /// caller.
        /// </summary>
        void GeraLaudoIndividualConcatenadoJuntar(FilaEnvioClickvita itemOs, int totalProcessosParalelos, int tempoParaProcessarMinutos,ref int paralelos);
    }
}
