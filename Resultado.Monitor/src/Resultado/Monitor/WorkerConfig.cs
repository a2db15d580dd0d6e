/*
 * Holds one mutable integer value, Parametro, with no validation applied.
 */
namespace Resultado.Monitor;

public class WorkerConfig
{
    public int Parametro { get; set; }
}
