/*
 * Prepares and maintains the PostgreSQL database behind the hangfire schema. InicializaBanco works
 * through the server's postgres maintenance database: when asked, it drops the database named in
 * the connection string, then creates it if chkDBExists reports it missing. LimparTabelas, when
 * enabled, reads the total size of the job table and compares it with a configured limit. Over the
 * limit, it deletes Succeeded jobs and their dependent rows, then runs VACUUM FULL. Every command
 * opens and closes the connection around itself, so each step is its own unit of work.
 */
using System;
using System.Data.Common;
using System.Security.Cryptography;
using Hangfire;
using Hangfire.PostgreSql;
using Npgsql;
using Resultado.TELBELOR.Modelos;

namespace Resultado.TELBELOR.servico
{
    public class PostGresService
    {
        public PostGresService()
        {
        }

        public void InicializaBanco(string connss, string droparBanco)
        {
            // The session is moved to the postgres maintenance database because PostgreSQL cannot
            // drop or create the database a session is connected to; the target name is kept for
            // the SQL.
            var connStrBuilder = new NpgsqlConnectionStringBuilder(connss);
            string databasename = connStrBuilder.Database;
            connStrBuilder.Database = "postgres";
            // DDL names cannot be parameters, so the name is quoted as an identifier by doubling
            // embedded double quotes, e.g. my"db becomes "my""db".
            string quotedName = "\"" + databasename.Replace("\"", "\"\"") + "\"";

            using (var connection = new NpgsqlConnection(connStrBuilder.ToString()))
            {
                try
                {
                    // Only the exact string S enables the drop; s or any other value skips it, and
                    // a null droparBanco throws and is rewrapped below.
                    if (droparBanco.Equals("S"))
                        if (chkDBExists(connection, databasename))
                        {
                            // FORCE ends other sessions on the database so open connections do not
                            // block the drop.
                            string sql_drop = "DROP DATABASE " + quotedName + " WITH (FORCE);";
                            using (var command = new NpgsqlCommand(sql_drop, connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                                connection.Close();
                            }
                        }

                    // Checked again after the optional drop, so an existing database is kept
                    // unless S was passed, in which case it is recreated.
                    if (!chkDBExists(connection, databasename))
                    {
                        // template0 is used so the new database can take its own encoding and
                        // locale rather than those of the default template.
                        string sql_new = "CREATE DATABASE " + quotedName + " WITH TEMPLATE = template0 ENCODING='UTF8' LOCALE='Portuguese_Brazil.1252' OWNER='postgres';";
                        using (var command = new NpgsqlCommand(sql_new, connection))
                        {
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message text is carried over; the original exception is not
                    // attached as the inner exception.
                    throw new Exception("Erro ao executar rotina do DB HangFire:" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Returns true only when pg_database holds a row named exactly dbname. conn must be closed
        /// on entry because it is opened and closed here, and any error, including a failed open,
        /// yields false.
        /// </summary>
        private bool chkDBExists(NpgsqlConnection conn, string dbname)
        {
            using (var cmd = new NpgsqlCommand("SELECT DATNAME FROM pg_catalog.pg_database WHERE DATNAME = @dbname", conn))
            {
                try
                {
                    cmd.Parameters.AddWithValue("dbname", (object)dbname ?? DBNull.Value);
                    conn.Open();
                    var res = cmd.ExecuteScalar();
                    conn.Close();
                    if (res != null && res.ToString().Equals(dbname))
                        return true;
                    else
                        return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// tamanhoTabela is compared as a size in MB, and nothing runs unless
        /// habilitarIntervaloTempoVerificarTabelaJob is exactly S.
        /// </summary>
        public void LimparTabelas(string connss, int tamanhoTabela, string habilitarIntervaloTempoVerificarTabelaJob)
        {
            Constantes.WriteLineLog("LimparTabelas0");
            Constantes.WriteLineLog("LimparTabelas_tamanhoTabela:" + tamanhoTabela);
            Constantes.WriteLineLog("LimparTabelas_habilitarIntervaloTempoVerificarTabelaJob:" + habilitarIntervaloTempoVerificarTabelaJob);
            if (habilitarIntervaloTempoVerificarTabelaJob.Equals("S"))
            {
                Constantes.WriteLineLog("LimparTabelas");
                var connStrBuilder = new NpgsqlConnectionStringBuilder(connss);
                Boolean ExecutarLimpeza = false;

                using (var connection = new NpgsqlConnection(connStrBuilder.ToString()))
                {
                    int size_int = 0;
                    try
                    {
                        Constantes.WriteLineLog("LimparTabelas: Consultando tamanho da tabela JOB");
                        connection.Open();
                        string tableSizeSQL = "SELECT relname, pg_size_pretty(pg_total_relation_size(relid)) AS total_size FROM pg_catalog.pg_statio_user_tables where relname = 'job'";
                        using (NpgsqlCommand cmdTamanhoTabela = connection.CreateCommand())
                        {
                            cmdTamanhoTabela.CommandText = tableSizeSQL;
                            using (DbDataReader reader = cmdTamanhoTabela.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    Constantes.WriteLineLog("LimparTabelas: tamanho: " + reader["total_size"].ToString() + ", limite configurado: " + tamanhoTabela);

                                    // pg_size_pretty returns text such as 850 MB, split here into
                                    // number and unit; a unit other than kB, MB or GB, such as
                                    // bytes, leaves ExecutarLimpeza false.
                                    string[] size = reader["total_size"].ToString().Split(" ");
                                    size_int = int.Parse(size[0].ToString());
                                    // With tamanhoTabela 500, the kB limit is 500 * 1000 = 500000,
                                    // so 600000 kB triggers cleanup; 600 MB triggers it against
                                    // 500; for GB the limit is 500 / 1000 = 0 in integer division,
                                    // so any GB size triggers it.
                                    if ((size[1].ToUpper() == "KB") && (size_int >= tamanhoTabela * 1000))
                                    {
                                        ExecutarLimpeza = true;
                                    }
                                    if ((size[1].ToUpper() == "MB") && (size_int >= tamanhoTabela))
                                    {
                                        ExecutarLimpeza = true;
                                    }
                                    if ((size[1].ToUpper() == "GB") && (size_int >= (tamanhoTabela / 1000)))
                                    {
                                        ExecutarLimpeza = true;
                                        break;
                                    }
                                    // Only the first row returned is examined.
                                    break;
                                }
                                reader.Close();
                            }
                        }
                        connection.Close();
                    }
                    catch (Exception)
                    { }
                }
                if (ExecutarLimpeza)
                {
                    using (var connection = new NpgsqlConnection(connStrBuilder.ToString()))
                    {
                        try
                        {
                            // The dependent rows are deleted first, while the Succeeded jobs still
                            // exist for the subqueries to match; deleting from hangfire.job first
                            // would leave those rows unfound.
                            string sql = "DELETE FROM hangfire.jobparameter where jobid in (select id FROM hangfire.job where statename='Succeeded')";
                            using (var command = new NpgsqlCommand(sql, connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                                connection.Close();
                            }
                            sql = "DELETE FROM hangfire.state where jobid in (select id FROM hangfire.job where statename='Succeeded')";
                            using (var command = new NpgsqlCommand(sql, connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                                connection.Close();
                            }
                            sql = "DELETE FROM hangfire.jobqueue where jobid in (select id FROM hangfire.job where statename='Succeeded')";
                            using (var command = new NpgsqlCommand(sql, connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                                connection.Close();
                            }
                            sql = "DELETE FROM hangfire.job where statename='Succeeded';";
                            using (var command = new NpgsqlCommand(sql, connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                                connection.Close();
                            }
                            // VACUUM FULL rewrites the tables of the connected database to return
                            // freed space to the operating system, and it must run outside a
                            // transaction block, as each command does here.
                            sql = "VACUUM FULL";
                            using (var command = new NpgsqlCommand(sql, connection))
                            {
                                connection.Open();
                                command.ExecuteNonQuery();
                                connection.Close();
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
        }
    }
}
