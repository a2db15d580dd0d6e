/*
 * One it entry of the msg document: an id, a text and a type code that both constructors fix at 4.
 */
using System;
using System.Xml.Serialization;

namespace Resultado.TELBELOR.Entidade
{
    [XmlRoot(ElementName = "it")]
    public class It
    {

        /// <summary>
        /// Needed by XmlSerializer; Id stays null and is then left out of the XML, while Tx starts
        /// empty.
        /// </summary>
        public It() {
            this.Tp = 4;
            this.Tx = "";
        }

        public It(String id, String tx)
        {
            this.Id = id;
            this.Tp = 4;
            this.Tx = tx;
        }

        [XmlElement(ElementName = "id")]
        public string Id { get; set; }
        [XmlElement(ElementName = "tp")]
        public int Tp { get; set; }
        [XmlElement(ElementName = "tx")]
        public string Tx { get; set; }
    }
}
