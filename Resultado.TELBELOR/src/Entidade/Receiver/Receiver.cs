/*
 * Shape of a request body: a header with an exam count, institution, protocol and patient, plus an
 * information part with the report and its requesters. Types declared in this namespace take
 * precedence over the same-named Exam types imported above, so Header, Information, Institution,
 * Report and Phone here mean the local ones. ReportsRequester exists only in Exam, so Information
 * uses that one.
 */
using System.Collections.Generic;
using Resultado.TELBELOR.Entidade.Exam;

namespace Resultado.TELBELOR.Entidade.Receiver
{
    public class Document
    {
        public string type { get; set; }
        public string number { get; set; }
        public string ufExpedition { get; set; }
    }

    public class Header
    {
        public string id { get; set; }
        /// <summary>
        /// The only integer in the header; requestedAt and, further down, birthDate stay as
        /// strings.
        /// </summary>
        public int numberExams { get; set; }
        public string requestedAt { get; set; }
        public Institution institution { get; set; }
        public Protocol protocol { get; set; }
        public Patient patient { get; set; }
    }

    public class Information
    {
        public Report report { get; set; }
        public List<ReportsRequester> reportsRequesters { get; set; }
    }

    public class Institution
    {
        public string token { get; set; }
        public string unitID { get; set; }
    }

    public class Patient
    {
        public string id { get; set; }
        public string name { get; set; }
        public string gender { get; set; }
        public string email { get; set; }
        public string birthDate{ get; set; }
        public List<Document> documents { get; set; }
        public List<Phone> phones { get; set; }
    }

    public class Phone
    {
        public string number { get; set; }
    }

    public class Protocol
    {
        public string identifier { get; set; }
        public string password { get; set; }
    }

    public class Report
    {
        public string data { get; set; }
        public string status { get; set; }
    }

    public class ReceiverRequest
    {
        public Header header { get; set; }
        public Information information { get; set; }
    }

}
