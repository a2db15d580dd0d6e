/*
 * Reports whether the cfg table yields any row, using the injected connection.
 */
using PxLibrary.Dados;
using Resultado.TELBELOR.interfaces;

namespace Resultado.TELBELOR.servico;

public class StatusApiService
{
    private readonly IConexaoDB _iconexaoDB;

    public StatusApiService(IConexaoDB iconexaoDB)
    {
        _iconexaoDB = iconexaoDB;
    }
        
    public bool VerificarStatus()
    {
        var dataset = _iconexaoDB.getInstacia().getDataSet("select cfg_cgc from cfg");
        // Returns true on the first row; an empty table falls through to false.
        foreach (System.Data.DataRow row in dataset.Tables[0].Rows)
        {
            return true;
        }

        return false;
    }
}
