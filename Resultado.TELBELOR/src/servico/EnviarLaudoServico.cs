/*
 * Reads report queue rows from the database through the Smart instance returned by the injected
 * connection, and maps each DataRow into a list of queue entities for callers to act on. The
 * public fields act as shared settings: QuantidadeRegistros caps each listing query with TOP, and
 * the first entry of datasExecucao, when present, narrows listings to a report release-date range.
 * Listing concatenated files takes two steps: BuscarLaudosConcatenarIntegrar returns rows without
 * file content, then BuscarBase64LaudosConcatenarIntegrar loads each content by id into those same
 * objects. The two reset searches pick rows in error, plus rows left in any other status longer
 * than a given number of minutes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using PxLibrary.Dados;
using Newtonsoft.Json;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {
        /// <summary>
        /// Each method asks this connection for its own Smart instance via getInstacia and runs its
        /// queries on it.
        /// </summary>
        private readonly IConexaoDB _iconexaoDB;
        private readonly SmartUtilService _smartUtilService;
        /// <summary>
        /// Only the first entry is read. Its Inicial and Final bounds, each optional, add
        /// release-date filters to the listing queries, and an empty list leaves those queries
        /// unfiltered by date.
        /// </summary>
        public List<DatasExecucao> datasExecucao = new List<DatasExecucao>();
        public int DataAtualDiasBuscar;
        /// <summary>
        /// Used as the TOP value in the three listing queries. The constructor does not set it, so
        /// it stays 0 until a caller assigns it, and TOP 0 returns no rows.
        /// </summary>
        public int QuantidadeRegistros;
        public string LimparRegistroarquivos_integracao_clickvita = "N";

        public EnviarLaudoServico(IConexaoDB iconexaoDB, SmartUtilService smartUtilService)
        {
            _iconexaoDB = iconexaoDB;
            _smartUtilService = smartUtilService;
            datasExecucao = new List<DatasExecucao>();
            DataAtualDiasBuscar = 0;
            
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal built
        /// by concatenation; for example O'Neil becomes O''Neil. A null value becomes an empty
        /// string through Convert.ToString.
        /// </summary>
        private static string ValorSql(object valor)
        {
            return Convert.ToString(valor).Replace("'", "''");
        }

        /// <summary>
        /// Lists report files awaiting sending, joined with the order row for its protocol
        /// credentials and with the report row for its release time. When ignorar is not empty it
        /// must have the form "serie;num" and names one order to leave out. It must not be null,
        /// and a non-empty value without ';' makes the index [1] below throw.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudos(string ignorar)
        {
            var dados = new List<FilaEnvioClickvita>();
            Smart smart = _iconexaoDB.getInstacia();
            // TOP limits the rows before the in-memory skip below runs, so the returned list may
            // hold fewer than QuantidadeRegistros items.
            var sql = string.Format("SELECT TOP {0} id_arquivo, os_serie, os_num, os_smm_num,	fl.rcl_cod, fl.rcl_tpcod, os_str, pac, status, id_integracao, id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, dt_reg from arquivos_integracao_clickvita fl inner join osm on osm.osm_serie = fl.os_serie and osm.osm_num = fl.os_num ", QuantidadeRegistros);
            // The RCL join, which the select's rcl_dthr_lib needs, is always there; the
            // release-date filter is added only when a date range was supplied.
            string wr = " INNER JOIN RCL ON rcl.RCL_OSM_SERIE = fl.OS_SERIE AND rcl.RCL_OSM = fl.OS_NUM AND rcl.RCL_SMM = fl.OS_SMM_NUM  WHERE status = 'PENDENTE_ENVIO' ";
            UtilSmart.RegistrarLogWindows("Teste inicio EncviarLaudoServico");
            if (this.datasExecucao.Count > 0)
            {
                // Both bounds give an inclusive range; with only one bound set, just that side is
                // filtered.
                if (this.datasExecucao.FirstOrDefault().Final != null && this.datasExecucao.FirstOrDefault().Inicial != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB >= '" + ValorSql(this.datasExecucao.FirstOrDefault().Inicial) + "' AND rcl.RCL_DTHR_LIB <= '" + ValorSql(this.datasExecucao.FirstOrDefault().Final) + "'";
                } else if (this.datasExecucao.FirstOrDefault().Final != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB <= '" + ValorSql(this.datasExecucao.FirstOrDefault().Final) + "'";
                } else if(this.datasExecucao.FirstOrDefault().Inicial != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB >= '" + ValorSql(this.datasExecucao.FirstOrDefault().Inicial) + "'";
                }
            }
            var ds = smart.getDataSet(sql + wr);

            var ignorarRegistro = false;
            string osNum = "0";
            string osSerie = "0";
            // For ignorar "A;123", osSerie becomes "A" and osNum "123", each trimmed. The "0"
            // defaults are never compared, because ignorarRegistro stays false when ignorar is
            // empty.
            if (ignorar.Length > 0)
            {
                var ignorarRegistros = ignorar.Split(';');
                osSerie = ignorarRegistros[0].ToString().Trim();
                osNum = ignorarRegistros[1].ToString().Trim();
                ignorarRegistro = true;
            }
            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                // A row is dropped only when both its trimmed series and its trimmed number equal
                // the ignored pair; a row matching just one of them is kept.
                if (!ignorarRegistro || !linha["os_serie"].ToString().Trim().Equals(osSerie) || !linha["os_num"].ToString().Trim().Equals(osNum))
                {
                    dados.Add(new FilaEnvioClickvita
                    {
                        Id = linha["id_arquivo"].ToString(),
                        OsSerie = linha["os_serie"].ToString(),
                        OsNum = linha["os_num"].ToString(),
                        OsSmmNUm = linha["os_smm_num"].ToString(),
                        RclCod = linha["rcl_cod"].ToString(),
                        RclTpCod = linha["rcl_tpcod"].ToString(),
                        OsStr = linha["os_str"].ToString(),
                        pac_cod = linha["pac"].ToString(),
                        status = linha["status"].ToString(),
                        id_integracao = linha["id_integracao"].ToString(),
                        id_integracao_item = linha["id_integracao_item"].ToString(),
                        protocol_identifier = linha["protocol_identifier"].ToString(),
                        protocol_password = linha["protocol_password"].ToString(),
                        rcl_dthr_lib = linha["rcl_dthr_lib"].ToString(),
                        dt_reg = linha["dt_reg"].ToString()
                    });
                }

            }

            return dados;
        }


        /// <summary>
        /// Lists series, number and os_smm_nums of concatenated BASE64 entries still pending. The
        /// RCL join and the grouping are added together, and only when a date range applies. The
        /// join matches RCL by series and number alone, so an order with several RCL rows would
        /// repeat, and the group by collapses those repeats.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosConcatenar()
        {
            var dados = new List<FilaEnvioClickvita>();
            Smart smart = _iconexaoDB.getInstacia();
            var sql = string.Format("select TOP {0} os_serie, os_num, os_smm_nums from arq_intconc_clickvita fl ", QuantidadeRegistros);
            string wr = "";
            string grp = "";
            if (this.datasExecucao.Count > 0)
            {
                wr += " INNER JOIN RCL ON rcl.RCL_OSM_SERIE = fl.OS_SERIE AND rcl.RCL_OSM = fl.OS_NUM  where tipo = 'BASE64' and status = 'PENDENTE' ";
                grp = "  group by os_serie, os_num, os_smm_nums ";
                if (this.datasExecucao.FirstOrDefault().Final != null && this.datasExecucao.FirstOrDefault().Inicial != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB >= '" + ValorSql(this.datasExecucao.FirstOrDefault().Inicial) + "' AND rcl.RCL_DTHR_LIB <= '" + ValorSql(this.datasExecucao.FirstOrDefault().Final) + "'";
                }
                else if (this.datasExecucao.FirstOrDefault().Final != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB <= '" + ValorSql(this.datasExecucao.FirstOrDefault().Final) + "'";
                }
                else if (this.datasExecucao.FirstOrDefault().Inicial != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB >= '" + ValorSql(this.datasExecucao.FirstOrDefault().Inicial) + "'";
                }
            }
            else
            {
                // Without dates there is no join, so the plain filter returns one row per queue
                // entry and no grouping is needed.
                wr = " where tipo = 'BASE64' and status = 'PENDENTE'";
            }

            var ds = smart.getDataSet(sql + wr + grp);


            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                dados.Add(new FilaEnvioClickvita
                {
                    OsSerie = linha["os_serie"].ToString(),
                    OsNum = linha["os_num"].ToString(),
                    OsSmmNUm = linha["os_smm_nums"].ToString()
                });
            }
            return dados;
        }
        /// <summary>
        /// Lists processed concatenated entries with id, status and tipo. arquivo is selected as an
        /// empty string so the listing does not carry file contents;
        /// BuscarBase64LaudosConcatenarIntegrar fills it afterwards by id.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosConcatenarIntegrar()
        {
            var dados = new List<FilaEnvioClickvita>();
            Smart smart = _iconexaoDB.getInstacia();
            var sql = string.Format("select top {0} id,os_serie,os_num,os_smm_nums,dt_integracao,status,job_id,processo_id,'' arquivo, tipo from arq_intconc_clickvita fl ", QuantidadeRegistros);
            string wr = "";
            string grp = "";
            if (this.datasExecucao.Count > 0)
            {
                wr += " INNER JOIN RCL ON rcl.RCL_OSM_SERIE = fl.OS_SERIE AND rcl.RCL_OSM = fl.OS_NUM  where status = 'PROCESSADO'";
                // arquivo is a constant and so stays out of the group by, which again removes
                // repeats produced by the series-and-number RCL join.
                grp = "  group by id,os_serie,os_num,os_smm_nums,dt_integracao,status,job_id,processo_id, tipo ";
                if (this.datasExecucao.FirstOrDefault().Final != null && this.datasExecucao.FirstOrDefault().Inicial != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB >= '" + ValorSql(this.datasExecucao.FirstOrDefault().Inicial) + "' AND rcl.RCL_DTHR_LIB <= '" + ValorSql(this.datasExecucao.FirstOrDefault().Final) + "'";
                }
                else if (this.datasExecucao.FirstOrDefault().Final != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB <= '" + ValorSql(this.datasExecucao.FirstOrDefault().Final) + "'";
                }
                else if (this.datasExecucao.FirstOrDefault().Inicial != null)
                {
                    wr += " AND rcl.RCL_DTHR_LIB >= '" + ValorSql(this.datasExecucao.FirstOrDefault().Inicial) + "'";
                }
            }
            else
            {
                wr = " where status = 'PROCESSADO'";
            }

            var ds = smart.getDataSet(sql + wr + grp);


            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                dados.Add(new FilaEnvioClickvita
                {
                    Id = linha["id"].ToString(),
                    OsSerie = linha["os_serie"].ToString(),
                    OsNum = linha["os_num"].ToString(),
                    OsSmmNUm = linha["os_smm_nums"].ToString(),
                    status = linha["status"].ToString(),
                    arquivo = linha["arquivo"].ToString(),
                    tipo = linha["tipo"].ToString()
                });
            }
            return dados;
        }

        /// <summary>
        /// Fills arquivo on the objects of the given list in place, with one query per item keyed
        /// by Id. If no row matches, arquivo keeps its previous value. If several rows match, the
        /// last one read wins.
        /// </summary>
        public void BuscarBase64LaudosConcatenarIntegrar(List<FilaEnvioClickvita> minhaLista)
        {
            Smart smart = _iconexaoDB.getInstacia();
            foreach (FilaEnvioClickvita list in minhaLista)
            {
                var sql = "select arquivo from arq_intconc_clickvita where id='" + ValorSql(list.Id) + "'";
                var ds = smart.getDataSet(sql);
                foreach (DataRow linha in ds.Tables[0].Rows)
                {
                    list.arquivo = linha["arquivo"].ToString();
                }

            }
            
        }

        /// <summary>
        /// Gathers orders to reset in the report queue table. First it takes every entry in ERRO,
        /// then entries in any status other than PENDENTE, PROCESSADO or ERRO whose insert time is
        /// older than tempoEmMinutos. The status sets are disjoint, so no entry appears twice, and
        /// each pass is ordered by series, number and smm number.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosResetarFilaRcl(int tempoEmMinutos)
        {
            var dados = new List<FilaEnvioClickvita>();
            Smart smart = _iconexaoDB.getInstacia();
            var sql = "select os_serie,os_num,os_smm_num from fila_rcl_clickvita where status_fila = 'ERRO' order by os_serie,os_num,os_smm_num";
            var ds = smart.getDataSet(sql);
            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                dados.Add(new FilaEnvioClickvita
                {
                    OsSerie = linha["os_serie"].ToString(),
                    OsNum = linha["os_num"].ToString(),
                    OsSmmNUm = linha["os_smm_num"].ToString()
                });
            }

            sql = "select dthr_insert, os_serie,os_num,os_smm_num from fila_rcl_clickvita where status_fila not in ('PENDENTE', 'PROCESSADO', 'ERRO') order by os_serie,os_num,os_smm_num";
            ds = smart.getDataSet(sql);
            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                // The parse, format and parse round trip drops fractional seconds. A null
                // dthr_insert yields an empty string, so Parse throws FormatException and the
                // method ends.
                DateTime dt = DateTime.Parse(DateTime.Parse(linha["dthr_insert"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                TimeSpan timeService = DateTime.Now.Subtract(dt);
                // Example: an entry inserted at 10:00:30 and checked at 10:31:00 with
                // tempoEmMinutos 30 is 30.5 minutes old, so it is included. Exactly 30 minutes is
                // not included, since the test is strictly greater. Age is measured against local
                // DateTime.Now.
                if (timeService.TotalMinutes > tempoEmMinutos)
                {
                    dados.Add(new FilaEnvioClickvita
                    {
                        OsSerie = linha["os_serie"].ToString(),
                        OsNum = linha["os_num"].ToString(),
                        OsSmmNUm = linha["os_smm_num"].ToString()
                    });
                }
            }

            return dados;
        }

        /// <summary>
        /// Runs the same two-pass search over the integration file table. It takes entries in ERRO,
        /// then entries not in PENDENTE_ENVIO, FINALIZADO or ERRO whose dt_reg is older than
        /// tempoEmMinutos.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosResetarArquivosIntegracao(int tempoEmMinutos)
        {
            var dados = new List<FilaEnvioClickvita>();
            Smart smart = _iconexaoDB.getInstacia();
            var sql = "select os_serie,os_num,os_smm_num from arquivos_integracao_clickvita where status = 'ERRO' order by os_serie,os_num,os_smm_num";
            var ds = smart.getDataSet(sql);
            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                dados.Add(new FilaEnvioClickvita
                {
                    OsSerie = linha["os_serie"].ToString(),
                    OsNum = linha["os_num"].ToString(),
                    OsSmmNUm = linha["os_smm_num"].ToString()
                });
            }

            sql = "select dt_reg, os_serie,os_num,os_smm_num from arquivos_integracao_clickvita where status not in ('PENDENTE_ENVIO', 'FINALIZADO', 'ERRO') order by os_serie,os_num,os_smm_num";
            ds = smart.getDataSet(sql);
            foreach (DataRow linha in ds.Tables[0].Rows)
            {
                // Dates are truncated to whole seconds here too, and a null dt_reg throws
                // FormatException, as in the queue search above.
                DateTime dt = DateTime.Parse(DateTime.Parse(linha["dt_reg"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                TimeSpan timeService = DateTime.Now.Subtract(dt);
                if (timeService.TotalMinutes > tempoEmMinutos)
                {
                    dados.Add(new FilaEnvioClickvita
                    {
                        OsSerie = linha["os_serie"].ToString(),
                        OsNum = linha["os_num"].ToString(),
                        OsSmmNUm = linha["os_smm_num"].ToString()
                    });
                }
            }

            return dados;
        }

        /// <summary>
        /// Returns an empty string for null or empty input; otherwise decodes base64 to bytes and
        /// reads them as UTF-8 text. Input that is not valid base64 makes FromBase64String throw
        /// FormatException.
        /// </summary>
        public string DecodeBase64(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var valueBytes = System.Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(valueBytes);
        }

    }
}
