/*
 * Holds a Header and an Exam list; State carries just an abbreviation.
 */
using System.Collections.Generic;
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class ExamRequest
    {
        public Header header { get; set; }
        public List<Exam> exams { get; set; }
    }
    public class State
    {
        public string abbreviation { get; set; }
    }
}
