/*
 * A host and port pair, used for the data operator, marking operator and key server addresses.
 */
using System;

namespace BrataFen.Models
{
    /// <summary>
    /// Адрес сервера: хост и порт
    /// </summary>
    public class SimpleEndPoint
    {
        public SimpleEndPoint() { }

        /// <summary>
        /// Takes the host and the port of the Uri, such as tcp://host:port.
        /// </summary>
        public SimpleEndPoint(Uri uri)
        {
            Host = uri.Host;
            Port = uri.Port;
        }

        public string Host { get; set; }

        public int Port { get; set; }
    }
}
