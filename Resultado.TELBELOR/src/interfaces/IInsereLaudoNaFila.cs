/*
 * Declares queue operations: three Reset methods keyed by serie, os and smm strings, bulk and
 * single-item insertion, a processing-status read and write, and the datasExecucao pair.
 */
using Resultado.TELBELOR.Entidade;
using System.Collections.Generic;

namespace Resultado.TELBELOR.interfaces
{
    public interface IInsereLaudoNaFila
    {
        void ResetArquivosIntegracaoClickvita(string serie, string os, string smm);
        void ResetFilaRclClickvita(string serie, string os, string smm);
        void ResetGet(string serie, string os, string smm);
        /// <summary>
        /// Both date bounds and retroativo arrive as strings, leaving parsing to the
        /// implementation.
        /// </summary>
        void InserirNaFila(string dataCorteIni, string dataCorteFin, string retroativo);
        void InserirNaFilaIndividual(Entidade.FilaEnvioClickvita item);
        void Inicializa();
        string consultaProcessamento();
        void AtualizaStatusProcessamento(string status);
        void AtualizarStatusAntesGeraLaudo(List<FilaRCLClickvita> lista);
        List<DatasExecucao> getdatasExecucao();
        void setdatasExecucao(List<DatasExecucao> listadt);
    }
}
