/*
 * Stand-in for the fiscal cash register, which these machines lack. It is not the register's
 * firmware: it is a plain program that listens on 127.0.0.1 and answers the library's XML
 * requests from its own state in memory (Register.cs), so that every command of the library runs
 * for real through Device. It serves one connection after another.
 *
 * Start: dotnet run --project stubs/DeviceStandIn -- PORT   (0 takes a free port and prints it)
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// Заглушка ККТ: TCP-сервер на 127.0.0.1, отвечающий на команды библиотеки
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        // Attribute values that the library writes without quotes, such as LENGTH=200; quoted
        // strings are matched first so that their contents stay as they are.
        private static readonly Regex UnquotedAttribute = new Regex("\"[^\"]*\"|'[^']*'|\\b(\\w+)=([^\\s\"'/>]+)");

        private readonly TcpListener _listener;

        public StandInServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public Register Register { get; } = new Register();

        public static void Main(string[] args)
        {
            using (var server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"Заглушка ККТ слушает 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // the listener was stopped
                    return;
                }

                using (client)
                {
                    try
                    {
                        Session(client.GetStream());
                    }
                    catch (IOException)
                    {
                        // the library closed the connection
                    }
                }
            }
        }

        /// <summary>
        /// Reads requests until the connection closes; each request is read until its text parses
        /// as one XML document, and gets one reply.
        /// </summary>
        private void Session(Stream stream)
        {
            var request = new MemoryStream();
            var buffer = new byte[4096];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                request.Write(buffer, 0, count);
                var text = Encoding.UTF8.GetString(request.GetBuffer(), 0, (int)request.Length).Trim();
                if (!text.StartsWith("<") || !text.EndsWith(">"))
                    continue;

                XDocument xml;
                try
                {
                    xml = XDocument.Parse(UnquotedAttribute.Replace(text,
                        m => m.Groups[1].Success ? $"{m.Groups[1].Value}=\"{m.Groups[2].Value}\"" : m.Value));
                }
                catch (XmlException)
                {
                    continue;
                }

                request.SetLength(0);
                var reply = Encoding.UTF8.GetBytes(Register.Handle(xml).ToString(SaveOptions.DisableFormatting));
                stream.Write(reply, 0, reply.Length);

                if (Register.UploadLength > 0)
                    Upload(stream);
            }
        }

        /// <summary>
        /// Takes the raw chunks that follow WriteFWBlock: at most 256 data bytes and their XOR
        /// byte each, answered by 0x06 when the XOR matches and 0x15 otherwise.
        /// </summary>
        private void Upload(Stream stream)
        {
            var image = new MemoryStream();
            var remaining = Register.UploadLength;
            Register.UploadLength = 0;
            while (remaining > 0)
            {
                var chunk = new byte[Math.Min(256, remaining) + 1];
                stream.ReadExactly(chunk, 0, chunk.Length);
                var xor = chunk.Take(chunk.Length - 1).Aggregate(0, (current, b) => current ^ b);
                if (xor != chunk[chunk.Length - 1])
                {
                    stream.WriteByte(0x15);
                    return;
                }

                image.Write(chunk, 0, chunk.Length - 1);
                remaining -= chunk.Length - 1;
                stream.WriteByte(0x06);
            }

            Register.StoreImage(image.ToArray());
        }
    }
}
