/*
 * Writes one audit row to LOG_GL for each call and returns the id it used. The row holds the
 * parameters as indented JSON plus a message giving order number, series and smm. The id starts at
 * MAX(LOG_GL_ID) + 1; when an insert fails, the id is incremented and the insert tried again, up
 * to 1000 times, before an exception is thrown.
 */
using PxLibrary.Dados;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.interfaces;
using System;
using System.Data;
using Newtonsoft.Json;

namespace Resultado.TELBELOR.servico
{
    public class LogGlService
    {
        private readonly IConexaoDB _iconexaoDB;

        public LogGlService(IConexaoDB iconexaoDB)
        {
            _iconexaoDB = iconexaoDB;
        }

        /// <summary>
        /// Doubles single quotes so the JSON and message text fit inside quoted SQL literals; null
        /// is kept as null.
        /// </summary>
        private static string TextoSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Example: with a current maximum of 41, the first attempt uses 42. If that insert throws,
        /// the next tries 43, and so on. An empty table makes MAX return NULL, so numbering starts
        /// at 1.
        /// </summary>
        public int InserirRegistro(ParametrosGeraLaudo parametro)
        {
            Smart smart = _iconexaoDB.getInstacia();

            int numerador = 1;
            bool inseriu = false;
            int tentativas = 0;
            string comando = "";

            string comandoNumerador = "SELECT (MAX(LOG_GL_ID) + 1) NUMERADOR FROM LOG_GL";
            DataSet getDadosTabelaNumerador = smart.getDataSet(comandoNumerador);
            if ((getDadosTabelaNumerador != null) && (getDadosTabelaNumerador.Tables[0].Rows.Count > 0))
            {
                foreach (DataRow drNum in getDadosTabelaNumerador.Tables[0].Rows)
                {
                    if (!drNum.IsNull("NUMERADOR"))
                    {
                        numerador = Int32.Parse(drNum["NUMERADOR"].ToString());
                    }
                    else
                    {
                        numerador = 1;
                    }
                }
            }
            else
            {
                // Reached when the dataset is null or has no rows. comando is still empty at this
                // point, so the message ends with an empty command.
                throw new Exception("Erro ao obter contador da tabela log_gl ClickVita OS: " + parametro.Osmnum + ";" +
                                    parametro.Osmserie + ";" + parametro.Smmnum + ", comando: " + comando);
            }

            while (inseriu == false && tentativas < 1000)
            {
                try
                {
                    comando =
                        $@"insert into log_gl (log_gl_id, log_gl_dthr, log_gl_acao, log_gl_dado, log_gl_concluido, log_gl_mensagem) values ({numerador}, '{DataHojeString()}', '{Constantes.TIPO_INSERT_LOG_GL()}', '{TextoSql(ConverterParametroGeraLaudoParaString(parametro))}', 0, 'ClickVita OS: {TextoSql(Convert.ToString(parametro.Osmnum))};{TextoSql(Convert.ToString(parametro.Osmserie))};{TextoSql(Convert.ToString(parametro.Smmnum))}')";
                    smart.Execute(comando);
                    inseriu = true;
                }
                catch
                {
                    tentativas++;
                    numerador++;
                }
            }

            // After the loop, inseriu is false only when all 1000 attempts failed. The message
            // then carries the last statement tried.
            if ((inseriu != true) || (tentativas >= 1000))
            {
                throw new Exception("Erro ao inserir registro na tabela log_gl ClickVita OS: " + parametro.Osmnum + ";" +
                                    parametro.Osmserie + ";" + parametro.Smmnum + ", comando: " + comando);
            }

            return numerador;
        }

        public string ConverterParametroGeraLaudoParaString(ParametrosGeraLaudo parametro)
        {
            // Null and default values are left out, so zero numbers and false flags do not appear
            // in the stored JSON. No type names are written.
            JsonSerializerSettings configuraYtSerializer = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None
            };
            return JsonConvert.SerializeObject(parametro, Newtonsoft.Json.Formatting.Indented, configuraYtSerializer);
        }

        public string ConverterParametroGeraLaudoDataInsertParaString(ParametrosGeraLaudo parametro)
        {
            // Formats RclDthr as 24-hour year-month-day text.
            return parametro.RclDthr.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public string DataHojeString()
        {
            return System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
