using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// Answers one HTTP request on 127.0.0.1 with a fixed status and body, and keeps what it got.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Task<string> Received;

        public LocalServer(string status, string body)
        {
            Listener.Start();
            Received = Task.Run(async () =>
            {
                using (var client = await Listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var request = new StringBuilder();
                    int length = 0;
                    string line;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    {
                        request.AppendLine(line);
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15).Trim());
                    }
                    var content = new char[length];
                    int read = 0;
                    while (read < length) read += await reader.ReadAsync(content, read, length - read);
                    request.AppendLine().Append(content);

                    var bytes = Encoding.UTF8.GetBytes(body);
                    var head = $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(bytes);
                    return request.ToString();
                }
            });
        }

        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;
        public string Url => $"http://127.0.0.1:{Port}/api";

        public void Dispose() => Listener.Stop();
    }
}
