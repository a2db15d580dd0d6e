/*
 * Declares an internal generic class whose only member is an empty constructor.
 */
namespace Resultado.TELBELOR.servico
{
    class ArrayList<T>
    {
        public ArrayList()
        {
        }
    }
}
