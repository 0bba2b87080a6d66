/*
 * Integration tests for sign-in, session storage, token revocation, status and ranged downloads,
 * run against a Python stub server. StandIn is one xUnit collection fixture shared by every class
 * in the "server" collection. It starts the stub on a free loopback port and waits until the stub
 * accepts TCP connections. Auth keeps its state in static members, so each ServerTests constructor
 * logs out first. Tests sign in through Auth and then call Client or the stub's endpoints directly
 * with the bearer token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Xunit;

namespace EG.Tests
{
    /// <summary>
    /// Starts stubs/server.py on a free loopback port and points EG_SITE at it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        internal readonly string Stubs;
        readonly Process server;

        public StandIn()
        {
            // Walks up from the test output folder until a folder containing stubs/server.py is
            // found. TrimEnd('/') makes GetDirectoryName return the parent rather than the same
            // path when there is a trailing slash.
            string folder=AppDomain.CurrentDomain.BaseDirectory;
            while(!File.Exists(Path.Combine(folder,"stubs","server.py"))) folder=Path.GetDirectoryName(folder.TrimEnd('/'));
            Stubs=Path.Combine(folder,"stubs");
            // Binding to port 0 lets the OS pick a free port. The listener is stopped right away
            // so that python can bind that port.
            var probe=new TcpListener(IPAddress.Loopback,0); probe.Start();
            int port=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            server=Process.Start(new ProcessStartInfo("python3",$"\"{Path.Combine(Stubs,"server.py")}\" {port}"){UseShellExecute=false});
            // Polls every 100 ms until a TCP connect succeeds. The filter swallows SocketException
            // only for the first 20 s; after that the exception escapes and the fixture fails.
            for(var clock=Stopwatch.StartNew();;Thread.Sleep(100))
                try { using(new TcpClient("127.0.0.1",port)) break; }
                catch(SocketException) when(clock.ElapsedMilliseconds<20000) { }
            // HttpWebRequest calls to the stub's https address use TLS 1.2 from here on.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            Environment.SetEnvironmentVariable("EG_SITE","https://localhost:"+port);
        }

        public void Dispose() { server.Kill(); server.Dispose(); }
    }

    /// <summary>
    /// One StandIn instance serves the whole collection. xUnit also runs the tests of one
    /// collection one at a time, which the shared static Auth state needs.
    /// </summary>
    [CollectionDefinition("server")] public class ServerCollection : ICollectionFixture<StandIn> { }

    [Collection("server")]
    public class ServerTests
    {
        readonly StandIn standIn;
        public ServerTests(StandIn standIn) { this.standIn=standIn; Auth.Logout(); }

        /// <summary>
        /// remember defaults to true, so SignIn() stores a session file that the restore test
        /// checks for.
        /// </summary>
        static void SignIn(bool remember=true) { Auth.Login("player_one","correct-horse-1",CancellationToken.None,remember); }

        /// <summary>
        /// Returns the HTTP status of /api/launcher/me for the given token. A non-success status
        /// makes GetResponse throw WebException, so the code is read from e.Response instead.
        /// </summary>
        static int Me(string token)
        {
            var request=(HttpWebRequest)WebRequest.Create(Client.Site+"/api/launcher/me");
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
            try { using(var response=(HttpWebResponse)request.GetResponse()) return (int)response.StatusCode; }
            catch(WebException e) { using(var response=(HttpWebResponse)e.Response) return (int)response.StatusCode; }
        }

        [Fact]
        public void SignInWithRememberIsRestoredOnTheNextStart()
        {
            SignIn();
            Assert.True(File.Exists(Path.Combine(Client.Base,"session-ru.bin")));
            Assert.True(Auth.Restore(CancellationToken.None));
            Assert.Equal("player_one",Auth.Username);
            // Passes as long as PreparePlay does not throw with the restored session.
            Client.PreparePlay(CancellationToken.None);
        }

        [Fact]
        public void SignInIsRefusedForAWrongPasswordOrAnInactiveAccount()
        {
            var wrong=Assert.ThrowsAny<UnauthorizedAccessException>(()=>Auth.Login("player_one","wrong-password-1",CancellationToken.None));
            Assert.Equal("Неверное имя пользователя или пароль.",wrong.Message);
            var inactive=Assert.ThrowsAny<UnauthorizedAccessException>(()=>Auth.Login("sleeper","sleeper-pass-1",CancellationToken.None));
            Assert.Equal("Активируйте личный ключ в аккаунте на сайте и войдите снова.",inactive.Message);
            // A refused login must leave no signed-in user behind.
            Assert.Null(Auth.Username);
        }

        [Fact]
        public void LogoutRemovesTheSessionAndRevokesTheToken()
        {
            SignIn();
            string token=Auth.Token;
            Assert.Equal(200,Me(token));
            Auth.Logout();
            Assert.False(File.Exists(Path.Combine(Client.Base,"session-ru.bin")));
            Assert.False(Auth.Restore(CancellationToken.None));
            // Revocation may lag, so this polls up to 50 × 100 ms (5 s) while the token still gets
            // 200, then requires 401.
            for(int i=0;i<50 && Me(token)==200;i++) Thread.Sleep(100);
            Assert.Equal(401,Me(token));
        }

        [Fact]
        public void PingShowsTheStandInStatus()
        {
            Status status=Client.Ping();
            // These values are the stub's fixed status.
            Assert.True(status.duel); Assert.False(status.team); Assert.Equal(42,status.online);
        }

        [Fact]
        public void CheckNeedsASessionAndRefusesTheStandInSignature()
        {
            // Without a session Check throws SessionDeniedException. After sign-in it gets as far
            // as verifying the stub's signature, which fails.
            Assert.Throws<SessionDeniedException>(()=>Client.Check(CancellationToken.None));
            SignIn(false);
            var error=Assert.Throws<InvalidDataException>(()=>Client.Check(CancellationToken.None));
            Assert.Equal("Подпись обновления не подтверждена. Установка остановлена.",error.Message);
        }

        [Fact]
        public void RangeReturnsExactlyThePartAskedFor()
        {
            SignIn(false);
            var request=(HttpWebRequest)WebRequest.Create(Client.Site+"/updates/manifest.json");
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+Auth.Token;
            Release release;
            using(var response=request.GetResponse())
                release=Release.Read<Release>(Convert.FromBase64String(Release.Read<Envelope>(ReadAll(response.GetResponseStream())).payload));
            // The entry's offset and compressed length should give exactly one gzip member, which
            // decompresses to the stub's copy of that file.
            Entry entry=release.files[1];
            using(var part=Client.Range(release,entry.offset,entry.compressed,CancellationToken.None))
            using(var gzip=new GZipStream(part,CompressionMode.Decompress))
                Assert.Equal(File.ReadAllBytes(Path.Combine(standIn.Stubs,"game",entry.path)),ReadAll(gzip));
            // This range starts 5 bytes before release.download and asks for 10 bytes, so it would
            // end 5 bytes past release.download; Range must refuse it.
            var past=Assert.Throws<InvalidDataException>(()=>Client.Range(release,release.download-5,10,CancellationToken.None));
            Assert.Equal("Ошибочный диапазон загрузки.",past.Message);
        }

        static byte[] ReadAll(Stream stream) { using(var data=new MemoryStream()) { stream.CopyTo(data); return data.ToArray(); } }
    }
}
