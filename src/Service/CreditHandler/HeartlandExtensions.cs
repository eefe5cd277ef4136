/*
 * Converts three Heartland Portico message types into XML strings, using the same steps for each.
 * An XmlSerializer built for the exact type writes through an XmlWriter into a StringWriter, and
 * the XML declaration is left out. Exceptions are logged through the shared logger and not
 * rethrown. After a failure the caller still gets a string, which may be empty or only partly
 * written.
 */
using NLog;
using Service.CreditHandler.HeartlandPortico;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    public static class HeartlandExtensions
    {
        /// <summary>
        /// Shared by all three methods, and it is their only shared state.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public static string ToXml(this PosResponse response)
        {
            // PosResponse -> string xml
            var strWriter = new StringWriter();
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(PosResponse));
                // Without the declaration the result starts directly at the root element.
                var settings = new XmlWriterSettings() { OmitXmlDeclaration = true };
                // Disposing the XmlWriter flushes it, so the StringWriter holds the full text
                // before it is read.
                using (var xw = XmlWriter.Create(strWriter, settings))
                    xmlSerializer.Serialize(xw, response);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }
            // The StringWriter is created outside the try so this return still runs after a logged
            // failure.
            return strWriter.ToString();
        }

        public static string ToXml(this PosRequestVer10Transaction request)
        {
            // PosRequestVer10Transaction -> string xml
            var strWriter = new StringWriter();
            try
            {
                // A new serializer is built on every call, for the request type rather than the
                // response type.
                var xmlSerializer = new XmlSerializer(typeof(PosRequestVer10Transaction));
                var settings = new XmlWriterSettings() { OmitXmlDeclaration = true };
                using (var xw = XmlWriter.Create(strWriter, settings))
                    xmlSerializer.Serialize(xw, request);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }
            return strWriter.ToString();
        }

        public static string ToXml(this PosRequest request)
        {
            // PosRequest -> string xml
            var strWriter = new StringWriter();
            try
            {
                // Same steps as the other two overloads, here for PosRequest.
                var xmlSerializer = new XmlSerializer(typeof(PosRequest));
                var settings = new XmlWriterSettings() { OmitXmlDeclaration = true };
                using (var xw = XmlWriter.Create(strWriter, settings))
                    xmlSerializer.Serialize(xw, request);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }
            return strWriter.ToString();
        }
    }
}
