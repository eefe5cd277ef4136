using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    /// <summary>
    /// Utility extensions for the CreditHandlers for the USAT clients
    /// </summary>
    public static class USATExtensions
    {
        //create an instance of the logger from NLog
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();



        /// <summary>
        /// Returns the transaction's own TransactionId when it parses as a long, otherwise a
        /// generated timestamp; on an empty id the timestamp is also written back so later calls
        /// return the same value.
        /// </summary>
        public static long GetUSATTransactionID(this TransactionData transaction)
        {
            //Generate the TransactionId
            long usatTransactionId = TransactionDataExtensions.GenerateTimestamp(transaction);
            if (!string.IsNullOrEmpty(transaction.TransactionId))
            {
                //if the copied variable was set, return that instead
                long parsedTransactionId;
                // A populated but non-numeric id is left unchanged on the transaction, so the
                // returned value and TransactionId differ in that case.
                if (!long.TryParse(transaction.TransactionId, out parsedTransactionId))
                {
                    logger.Error("GetUSATTransactionID: Failure to read populated transactionId:" + transaction.TransactionId + " - defaulting to current Timestamp");
                }
                else
                {
                    usatTransactionId = parsedTransactionId;
                }
            }
            else
            {
                //if it wasn't populated, then we'll populate it with this generated value
                transaction.TransactionId = usatTransactionId.ToString();
            }
            return usatTransactionId;
        }

        /// <summary>
        /// This will take an attributes string from the transaction data and turn it into a Dictionary object
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public static Dictionary<string, string> USATAttributesToDictionary(this string attributes)
        {
            // Splits on '\n' only, so with "\r\n" line endings each value keeps a trailing '\r'.
            // Lines with no '=' or more than one '=' are dropped, e.g. "a=b=c". A repeated key
            // throws ArgumentException, and a null string throws.
            return
                attributes
                .Split('\n')
                .Select(x => x.Split('='))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x.First(), x => x.Last());
        }

        /// <summary>
        /// Returns null when the XML cannot be read; the error is logged rather than thrown, so
        /// callers must check for null.
        /// </summary>
        public static USATCardToken ToUSATCardToken(this string tokenData)
        {
            USATCardToken cardToken = null;
            try
            {
                // Create the XmlSerializer object
                var outputSerializer = new XmlSerializer(typeof(USATCardToken));

                // Read the input XML from the string using a reader
                using (var inputReader = XmlReader.Create(new StringReader(tokenData)))
                {
                    cardToken = (USATCardToken)outputSerializer.Deserialize(inputReader);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to Load USATCardToken from string");
            }

            return cardToken;
        }
        /// <summary>
        /// This extension method translates the EC2AuthResponse message object into a XML string
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static string ToXml(this EPortConnect.EC2AuthResponse response)
        {
            // Create the StringWriter
            StringWriter output = new StringWriter();

            // A serialization failure is logged and whatever was written so far is returned, which
            // may be an empty or partial string.
            try
            {
                // Create the XmlSerializer object
                var outputSerializer = new XmlSerializer(typeof(EPortConnect.EC2AuthResponse));

                // Create the writer and serialize your object to the outputSerializer
                using (var writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    // The XML declaration is omitted so the result can be embedded in other XML or
                    // stored as a fragment.
                    outputSerializer.Serialize(writer, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            // Once you are done just translate the output to Xml in string format
            return output.ToString();
        }

        /// <summary>
        /// This extension method translates the EC2Response message object into a XML string
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static string ToXml(this EPortConnect.EC2Response response)
        {
            // Create the StringWriter
            StringWriter output = new StringWriter();

            // Same pattern as the other ToXml overloads: errors are logged, never thrown.
            try
            {
                // Create the XmlSerializer object
                var outputSerializer = new XmlSerializer(typeof(EPortConnect.EC2Response));

                // Create the writer and serialize your object to the outputSerializer
                using (var writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    outputSerializer.Serialize(writer, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            // Once you are done just translate the output to Xml in string format
            return output.ToString();
        }

        /// <summary>
        /// This extension method translates the EC2TokenResponse message object into a XML string
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static string ToXml(this EPortConnect.EC2TokenResponse response)
        {
            // Create the StringWriter
            StringWriter output = new StringWriter();

            try
            {
                // Create the XmlSerializer object
                var outputSerializer = new XmlSerializer(typeof(EPortConnect.EC2TokenResponse));

                // Create the writer and serialize your object to the outputSerializer
                using (var writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    outputSerializer.Serialize(writer, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            // Once you are done just translate the output to Xml in string format
            return output.ToString();
        }

        /// <summary>
        /// This extension method translates the USATCardToken message object into a XML string
        /// </summary>
        /// <param name="cardToken"></param>
        /// <returns></returns>
        public static string ToXml(this USATCardToken cardToken)
        {
            // Create the StringWriter
            StringWriter output = new StringWriter();

            // On failure the returned string may be empty; callers cannot tell it apart from a
            // successful empty result.
            try
            {
                // Create the XmlSerializer object
                var outputSerializer = new XmlSerializer(typeof(USATCardToken));

                // Create the writer and serialize your object to the outputSerializer
                using (var writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    outputSerializer.Serialize(writer, cardToken);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Card Token Data to XML");
            }


            // Once you are done just translate the output to Xml in string format
            return output.ToString();
        }

        /// <summary>
        /// This extension method translates the EC2CardInfo message object into a XML string
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static string ToXml(this EPortConnect.EC2CardInfo response)
        {
            // Create the StringWriter
            StringWriter output = new StringWriter();

            // Same pattern as the other ToXml overloads: errors are logged, never thrown.
            try
            {
                // Create the XmlSerializer object
                var outputSerializer = new XmlSerializer(typeof(EPortConnect.EC2CardInfo));

                // Create the writer and serialize your object to the outputSerializer
                using (var writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                {
                    outputSerializer.Serialize(writer, response);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            // Once you are done just translate the output to Xml in string format
            return output.ToString();
        }
        /// <summary>
        /// Transform the fixed precision integer into a currency object
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal ToCurrency(this long value)
        {
            // Cents to currency, e.g. 1234 becomes 12.34; decimal division keeps it exact.
            return value / (decimal)100;
        }

        /// <summary>
        /// Transform the fixed precision currency into an integer value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static long ToIntegerCurrency(this decimal value)
        {
            // Currency to cents with midpoints rounded away from zero, e.g. 12.345 becomes 1235
            // and -0.005 becomes -1.
            return (long)Math.Round((100 * value), MidpointRounding.AwayFromZero);
        }
    }
}
