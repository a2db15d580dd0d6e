// Stand-in for PxLibrary.Util.Ini of the lab system maker's data library PxLibrary:
// reads a Windows INI file; a missing file, section or key gives the default.
using System;
using System.IO;

namespace PxLibrary.Util
{
    public class Ini
    {
        private readonly string _path;

        public Ini(string path)
        {
            _path = path;
        }

        public string ProfileString(string section, string key, string defaultValue)
        {
            if (!File.Exists(_path))
            {
                return defaultValue;
            }
            string atual = null;
            foreach (string bruta in File.ReadAllLines(_path))
            {
                string linha = bruta.Trim();
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                {
                    atual = linha.Substring(1, linha.Length - 2).Trim();
                    continue;
                }
                int igual = linha.IndexOf('=');
                if (igual > 0 && string.Equals(atual, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(linha.Substring(0, igual).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return linha.Substring(igual + 1).Trim();
                }
            }
            return defaultValue;
        }
    }
}
