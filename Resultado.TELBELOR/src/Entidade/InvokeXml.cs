/*
 * Maps a msg element holding repeated it elements to and from XML text through XmlSerializer.
 * ToXML writes the current list and LoadFromXMLString reads one back, so text produced by one can
 * be fed to the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Resultado.TELBELOR.Entidade
{
    [XmlRoot(ElementName = "msg")]
    public class InvokeXml
    {

        public InvokeXml() {

            // Starting with an empty list means a new instance serializes to an empty msg element
            // and callers can Add without a null check.
            It = new List<It>();

        }

        [XmlElement(ElementName = "it")]
        public List<It> It { get; set; }

        /// <summary>
        /// Transforma a classe em XML
        /// </summary>
        public string ToXML()
        {
            // No declaration and indented output: one It with id 7 and text ok gives a msg element
            // holding an it element with <id>7</id>, <tp>4</tp> and <tx>ok</tx>.
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                OmitXmlDeclaration = true
            };
            // The single empty namespace mapping stops the serializer from adding xmlns:xsi and
            // xmlns:xsd to the root element.
            var namespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            using (var stream = new System.IO.StringWriter())
            using (var writer = XmlWriter.Create(stream, settings))
            {
                var serializer = new XmlSerializer(this.GetType());

                serializer.Serialize(writer, this, namespaces);
                return stream.ToString();
            }
        }
        /// <summary>
        /// Deserializa um XML para a classe InvokeXml
        /// </summary>
        /// <param name="xmlText">String com o XML</param>
        public static InvokeXml LoadFromXMLString(string xmlText)
        {
            using (var stringReader = new System.IO.StringReader(xmlText))
            {
                var serializer = new XmlSerializer(typeof(InvokeXml));

                // Malformed XML makes Deserialize throw; the as-cast yields null only if the
                // result is not an InvokeXml.
                return serializer.Deserialize(stringReader) as InvokeXml;
            }
        }
    }

}
