/*
 * Parses the XML reply of a seller API call into an echo of the request, with its query and named
 * arguments, and a list of errors. Errors is assigned only when the reply has a result element
 * with an errors child; an errors element without entries gives an empty list. Read and Error both
 * return false in every case.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Draderel.Utils;

namespace Draderel.Marketplace.Hitmeister
{
    /// <summary>
    /// Holds the query and arguments echoed back by the API. The constructor starts an empty
    /// argument dictionary so Read can add to it directly.
    /// </summary>
    public class Request
    {
        public string Query { get; set; }
        public Dictionary<string, string> Arguments { get; set; }

        public Request()
        {
            Arguments = new Dictionary<string, string>();
        }
    }

    public class Error
    {
        public string Id { get; set; }
        public string Text { get; set; }
    }

    public class HitmeisterResponse : IResponseReader
    {
        public Request Request { get; set; }
        public List<Error> Errors { get; set; }

        public bool Read(string url, string response)
        {
            var buffer = new XmlDocument();
            // With no resolver, external entities and DTDs referenced in the reply are not
            // fetched.
            buffer.XmlResolver = null;
            // Malformed XML makes LoadXml throw an XmlException out of Read.
            buffer.LoadXml(response);

            var root = buffer.DocumentElement;
            if (root != null)
            {
                var requestNode = root.SelectSingleNode("request");
                if (requestNode != null)
                {
                    Request = new Request { Query = XmlUtils.GetString(requestNode, "query") };

                    var argumentsNode = requestNode.SelectSingleNode("arguments");
                    if (argumentsNode != null)
                    {
                        // An argument without a name goes under an empty key, and a repeated name
                        // overwrites the earlier value.
                        var argumentNodes = argumentsNode.SelectNodes("argument");
                        if (argumentNodes != null)
                            foreach (XmlNode argumentNode in argumentNodes)
                                Request.Arguments[XmlUtils.GetAttributeValue(argumentNode, "name") ?? string.Empty] = XmlUtils.GetAttributeValue(argumentNode, "value") ?? string.Empty;
                    }
                }

                var resultNode = root.SelectSingleNode("result");
                if (resultNode != null)
                {
                    var errorsNode = resultNode.SelectSingleNode("errors");
                    if (errorsNode != null)
                    {
                        var errorNodes = errorsNode.SelectNodes("error");

                        Errors = new List<Error>();

                        if (errorNodes != null)
                            foreach (XmlNode errorNode in errorNodes)
                            {
                                // Each error keeps its id attribute and the full inner text of its
                                // element.
                                var error = new Error
                                {
                                    Id = XmlUtils.GetAttributeValue(errorNode, "id"),
                                    Text = errorNode.InnerText
                                };

                                Errors.Add(error);
                            }
                    }
                }
            }

            return false;
        }

        public bool Error(string url, Exception e)
        {
            return false;
        }
    }
}
