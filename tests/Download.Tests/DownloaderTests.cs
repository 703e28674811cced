using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Garsalix.Net.Download;
using Garsalix.Net.Download.Ftp;
using Garsalix.Net.Download.Http;
using Garsalix.Net.Download.InBrowser;
using Xunit;

namespace Download.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request with what respond writes.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public Server(Func<string, Stream, Task> respond)
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var request = new StringBuilder();
                            while (!request.ToString().EndsWith("\r\n\r\n"))
                            {
                                request.Append((char)stream.ReadByte());
                            }
                            await respond(request.ToString(), stream);
                        }
                    });
                }
            });
        }

        public Server(string response) : this((request, stream) => stream.WriteAsync(Encoding.Latin1.GetBytes(response)).AsTask())
        {
        }

        public Uri Uri => new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/a");

        public static string Response(string status, string headers, string body)
        {
            return $"HTTP/1.1 {status}\r\n{headers}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    public class DownloaderTests
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        private string Target => Path.Combine(_dir, "out", "file");

        private static async Task<byte[]> Run(IDownloader downloader, Uri uri, string target, bool toMemory)
        {
            downloader.Init(uri, target);
            downloader.WriteToMemoryStream = toMemory;
            await downloader.Start();
            if (downloader.Status != DownloadStatus.Success)
            {
                return null;
            }
            return toMemory ? ((MemoryStream)downloader.OutStream).ToArray() : File.ReadAllBytes(target);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task HttpDownloadsWithCharsetAndServerFileName(bool toMemory)
        {
            using var server = new Server(Server.Response("200 OK", "Content-Type: text/plain; charset=iso-8859-1\r\nContent-Disposition: attachment; filename=\"caf\u00e9.txt\"\r\n", "caf\u00e9"));
            var downloader = new HttpDownloader();
            Assert.Equal(Encoding.Latin1.GetBytes("caf\u00e9"), await Run(downloader, server.Uri, Target, toMemory));
            Assert.Equal("iso-8859-1", downloader.Charset.WebName);
            Assert.Equal("caf\u00e9.txt", downloader.ServerFileName);
            Assert.Equal("text/plain; charset=iso-8859-1", downloader.MimeType);
        }

        [Theory]
        [InlineData("404 Not Found", "missing")]
        [InlineData("200 OK", "")]
        public async Task HttpFailsOnAnErrorStatusOrAnEmptyBody(string status, string body)
        {
            using var server = new Server(Server.Response(status, "", body));
            var downloader = new HttpDownloader();
            Assert.Null(await Run(downloader, server.Uri, Target, false));
            Assert.Equal(DownloadStatus.Failed, downloader.Status);
            Assert.False(File.Exists(Target));
        }

        private class Http : HttpDownloader
        {
            public string Temp => TempFile;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task HttpAbortEndsAbortedWithoutTempFile(bool fromAnotherThreadDuringARead)
        {
            var sent = new TaskCompletionSource();
            using var server = new Server(async (request, stream) =>
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 1000)));
                await sent.Task;
            });
            var downloader = new Http();
            downloader.ChunkDownloaded += (s, e) =>
            {
                if (fromAnotherThreadDuringARead)
                {
                    Task.Delay(200).ContinueWith(t => downloader.Abort());
                }
                else
                {
                    downloader.Abort();
                }
            };
            Assert.Null(await Run(downloader, server.Uri, Target, false));
            sent.SetResult();
            Assert.Equal(DownloadStatus.Aborted, downloader.Status);
            Assert.False(File.Exists(downloader.Temp));
            Assert.False(File.Exists(Target));
        }

        [Fact]
        public async Task HttpAbortAfterASuccessfulDownloadDoesNotThrow()
        {
            using var server = new Server(Server.Response("200 OK", "", "done"));
            var downloader = new HttpDownloader();
            Assert.NotNull(await Run(downloader, server.Uri, Target, false));
            downloader.Abort();
        }

        [Theory]
        [InlineData("a.bin", DownloadStatus.Success)]
        [InlineData("none.bin", DownloadStatus.Failed)]
        public async Task FtpDownloadsFromALocalServer(string name, DownloadStatus status)
        {
            File.WriteAllText(Path.Combine(_dir, "a.bin"), "ftp data");
            var port = Server.FreePort();
            var info = new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {_dir}") { RedirectStandardError = true };
            using var ftp = Process.Start(info);
            try
            {
                for (var i = 0; ; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Dispose();
                        break;
                    }
                    catch (SocketException) when (i < 100)
                    {
                        await Task.Delay(50);
                    }
                }
                var downloader = new FtpDownloader();
                var data = await Run(downloader, new Uri($"ftp://127.0.0.1:{port}/{name}"), Target, false);
                Assert.Equal(status, downloader.Status);
                Assert.Equal(status == DownloadStatus.Success ? "ftp data" : null, data == null ? null : Encoding.ASCII.GetString(data));
            }
            finally
            {
                ftp.Kill();
            }
        }

        [Fact]
        public async Task FtpFailsWhenTheTransferEndsBeforeTheAnnouncedLength()
        {
            var control = new TcpListener(IPAddress.Loopback, 0);
            var data = new TcpListener(IPAddress.Loopback, 0);
            control.Start();
            data.Start();
            var dataPort = ((IPEndPoint)data.LocalEndpoint).Port;
            _ = Task.Run(async () =>
            {
                using var client = await control.AcceptTcpClientAsync();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                await writer.WriteLineAsync("220 ready");
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                {
                    if (line.StartsWith("PASV"))
                    {
                        await writer.WriteLineAsync($"227 Entering Passive Mode (127,0,0,1,{dataPort / 256},{dataPort % 256})");
                    }
                    else if (line.StartsWith("RETR"))
                    {
                        await writer.WriteLineAsync("150 Opening data connection (100 bytes).");
                        using (var transfer = await data.AcceptTcpClientAsync())
                        {
                            await transfer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("0123456789"));
                        }
                        await writer.WriteLineAsync("226 Transfer complete");
                    }
                    else
                    {
                        await writer.WriteLineAsync(line.StartsWith("USER") ? "331 password" : line.StartsWith("PASS") ? "230 in" : line.StartsWith("PWD") ? "257 \"/\"" : line.StartsWith("QUIT") ? "221 bye" : "200 ok");
                    }
                }
            });
            var downloader = new FtpDownloader();
            Assert.Null(await Run(downloader, new Uri($"ftp://127.0.0.1:{((IPEndPoint)control.LocalEndpoint).Port}/a.bin"), Target, false));
            Assert.Equal(DownloadStatus.Failed, downloader.Status);
            Assert.False(File.Exists(Target));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task InBrowserReturnsThePageHtmlWithTheCookies(bool toMemory)
        {
            using var server = new Server((request, stream) =>
            {
                var page = "<html><body>" + Regex.Match(request, "Cookie: (.*)\r").Groups[1].Value + "</body></html>";
                return stream.WriteAsync(Encoding.UTF8.GetBytes(Server.Response("200 OK", "Content-Type: text/html\r\n", page))).AsTask();
            });
            var downloader = new InBrowserDownloader { CookieContainer = new CookieContainer() };
            downloader.CookieContainer.Add(server.Uri, new Cookie("session", "42"));
            var html = await Run(downloader, server.Uri, Target, toMemory);
            Assert.Equal("<html><body>session=42</body></html>", Encoding.UTF8.GetString(html));
        }

        [Fact]
        public async Task InBrowserFailsForAPageThatCannotLoad()
        {
            var downloader = new InBrowserDownloader();
            Assert.Null(await Run(downloader, new Uri($"http://127.0.0.1:{Server.FreePort()}/"), Target, true));
            Assert.Equal(DownloadStatus.Failed, downloader.Status);
        }

        [Fact]
        public async Task InBrowserHandsOnAnErrorSavingThePage()
        {
            using var server = new Server(Server.Response("200 OK", "Content-Type: text/html\r\n", "<html></html>"));
            await Assert.ThrowsAsync<ArgumentNullException>(() => Run(new InBrowserDownloader(), server.Uri, null, false).WaitAsync(TimeSpan.FromSeconds(20)));
        }
    }
}
