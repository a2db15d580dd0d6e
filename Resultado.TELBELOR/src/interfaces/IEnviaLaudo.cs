/*
 * Declares operations over FilaEnvioClickvita entries: lookups returning lists of them, send
 * methods taking an OsAgrupada with its list plus urlReq and urlExame, status and job-id updates
 * keyed mostly by osnum and osserie, and raw query or command execution. The interface fixes
 * signatures only, so any call order is left to callers and implementations.
 */
using Resultado.TELBELOR.Entidade;
using System.Collections.Generic;

namespace Resultado.TELBELOR.interfaces
{
    public interface IEnviaLaudo
    {
        List<Entidade.FilaEnvioClickvita> BuscarLaudosResetarArquivosIntegracao(int tempoEmMinutos);
        List<Entidade.FilaEnvioClickvita> BuscarLaudosResetarFilaRcl(int tempoEmMinutos);
        void AtualizaJobIdConc(string osnum, string osserie, string jobId);
        /// <summary>
        /// The ref contadorParalelos lets the implementation write back to the caller's variable;
        /// anexaPDF is true when omitted.
        /// </summary>
        void EnviarLaudosConcatenados(OsAgrupada item, List<FilaEnvioClickvita> minhaLista
                                   , string urlReq, string urlExame, string logarDadosClickVita, ref int contadorParalelos, bool anexaPDF = true);
        void AtualizaStatusFilaConcatenadoEnvio(string osnum, string osserie);
        List<FilaEnvioClickvita> BuscarLaudosConcatenarIntegrar();
        void AtualizaStatusFilaConcatenado(string osnum, string osserie);
        List<FilaEnvioClickvita> BuscarLaudosConcatenar();
        List<FilaEnvioClickvita> BuscarLaudos(string ignorar);
        List<FilaEnvioClickvita> BuscaExamesNaoIntegrados(string dataCorteIni, string dataCorteFin);
        /// <summary>
        /// This overload takes contadorParalelos by ref, so callers must pass an assignable
        /// variable, not a literal.
        /// </summary>
        void EnviarLaudos(OsAgrupada item, List<FilaEnvioClickvita> minhaLista
                                   , string urlReq, string urlExame, int tempoParaProcessarMinutos , int totalProcessosParalelos, ref int contadorParalelos);
        void MontaLaudosSemPDF(OsAgrupada item, List<FilaEnvioClickvita> minhaLista
                                   , string urlReq, string urlExame, int tempoParaProcessarMinutos, int totalProcessosParalelos);
        List<FilaEnvioClickvita> BuscarLaudosEnviadosAlterados(string data);
        List<FilaEnvioClickvita> BuscarLaudosEnviadosAlterados();
        void AtualizaJobId(string osNum, string osSerie, string jobId);
        void AtualizaStatusFila(string osnum, string osserie, string osm_smm_num);
        void AtualizaJobIdEnviados(string id, string jobId);
        /// <summary>
        /// Both return a single DataRow rather than a DataTable.
        /// </summary>
        System.Data.DataRow execConsulta(string query);
        System.Data.DataRow getDrCnvPlano(string plano, string cnv);

        bool GetPendenciaFinanceiraOS(string OsSerie, string OsNum, System.Data.DataRow CnvDataRow);
        bool getPendenciaFinanceiraItensOsItem(System.Data.DataRow CnvDataRow, FilaEnvioClickvita itemExame);
        /// <summary>
        /// Gives back two strings through out parameters; C# requires both to be assigned before a
        /// normal return.
        /// </summary>
        void GetDiligenciamento(string OsSerie, string OsNum, string OsSmmNUm, out string edl_ind_laudo_quarentena, out string edl_ind_bloq_weblaudos);
        System.Data.DataRow GetMedicosEBase64Exame(string OsSerie, string OsNum, string OsSmmNUm);
        void ResetarStatusLaudosComTempoAltoProcessamento(int tempoMinutos);
        void LimparProcessosSemPar();
        void LimparProcessosEmParalelo(int qtdProcessosParalelos);

        void ResetarStatusLaudosComTempoAltoProcessamentoProcessId(int tempoMinutos);
        void InsereArquivosIntegracaoClickVita(OsAgrupada item, List<FilaEnvioClickvita> minhalista);
        void InsereControleStatusClickvita(OsAgrupada item, List<FilaEnvioClickvita> minhaLista);
        /// <summary>
        /// The same getdatasExecucao and setdatasExecucao pair also appears on IInsereLaudoNaFila
        /// and IProcessaLaudo.
        /// </summary>
        List<DatasExecucao> getdatasExecucao();

        void setdatasExecucao(List<DatasExecucao> listadt);
        void execComando(string query);
        /// <summary>
        /// Overload without contadorParalelos; a call with just these six arguments binds here.
        /// </summary>
        void EnviarLaudos(OsAgrupada item, List<FilaEnvioClickvita> minhaLista, string urlReq, string urlExame, int tempoParaProcessarMinutos, int totalProcessosParalelos);
        /// <summary>
        /// Here anexaPDF is required and no counter is passed, so a six-argument call ending in a
        /// bool binds here.
        /// </summary>
        void EnviarLaudosConcatenados(OsAgrupada item, List<FilaEnvioClickvita> minhaLista, string urlReq, string urlExame, string logarDadosClickVita, bool anexaPDF);
        /// <summary>
        /// These Dt variants take dataCorteIni, dataCorteFin and dtViaIni as strings, so any
        /// parsing is the implementation's.
        /// </summary>
        List<FilaEnvioClickvita> BuscarLaudosDt(string ignorar, string dataCorteIni, string dataCorteFin, string dtViaIni);
        List<FilaEnvioClickvita> BuscarLaudosConcatenarIntegrarDt(string dataCorteIni, string dataCorteFin, string dtViaIni);
        List<FilaEnvioClickvita> BuscarLaudosConcatenarDt(string dataCorteIni, string dataCorteFin, string dtViaIni);
        List<FilaEnvioClickvita> BuscarLaudosEnviadosAlteradosDt(string dataCorteIni, string dataCorteFin, string dtViaIni);
    }
}
