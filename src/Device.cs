/*
 * The connection to the cash register that every command in Commands runs through. It opens a TCP
 * connection or a serial port as ConnectionOptions says, writes each request as UTF-8 XML text with
 * no framing, and reads one reply until its text forms a whole XML document. Firmware upload also
 * writes raw bytes and reads the register's one-byte acknowledgement. Each member has a blocking
 * and an awaitable form; a reply that does not come within ResponseTimeout ends in an exception.
 * Calls on one Device must not overlap, since each takes the next reply as its own.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using BrataFen.Configuration;
using BrataFen.Extensions;

namespace BrataFen
{
    /// <summary>
    /// Подключение к ККТ по сети или через последовательный порт
    /// </summary>
    public class Device : IDisposable
    {
        private static readonly Logger Logger = new Logger(typeof(Device));

        private readonly ConnectionOptions _options;
        private TcpClient _client;
        private SerialPort _port;
        private Stream _stream;

        public Device(ConnectionOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Подключается к ККТ: Network - по TCP к адресу вида host:port, Serial - к порту по имени
        /// </summary>
        public void Open()
        {
            if (_options.Type == ConnectionType.Serial)
            {
                Logger.Info($"Открытие последовательного порта {_options.Path}");
                _port = new SerialPort(_options.Path) { ReadTimeout = _options.ResponseTimeout, WriteTimeout = _options.ResponseTimeout };
                _port.Open();
                _stream = _port.BaseStream;
                return;
            }

            var separator = _options.Path.LastIndexOf(':');
            if (separator < 0)
                throw new ArgumentException($"Адрес ККТ должен иметь вид host:port: {_options.Path}");

            var host = _options.Path.Substring(0, separator);
            var port = int.Parse(_options.Path.Substring(separator + 1));

            Logger.Info($"Подключение к ККТ {host}:{port}");
            _client = new TcpClient();
            using (var cts = new CancellationTokenSource(_options.ConnectionTimeout))
            {
                try
                {
                    _client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    _client.Dispose();
                    throw new TimeoutException($"Не удалось подключиться к ККТ за {_options.ConnectionTimeout} мс");
                }
            }

            _stream = _client.GetStream();
            _stream.ReadTimeout = _options.ResponseTimeout;
            _stream.WriteTimeout = _options.ResponseTimeout;
        }

        /// <summary>
        /// Отправляет команду в ККТ
        /// </summary>
        public void WriteMessage(string message)
        {
            Logger.Debug($"Запрос: {message}");
            WriteBytes(Encoding.UTF8.GetBytes(message), true);
        }

        public Task WriteMessageAsync(string message)
        {
            Logger.Debug($"Запрос: {message}");
            return WriteBytesAsync(Encoding.UTF8.GetBytes(message), true);
        }

        /// <summary>
        /// Записывает байты как есть; flush - сразу вытолкнуть их в ККТ
        /// </summary>
        public void WriteBytes(byte[] data, bool flush)
        {
            _stream.Write(data, 0, data.Length);
            if (flush)
                _stream.Flush();
        }

        public async Task WriteBytesAsync(byte[] data, bool flush)
        {
            await _stream.WriteAsync(data, 0, data.Length);
            if (flush)
                await _stream.FlushAsync();
        }

        /// <summary>
        /// Читает один ответ ККТ целиком
        /// </summary>
        public XDocument ReadXml()
        {
            var reply = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var count = Read(() => _stream.Read(buffer, 0, buffer.Length));
                var document = Append(reply, buffer, count);
                if (document != null)
                    return document;
            }
        }

        public async Task<XDocument> ReadXmlAsync()
        {
            var reply = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var count = await ReadAsync(buffer, buffer.Length);
                var document = Append(reply, buffer, count);
                if (document != null)
                    return document;
            }
        }

        /// <summary>
        /// Читает один байт подтверждения ККТ
        /// </summary>
        public byte ReadByteRaw()
        {
            var buffer = new byte[1];
            if (Read(() => _stream.Read(buffer, 0, 1)) == 0)
                throw new IOException("ККТ закрыла соединение, не передав ответ");
            return buffer[0];
        }

        public async Task<byte> ReadByteRawAsync()
        {
            var buffer = new byte[1];
            if (await ReadAsync(buffer, 1) == 0)
                throw new IOException("ККТ закрыла соединение, не передав ответ");
            return buffer[0];
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _port?.Dispose();
            _client?.Dispose();
        }

        /// <summary>
        /// Adds what was read to the reply and returns the document once the text looks like XML
        /// and parses as one document; until then it returns null and the caller reads on.
        /// </summary>
        private static XDocument Append(MemoryStream reply, byte[] buffer, int count)
        {
            if (count == 0)
                throw new IOException("ККТ закрыла соединение, не передав ответ");

            reply.Write(buffer, 0, count);
            var text = Encoding.UTF8.GetString(reply.GetBuffer(), 0, (int)reply.Length).Trim();
            if (!text.LooksLikeXml())
                return null;

            try
            {
                var document = XDocument.Parse(text);
                Logger.Debug($"Ответ: {text}");
                return document;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private int Read(Func<int> read)
        {
            try
            {
                return read();
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException && ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                throw new TimeoutException($"ККТ не ответила за {_options.ResponseTimeout} мс");
            }
        }

        private async Task<int> ReadAsync(byte[] buffer, int length)
        {
            using (var cts = new CancellationTokenSource(_options.ResponseTimeout))
            {
                try
                {
                    return await _stream.ReadAsync(buffer.AsMemory(0, length), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException($"ККТ не ответила за {_options.ResponseTimeout} мс");
                }
            }
        }
    }
}
