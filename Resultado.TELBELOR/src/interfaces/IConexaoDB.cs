/*
 * Supplies a PxLibrary.Dados.Smart instance and a database-type string.
 */
namespace Resultado.TELBELOR.interfaces
{
    public interface IConexaoDB
    {
        PxLibrary.Dados.Smart getInstacia();
        string getTipoBanco();
    }
}
