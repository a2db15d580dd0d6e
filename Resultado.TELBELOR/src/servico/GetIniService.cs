/*
 * Resolves configuration values by reading an INI file first and the ini database table second,
 * falling back to a caller default. It also provides small query helpers over the connection from
 * IConexaoDB.
 */
using PxLibrary.Dados;
using PxLibrary.Util;
using Resultado.TELBELOR.interfaces;
using System;
using System.Data;

namespace Resultado.TELBELOR.servico
{
    public class GetIniService
    {
        private readonly IConexaoDB _iconexaoDB;

        public GetIniService(IConexaoDB iconexaoDB)
        {
            _iconexaoDB = iconexaoDB;
        }

        /// <summary>
        /// Example: a key that is blank in the file but stored as " 5 " in the table returns "5".
        /// If both sources are empty, defaultValue is returned.
        /// </summary>
        public string GetIniValue(string path, string ini_ing_cod, string ini_cod, string defaultValue)
        {
            Ini ini = new Ini(path);
            string valueReturn = "";

            if (ini != null)
            {
                valueReturn = ini.ProfileString(ini_ing_cod, ini_cod, "");
            }

            // A key missing from the file, or blank there, is looked up in the database.
            if (valueReturn == null || valueReturn.Trim().Length == 0)
            {
                // Embedded single quotes in the section and key are doubled before being placed in
                // the query.
                string query = "select ini_valor from ini where ini_ing_cod = '" + ini_ing_cod?.Replace("'", "''") + "' and ini_cod = '" + ini_cod?.Replace("'", "''") + "'";
                DataRow value = GetIniValueDataBase(query);
                if (value != null)
                {
                    valueReturn = value["ini_valor"].ToString().Trim();
                }
            }

            if (valueReturn.Trim().Length == 0) return defaultValue;

            return valueReturn;
        }

        /// <summary>
        /// Reads the file only. The default is handed to the INI reader, with no database lookup.
        /// </summary>
        public string ProfileString(string path, string ini_ing_cod, string ini_cod, string defaultValue)
        {
            Ini ini = new Ini(path);
            string valueReturn = defaultValue;

            if (ini != null)
            {
                valueReturn = ini.ProfileString(ini_ing_cod, ini_cod, defaultValue);
            }
            return valueReturn;
        }

        /// <summary>
        /// Returns the first row of the first table, or null when it has none.
        /// </summary>
        public DataRow execConsulta(string query, Smart smart)
        {
            foreach (DataRow item in smart.getDataSet(query).Tables[0].Rows)
            {
                return item;
            }
            return null;
        }

        public DataSet execConsultaDados(string query, Smart smart)
        {
            DataSet dataSet = smart.getDataSet(query);
            // Zero rows yield null instead of an empty DataSet.
            if (dataSet.Tables[0].Rows.Count > 0)
                return dataSet;
            return null;
        }

        public DataRow GetIniValueDataBase(string query)
        {
            Smart smart = _iconexaoDB.getInstacia();
            return execConsulta(query, smart);
        }
    }
}
