/*
 * Tests the MelbeRa helpers and the digest-challenge probe. A periodic job keeps running through
 * thrown exceptions until stopped, and a start/stop job runs both its callbacks on one worker
 * thread. MD5 and HMAC-MD5 are checked against known digests. The probe's parsing of an HTTP
 * challenge is checked against a one-shot loopback server. Timing checks use sleeps, so their
 * bounds are loose.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Fensatix.Interact.Data;
using Fensatix.Interact.Server;
using MelbeRa;
using Xunit;

namespace Tests
{
    public class MelbeRaTests
    {
        [Fact]
        public void PeriodicJob_RunsEachPeriodThroughFailuresUntilStopped()
        {
            int runs = 0;
            // The action counts and then throws, so the count can only grow if each failure is
            // caught and the schedule goes on; Interlocked is used because the action runs off the
            // test thread.
            var job = new PeriodicJob(() => { Interlocked.Increment(ref runs); throw new Exception("job failed"); },
                                      TimeSpan.FromMilliseconds(50), false);
            job.Start();
            Thread.Sleep(400);
            job.Stop();
            // At a 50 ms period, 400 ms is about 8 runs; the 3 to 10 range leaves room for
            // scheduler delay.
            Assert.InRange(runs, 3, 10); // a failing run is logged, the next one still comes
            // The pause lets a run already under way finish before sampling, so the next 300 ms
            // (six periods) must add nothing if Stop ended the schedule.
            Thread.Sleep(100);
            int atStop = runs;
            Thread.Sleep(300);
            Assert.Equal(atStop, runs);

            int once = 0;
            new PeriodicJob(() => Interlocked.Increment(ref once), TimeSpan.Zero, true).Start();
            Thread.Sleep(300);
            Assert.Equal(1, once); // a zero period runs the action once
        }

        [Fact]
        public void StartStopJob_RunsStartWithArgsThenStopInTheSameThread()
        {
            string[] seen = null;
            int starts = 0, startThread = 0, stopThread = 0;
            // ManagedThreadId is never 0, so a thread id still 0 means that callback has not run
            // yet.
            var job = new StartStopJob(args => { seen = args; starts++; startThread = Thread.CurrentThread.ManagedThreadId; },
                                       () => stopThread = Thread.CurrentThread.ManagedThreadId,
                                       TimeSpan.FromSeconds(5));
            job.Start(new[] { "a" });
            // Had the second Start been taken, seen would hold "b" and starts would be 2.
            job.Start(new[] { "b" }); // ignored while running
            Thread.Sleep(200);
            Assert.Equal(0, stopThread);
            job.Stop(); // returns once stopAction has run
            Assert.Equal(new[] { "a" }, seen);
            Assert.Equal(1, starts);
            // Start ran on a worker thread, not the caller's, and the stop action ran on that same
            // worker.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, startThread);
            Assert.Equal(startThread, stopThread);
        }

        [Theory] // RFC 1321 appendix A.5; the input is split over the three parts
        [InlineData("", "d41d8cd98f00b204e9800998ecf8427e")]
        [InlineData("abc", "900150983cd24fb0d6963f7d28e17f72")]
        [InlineData("message digest", "f96b697d7cb7938d525a2f31aaf161d0")]
        [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", "d16d604df7ca152656fd5eb070dd5976")]
        [InlineData("12345678901234567890123456789012345678901234567890123456789012345678901234567890", "57edf4a22be3c955ac49da2e2107b67a")]
        public void MD5_Checksum_MatchesRfc1321Vectors(string input, string expected)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(input);
            // The cut points are a = n/3 and b = 5n/6, which exercises Checksum over several
            // parts. For "abc", a=1 and b=2, giving "a", "b", "c". For the 80-byte input they are
            // 26 and 66, giving parts of 26, 40 and 14 bytes, so parts straddle the 64-byte block.
            // The empty input gives three empty parts.
            int a = bytes.Length / 3, b = bytes.Length * 5 / 6;
            byte[] sum = MelbeRa.MD5.Checksum(bytes.Take(a).ToArray(), bytes.Skip(a).Take(b - a).ToArray(), bytes.Skip(b).ToArray());
            // BitConverter writes uppercase pairs joined by dashes, so they are stripped and
            // lowered to match the lowercase hex digest.
            Assert.Equal(expected, BitConverter.ToString(sum).Replace("-", "").ToLower());
        }

        [Fact]
        public void HMAC_MD5_MatchesRfc2104Vectors()
        {
            Assert.Equal("9294727a3638bb1c13f48ef8158bfc9d", HMAC_MD5.CreateDigest(new string('\x0b', 16), "Hi There"));
            Assert.Equal("750c783e6ab0b503eaa86e310a5db738", HMAC_MD5.CreateDigest("Jefe", "what do ya want for nothing?"));
            // A key longer than a block is first hashed (RFC 2104 section 2), as the framework's HMACMD5 does.
            string longKey = new string('k', 80);
            // The expected value comes from the framework's HMACMD5 rather than a fixed string;
            // the 80-byte key is longer than MD5's 64-byte block.
            string expected = BitConverter.ToString(new System.Security.Cryptography.HMACMD5(Encoding.ASCII.GetBytes(longKey))
                                  .ComputeHash(Encoding.ASCII.GetBytes("<1896.697170952@postoffice.example.net>")))
                                  .Replace("-", "").ToLower();
            Assert.Equal(expected, HMAC_MD5.CreateDigest(longKey, "<1896.697170952@postoffice.example.net>"));
        }

        [Theory]
        [InlineData("401 Unauthorized", "WWW-Authenticate: Digest realm=\"interact\", nonce=\"dcd98b7102dd2f0e\", qop=\"auth\"\r\n", true)]
        [InlineData("401 Unauthorized", "", false)]
        [InlineData("404 Not Found", "WWW-Authenticate: Digest realm=\"interact\", nonce=\"dcd98b7102dd2f0e\"\r\n", false)]
        public void RpcAuthenticationRequest_ReadsTheDigestChallenge(string status, string header, bool valid)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the request is built.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string requestLine = null;
            var server = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var request = new StringBuilder();
                    var buffer = new byte[4096];
                    // The probe sends no body, so reading until the blank line after the headers
                    // gets the whole request.
                    while (!request.ToString().Contains("\r\n\r\n"))
                        request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    requestLine = request.ToString().Split('\r')[0];
                    // Content-Length 0 and Connection: close tell the client there is no body to
                    // wait for. Only the 401 case with a Digest header is expected to count as a
                    // challenge; a bare 401 or a 404 carrying the header do not.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + header +
                                                           "Content-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            server.Start();
            try
            {
                var probe = new RpcAuthenticationRequest();
                var login = new ServerLoginInfo { Host = "127.0.0.1", User = "admin", Password = "p1" };
                // A probe aborted before is built again by the next CreateRequest.
                probe.Abort();
                probe.CreateRequest(login, ((IPEndPoint)listener.LocalEndpoint).Port, "/rpc");
                // PostGetResponse is not public, so it is reached by reflection; it sends the
                // request and returns whether the reply was a usable challenge.
                var postGetResponse = typeof(RpcAuthenticationRequest).GetMethod("PostGetResponse", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.Equal(valid, (bool)postGetResponse.Invoke(probe, null));
                // Joining the server thread makes its write to requestLine visible before the
                // assertion, and fails the test if the server hangs past 5 s.
                Assert.True(server.Join(5000));
                // Either an absolute or an origin-form target is accepted; the path must be the
                // given base path followed by /localip.
                Assert.Matches(@"^GET (http://127\.0\.0\.1:\d+)?/rpc/localip HTTP/1\.1$", requestLine);
            }
            finally
            {
                // Stopping the listener in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
