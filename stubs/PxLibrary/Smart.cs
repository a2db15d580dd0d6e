// Stand-in for PxLibrary.Dados.Smart of the lab system maker's data library PxLibrary:
// runs the project's SQL on PostgreSQL through Npgsql. The SQL is SQL Server's dialect; the one
// construct PostgreSQL lacks, SELECT TOP n, becomes LIMIT n at the end of that select. As SQL
// Server stores an empty string given for a datetime as 1900-01-01 00:00:00, a '' literal that
// PostgreSQL refuses as a timestamp becomes that date and the statement runs again.
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using PxLibrary.Models;

namespace PxLibrary.Dados
{
    public class Smart
    {
        private static readonly Regex SelectTop = new Regex(@"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
        private readonly string _connectionString;

        public Smart(DataConn conn)
        {
            string[] servidor = (conn.Server ?? "").Split(':');
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = servidor[0],
                Username = conn.User,
                Password = conn.Password,
                Database = conn.Catalog
            };
            if (servidor.Length > 1)
            {
                builder.Port = int.Parse(servidor[1]);
            }
            _connectionString = builder.ConnectionString;
        }

        public DataSet getDataSet(string sql)
        {
            var dataSet = new DataSet();
            using (var conexao = new NpgsqlConnection(_connectionString))
            using (var adaptador = new NpgsqlDataAdapter(TraduzirTop(sql), conexao))
            {
                adaptador.Fill(dataSet);
            }
            return dataSet;
        }

        public void Execute(string sql)
        {
            sql = TraduzirTop(sql);
            using (var conexao = new NpgsqlConnection(_connectionString))
            {
                conexao.Open();
                while (true)
                {
                    try
                    {
                        using (var comando = new NpgsqlCommand(sql, conexao))
                        {
                            comando.ExecuteNonQuery();
                        }
                        return;
                    }
                    catch (PostgresException erro) when (erro.SqlState == PostgresErrorCodes.InvalidDatetimeFormat
                        && erro.Position > 0 && string.CompareOrdinal(sql, erro.Position - 1, "''", 0, 2) == 0)
                    {
                        sql = sql.Remove(erro.Position - 1, 2).Insert(erro.Position - 1, "'1900-01-01 00:00:00'");
                    }
                }
            }
        }

        /// <summary>
        /// Moves each "SELECT TOP n" to a "LIMIT n" at the end of that select: before the
        /// parenthesis that closes its subquery, or at the end of the statement.
        /// </summary>
        public static string TraduzirTop(string sql)
        {
            Match top = SelectTop.Match(sql);
            while (top.Success)
            {
                var texto = new StringBuilder(sql);
                int fim = FimDoSelect(sql, top.Index + top.Length);
                texto.Insert(fim, " LIMIT " + top.Groups[1].Value + " ");
                texto.Remove(top.Index, top.Length);
                texto.Insert(top.Index, "SELECT ");
                sql = texto.ToString();
                top = SelectTop.Match(sql);
            }
            return sql;
        }

        private static int FimDoSelect(string sql, int inicio)
        {
            int nivel = 0;
            bool emTexto = false;
            for (int i = inicio; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    emTexto = !emTexto;
                }
                else if (!emTexto && c == '(')
                {
                    nivel++;
                }
                else if (!emTexto && c == ')')
                {
                    if (nivel == 0)
                    {
                        return i;
                    }
                    nivel--;
                }
                else if (!emTexto && nivel == 0 && c == ';')
                {
                    return i;
                }
            }
            return sql.TrimEnd().Length;
        }
    }
}
