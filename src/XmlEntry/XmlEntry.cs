/*
 * Maps XML log files onto objects: a LogEntries root holds repeated LogEntry elements, each with
 * Timestamp and Type attributes and text content. XSerializer converts between such objects and
 * strings, and Settings uses it for its file as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DaldeRel.XmlEntry
{
    [XmlRoot("LogEntries")]
    public class XmlLogEntries
    {
        [XmlElement(ElementName = "LogEntry")]
        public List<XmlLogEntry> Entries = new List<XmlLogEntry>();

        /// <summary>
        /// Reads the whole file into memory before parsing.
        /// </summary>
        public static XmlLogEntries FromFile(string filename)
        {
            return (XmlLogEntries)XSerializer.DeSerialize(typeof(XmlLogEntries), File.ReadAllText(filename));
        }
    }

    [XmlRoot("LogEntry")]
    public class XmlLogEntry
    {
        [XmlAttribute("Timestamp")]
        public string EntryTime;
        [XmlAttribute("Type")]
        public string EntryType;
        [XmlText]
        public string EntryContent;
    }

    public class XSerializer
    {

        public static object DeSerialize(Type type, String Xml)
        {
            XmlSerializer s = new XmlSerializer(type);
            var data = System.Text.Encoding.UTF8.GetBytes(Xml);
            MemoryStream memoryStream = new MemoryStream(data );
            // DTD processing is prohibited and no resolver is set, so a document that contains a
            // DOCTYPE makes the reader throw instead of being parsed.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(memoryStream, readerSettings))
                return s.Deserialize(reader);
        }
        public static string Serialize(Type type,object o)
        {
            XmlSerializer xs = new XmlSerializer(type);
            MemoryStream memoryStream = new MemoryStream();
            xs.Serialize(memoryStream, o);
            byte[] xmlDataAsBytes = memoryStream.ToArray();
            memoryStream.Close();
            // The stream bytes are decoded as UTF-8 to produce the returned string.
            return System.Text.Encoding.UTF8.GetString(xmlDataAsBytes, 0, xmlDataAsBytes.Length);
        }
    }
}
