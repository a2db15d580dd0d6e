/*
 * Manages the generator processes named geralaudo and geralaudoConcatenar against their queue
 * tables, and stages exams for integration. Each queue row is tied to its process by the
 * processo_id column. The process methods kill processes that run too long, that exceed a parallel
 * cap, or whose row is missing or PROCESSADO, and they reset rows to PENDENTE when their process
 * is gone. BuscaExamesNaoIntegrados builds FilaEnvioClickvita entries that
 * InsereArquivosIntegracaoClickVita then writes to arquivos_integracao_clickvita, one OS group per
 * call. All database work goes through connections from _iconexaoDB.
 */
using PxLibrary.Dados;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {
        /// <summary>
        /// Kills generator processes whose queue entry (status EM_PROCESSAMENTO or ERRO) was
        /// inserted more than tempoMinutos ago; a stored id that is no running geralaudo, or no
        /// number, kills nothing. The queue status is not changed here. Example: with
        /// tempoMinutos 30, an entry inserted at 10:00 has its process killed on any run after
        /// 10:30.
        /// </summary>
        public void ResetarStatusLaudosComTempoAltoProcessamento(int tempoMinutos)
        {
            Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamento");
            Smart smart = _iconexaoDB.getInstacia();
            string query = "select id, dthr_insert, processo_id from fila_rcl_clickvita where status_fila in ('EM_PROCESSAMENTO', 'ERRO')";
            DataSet idsLaudos = execConsultaDados(query, smart);
            string id_fila = "";
            if (idsLaudos != null)
            {
                // A date parse exception on a row propagates out of the loop after the finally
                // logs, so the remaining rows are not checked.
                foreach (DataRow linha in idsLaudos.Tables[0].Rows)
                {
                    try
                    {
                        // The value is parsed, formatted as year-first text and parsed again at
                        // the check below, so only the parse of the stored value decides whether
                        // the row fails.
                        string insert = DateTime.Parse(linha["dthr_insert"].ToString()).ToString("yyyy/MM/dd HH:mm:ss");
                        id_fila = linha["id"].ToString();
                        // The conditions short-circuit in order. A non-numeric processo_id stops
                        // at TryParse, an entry still inside its time window never lists
                        // processes, and a process id that is no longer a running geralaudo is
                        // skipped.
                        if (int.TryParse(linha["processo_id"].ToString(), out int id_processo) && DateTime.Parse(insert).AddMinutes(tempoMinutos) < DateTime.Now
                            && Process.GetProcessesByName("geralaudo").Any(p => p.Id == id_processo))
                        {
                            Process.Start("taskkill", "/F /PID " + id_processo);
                        }
                    }
                    finally
                    {
                        // The finally runs for every row, whether or not a process was killed.
                        Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamento: Erro ao finalizar processo: " + id_fila + " alto tempo de processamento.");
                    }
                }
            }
        }

        /// <summary>
        /// Works from the running processes instead of the queue. Any geralaudo or
        /// geralaudoConcatenar process running longer than tempoMinutos has its rows reset to
        /// PENDENTE and is then killed. Afterwards, concatenation rows left EM_PROCESSAMENTO
        /// without a live process are reset. Example: with tempoMinutos 15 the limit is 900
        /// seconds, so a process started 16 minutes ago (960 seconds) is reset and killed.
        /// </summary>
        public void ResetarStatusLaudosComTempoAltoProcessamentoProcessId(int tempoMinutos)
        {
            Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamentoProcessId");
            Console.WriteLine("ResetarStatusLaudosComTempoAltoProcessamentoProcessId");

            Smart smart = _iconexaoDB.getInstacia();

            // Holds a snapshot taken once, so processes started during the loop are not seen until
            // the next call.
            Process[] localByName = Process.GetProcessesByName("geralaudo");
                        int _processoId = 0;
            string tempoProcessamento=string.Empty;
            foreach (Process process in localByName)
            {
                try
                {
                    _processoId = process.Id;
                    tempoProcessamento =string.Empty;
                    // A null start time skips the process entirely, leaving both its rows and the
                    // process untouched.
                    var startTime = Constantes.DataInicioProcesso(process.Id);
                    if(startTime!=null)
                    {
                        // The elapsed time is measured in seconds against tempoMinutos * 60, so
                        // fractions of a minute count.
                        if ((DateTime.Now.Subtract((DateTime)startTime).TotalSeconds) > (tempoMinutos * 60))
                        {
                            tempoProcessamento = (DateTime.Now.Subtract((DateTime)startTime).TotalSeconds).ToString();
                            // The rows are reset before the kill and matched by process id. Rows
                            // already PROCESSADO keep their status.
                            smart.Execute(string.Format("UPDATE fila_rcl_clickvita SET STATUS_FILA ='PENDENTE' WHERE processo_id = '{0}' and STATUS_FILA <> 'PROCESSADO'", process.Id));
                            Process.Start("taskkill", "/F /PID " + _processoId);
                            Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamentoProcessId: Finalizado o ProcessId: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                            Console.WriteLine("ResetarStatusLaudosComTempoAltoProcessamentoProcessId: Finalizado o ProcessId: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                        }
                    }
                }
                finally
                {
                    // This finally runs for every process in the snapshot. tempoProcessamento is
                    // empty unless the limit was exceeded.
                    Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamentoProcessId: Erro ao finalizar processo: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                    Console.WriteLine("ResetarStatusLaudosComTempoAltoProcessamentoProcessId: Erro ao finalizar processo: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                }
            }

            // Same pass for concatenation processes. Their rows live in arq_intconc_clickvita and
            // only EM_PROCESSAMENTO rows are reset.
            localByName = Process.GetProcessesByName("geralaudoConcatenar");
            _processoId = 0;
            tempoProcessamento = string.Empty;
            foreach (Process process in localByName)
            {
                try
                {
                    _processoId = process.Id;
                    tempoProcessamento = string.Empty;
                    var startTime = Constantes.DataInicioProcesso(process.Id);
                    if (startTime != null)
                    {
                        if ((DateTime.Now.Subtract((DateTime)startTime).TotalSeconds) > (tempoMinutos * 60))
                        {
                            tempoProcessamento = (DateTime.Now.Subtract((DateTime)startTime).TotalSeconds).ToString();
                            smart.Execute(string.Format("UPDATE arq_intconc_clickvita SET STATUS ='PENDENTE' WHERE processo_id = '{0}' and STATUS = 'EM_PROCESSAMENTO'", process.Id));
                            Process.Start("taskkill", "/F /PID " + _processoId);
                            Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamentoProcessIdConc: Finalizado o ProcessId: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                            Console.WriteLine("ResetarStatusLaudosComTempoAltoProcessamentoProcessIdConc: Finalizado o ProcessId: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                        }
                    }
                }
                finally
                {
                    Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamentoProcessIdConc: Erro ao finalizar processo: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                    Console.WriteLine("ResetarStatusLaudosComTempoAltoProcessamentoProcessIdConc: Erro ao finalizar processo: " + _processoId + " estava processando a " + tempoProcessamento + " segundos.");
                }
            }

            // This step catches rows whose process ended without updating the table. It uses the
            // row's own id, not the process id, when resetting.
            string query = "select id, os_serie, os_num, os_smm_nums, processo_id from arq_intconc_clickvita where status = 'EM_PROCESSAMENTO'";
            DataSet idsConcat = execConsultaDados(query, smart);
            if (idsConcat != null)
            {
                foreach (DataRow linha in idsConcat.Tables[0].Rows)
                {
                    try
                    {
                        // int.Parse throws on a blank or non-numeric processo_id, and
                        // GetProcessById throws when no process has that id. Both cases reach the
                        // catch below and reset the row. A live process with that id keeps the
                        // row, whatever the process is named.
                        var processo = Process.GetProcessById(int.Parse(linha["processo_id"].ToString()));
                        if (processo==null)
                        {
                            smart.Execute("UPDATE arq_intconc_clickvita SET STATUS ='PENDENTE' WHERE id ='" + linha["id"].ToString() + "' and status = 'EM_PROCESSAMENTO'");
                        }
                    }
                    catch(Exception) //erro de nao ter o processo rodando, reseta o registro
                    {
                        smart.Execute("UPDATE arq_intconc_clickvita SET STATUS ='PENDENTE' WHERE id ='" + linha["id"].ToString() + "' and status = 'EM_PROCESSAMENTO'");
                    }
                    finally
                    {
                        // Written for every row, including rows whose process is still alive.
                        Constantes.WriteLineLog("ResetarStatusLaudosComTempoAltoProcessamentoProcessIdConc_sem_ref: Finalizado o ProcessId: " + linha["id"].ToString() + " estava processando registro apenas no banco de dados.");
                        Console.WriteLine("ResetarStatusLaudosComTempoAltoProcessamentoProcessIdConc_sem_ref: Finalizado o ProcessId: " + linha["id"].ToString() + " estava processando registro apenas no banco de dados.");
                    }
                }
            }



        }

        /// <summary>
        /// Kills each running geralaudo process that has no queue row with its process id, or whose
        /// row is already PROCESSADO. Processes with rows in any other status are left running. No
        /// queue row is changed here.
        /// </summary>
        public void LimparProcessosSemPar()
        {
            Constantes.WriteLineLog("LimparProcessosSemPar");
            Process[] localByName = Process.GetProcessesByName("geralaudo");
            foreach (Process process in localByName)
            {
                int id_processo = process.Id;
                string query = "select id, status_fila, processo_id from fila_rcl_clickvita where processo_id ='" + process.Id.ToString() + "'";
                DataRow idLaudos = execConsulta(query);
                // A null result is treated as no queue entry for this process.
                if (idLaudos == null)
                {
                    try
                    {
                        Process.Start("taskkill", "/F /PID " + id_processo);
                    }
                    finally
                    {
                        Constantes.WriteLineLog("LimparProcessosSemPar: Erro ao finalizar processo: " + id_processo + " alto tempo de processamento.");
                    }
                }
                else
                {
                    // The comparison is exact and case-sensitive, so a status with different
                    // casing or padding is not treated as finished.
                    if (idLaudos["status_fila"].ToString().Equals("PROCESSADO"))
                    {
                        try
                        {
                            Process.Start("taskkill", "/F /PID " + id_processo);
                        }
                        finally
                        {
                            Constantes.WriteLineLog("LimparProcessosSemPar: Erro ao finalizar processo: " + id_processo + " alto tempo de processamento.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets EM_PROCESSAMENTO queue rows whose processo_id matches no running geralaudo
        /// process, so their work can be taken up again. Rows already PROCESSADO are excluded by
        /// the update itself.
        /// </summary>
        public void LimparProcessosProcessandoSemParNaMemoria()
        {
            Constantes.WriteLineLog("LimparProcessosProcessandoSemParNaMemoria");
            Smart smart = _iconexaoDB.getInstacia();
            string query = "select id, processo_id from fila_rcl_clickvita where STATUS_FILA = 'EM_PROCESSAMENTO'";
            DataSet idsLaudos = execConsultaDados(query, smart);
            if (idsLaudos != null)
            {
                foreach (DataRow linha in idsLaudos.Tables[0].Rows)
                {
                    bool achou = false;
                    // The process list is read again for every row.
                    foreach (var processo in Process.GetProcessesByName("geralaudo"))
                    {
                        // Only the stored value is trimmed. A stored "1234 " therefore matches
                        // process 1234.
                        if(processo.Id.ToString()==linha["processo_id"].ToString().Trim())
                        {
                            achou = true;
                        }
                    }
                    if(!achou)
                    {
                        smart.Execute("update fila_rcl_clickvita set STATUS_FILA='PENDENTE' WHERE ID='" + linha["id"].ToString() + "' AND STATUS_FILA <> 'PROCESSADO'");
                    }
                }
            }
        }



        /// <summary>
        /// Caps the number of running geralaudo processes at qtdProcessosParalelos by killing the
        /// newest ones first. Each killed process has its non-PROCESSADO rows reset to PENDENTE.
        /// Example: with a cap of 3 and 5 running, the loop kills the two with the latest start
        /// times.
        /// </summary>
        public void LimparProcessosEmParalelo(int qtdProcessosParalelos)
        {
            Constantes.WriteLineLog("LimparProcessosSemPar2");
            Process[] localByName = Process.GetProcessesByName("geralaudo");

            // This is only an entry check on a single snapshot. The loop below counts again on
            // every pass, so each pass sees the effect of the previous kill.
            if (localByName.Count() > qtdProcessosParalelos)
            {
                Smart smart = _iconexaoDB.getInstacia();

                while (Process.GetProcessesByName("geralaudo").Count() - qtdProcessosParalelos > 0)
                {
                    int id_processo = 0;
                    try
                    {
                        // Descending StartTime puts the most recently started process first.
                        Process process = Process.GetProcessesByName("geralaudo").OrderByDescending(g => g.StartTime).ToList().FirstOrDefault();

                        id_processo = process.Id;
                        smart.Execute(string.Format("UPDATE fila_rcl_clickvita SET STATUS_FILA ='PENDENTE' WHERE processo_id = '{0}' and STATUS_FILA <> 'PROCESSADO'", process.Id));
                        Process.Start("taskkill", "/F /PID " + id_processo);
                        // The one-second pause gives taskkill time to end the process before the
                        // next count.
                        Thread.Sleep(1000);
                    }
                    finally
                    {
                        Constantes.WriteLineLog("LimparProcessosEmParalelo: Erro ao finalizar processo: " + id_processo + " alto tempo de processamento.");
                    }
                }
            }
        }

        /// <summary>
        /// Converts rows from the query built by Constantes into FilaEnvioClickvita entries. Each
        /// entry gets a new Guid id and the current time as dt_reg. rcl_dthr_lib is read as
        /// day-first pt-BR text, dd/MM/yyyy HH:mm:ss, and rewritten as yyyy-MM-dd HH:mm:ss. An
        /// empty value stays empty.
        /// </summary>
        public List<FilaEnvioClickvita> BuscaExamesNaoIntegrados(string dataCorteIni, string dataCorteFin)
        {
            Constantes.WriteLineLog("Busca exames não integrados com o clickvita.");
            try
            {
                List<FilaEnvioClickvita> minhaLista = new List<FilaEnvioClickvita>();
                Smart smart = _iconexaoDB.getInstacia();
                string query = Constantes.queryBuscaExamesComStatusAlterado(dataCorteIni, dataCorteFin);
                DataSet dataSet = smart.getDataSet(query);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                foreach (DataRow item in dataSet.Tables[0].Rows)
                {
                    minhaLista.Add(new FilaEnvioClickvita()
                    {
                        Id = Guid.NewGuid().ToString(),
                        OsSerie = item["rcl_osm_serie"].ToString(),
                        OsNum = item["rcl_osm"].ToString(),
                        OsSmmNUm = item["rcl_smm"].ToString(),
                        RclCod = item["rcl_cod"].ToString(),
                        RclTpCod = item["rcl_tpcod"].ToString(),
                        OsStr = item["osm_str"].ToString(),
                        pac_cod = item["rcl_pac"].ToString(),
                        status = item["rcl_stat"].ToString(),
                        id_integracao = item["id_integracao"].ToString(),
                        id_integracao_item = item["id_integracao_item"].ToString(),
                        protocol_identifier = item["protocol_identifier"].ToString(),
                        protocol_password = item["protocol_password"].ToString(),
                        rcl_dthr_lib = (item["rcl_dthr_lib"].ToString() == "" ? "" : DateTime.ParseExact(item["rcl_dthr_lib"].ToString(), "dd/MM/yyyy HH:mm:ss", culture).ToString("yyyy-MM-dd HH:mm:ss")),
                        dt_reg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }
                return minhaLista;
            }
            catch (Exception error)
            {
                // Any failure, including a date in another format, is rethrown as a new exception
                // carrying only the prefixed message.
                throw new Exception("GerarLaudo.BuscaExamesNaoIntegrados: " + error.Message);
            }
        }
        
        /// <summary>
        /// Upserts into arquivos_integracao_clickvita the entries of minhaLista that belong to the
        /// group's OsNum and OsSerie, keyed by series, number and os_smm_num. New rows and existing
        /// ones both end with status AGD_PROCESSAMENTO.
        /// </summary>
        public void InsereArquivosIntegracaoClickVita(OsAgrupada item, List<FilaEnvioClickvita> minhaLista)
        {
            Constantes.WriteLineLog("Insere na tabela de integração clickvita.");
            var listaRetorno = minhaLista.Where(x => x.OsNum == item.OsNum && x.OsSerie == item.OsSerie);
            Smart smart = _iconexaoDB.getInstacia();
            foreach (var retorno in listaRetorno)
            {
                var idArquivo = "";
                // Series, number and smm are concatenated unquoted, as numbers. item.OsNum equals
                // retorno.OsNum because of the filter above.
                string query2 = "select id_arquivo from arquivos_integracao_clickvita where os_serie=" + retorno.OsSerie + " and os_num=" + item.OsNum + " and os_smm_num=" + retorno.OsSmmNUm;
                DataSet dataSet2 = smart.getDataSet(query2);
                if (dataSet2 != null)
                {
                    // Only the first matching row's id is used.
                    foreach (DataRow dr2 in dataSet2.Tables[0].Rows)
                    {
                        idArquivo = dr2["id_arquivo"].ToString();
                        break;
                    }
                }

                if (string.IsNullOrEmpty(idArquivo))
                {
                    // Produces 32 uppercase hex characters, the Guid without its dashes.
                    var id_arquivo = Guid.NewGuid().ToString().ToUpper().Replace("-", "");

                    string query = @"INSERT INTO arquivos_integracao_clickvita ";
                    query += @"		(id_arquivo, ";
                    query += @"		id_integracao, ";
                    query += @"		id_integracao_item, ";
                    query += @"		os_serie, ";
                    query += @"		os_num, ";
                    query += @"		os_smm_num, ";
                    query += @"		rcl_cod, ";
                    query += @"		os_str, ";
                    query += @"		pac, ";
                    query += @"		protocol_identifier, ";
                    query += @"		protocol_password, ";
                    query += @"		rcl_dthr_lib, ";
                    query += @"		dt_reg, ";
                    query += @"		status ";
                    query += @") ";
                    query += @"		VALUES ";
                    query += @"		('" + id_arquivo + "', ";
                    // Text fields are quoted, with embedded single quotes doubled. The numeric
                    // fields and both dates are inserted as they are.
                    query += @"	   '" + retorno.id_integracao?.Replace("'", "''") + "', ";
                    query += @"	   '" + retorno.id_integracao_item?.Replace("'", "''") + "', ";
                    query += @"		" + retorno.OsSerie + ", ";
                    query += @"		" + retorno.OsNum + ", ";
                    query += @"		" + retorno.OsSmmNUm + ", ";
                    query += @"	   '" + retorno.RclCod?.Replace("'", "''") + "', ";
                    query += @"	   '" + retorno.OsStr?.Replace("'", "''") + "', ";
                    query += @"		" + retorno.pac_cod + ", ";
                    query += @"	   '" + retorno.protocol_identifier?.Replace("'", "''") + "', ";
                    query += @"	   '" + retorno.protocol_password?.Replace("'", "''") + "', ";
                    query += @"	   '" + retorno.rcl_dthr_lib + "', ";
                    query += @"	   '" + retorno.dt_reg + "', ";
                    query += @"	   'AGD_PROCESSAMENTO'";
                    query += @") ";
                    smart.Execute(query);
                }
                else
                {
                    // For an existing row, only the release date, registration time and status
                    // change, and arquivo is emptied. The identifying fields are left as they
                    // were.
                    query2 = @"UPDATE arquivos_integracao_clickvita SET rcl_dthr_lib = '" + retorno.rcl_dthr_lib + "', dt_reg='" + retorno.dt_reg + "', status = 'AGD_PROCESSAMENTO', arquivo = '' WHERE id_arquivo = '" + idArquivo + "'";

                    smart.Execute(query2);
                }
            }
        }

        public List<DatasExecucao> getdatasExecucao()
        {
            // Returns the same list instance held by the service, not a copy.
            return datasExecucao;
        }

        public void setdatasExecucao(List<DatasExecucao> listadt)
        {
            // Replaces the reference without copying, so later changes to listadt show through the
            // getter.
            datasExecucao = listadt;
        }
    }
}
