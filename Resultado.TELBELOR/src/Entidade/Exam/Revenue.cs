/*
 * Holds insurance plus serviceOrderIdentifier and enrolment, both typed object so any value binds.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Revenue
    {
        public object serviceOrderIdentifier { get; set; }
        public object enrolment { get; set; }
        public Insurance insurance { get; set; }
    }
}
