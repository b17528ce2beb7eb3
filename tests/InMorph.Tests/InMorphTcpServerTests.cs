/*
 * InMorphTcpServer is driven over a real loopback socket. Two MLLP frames arrive in one write and
 * a third is split across two writes, and each frame must produce exactly one acknowledgement and
 * one MessageReceived event. The event must carry the message with its NTE picture line removed.
 * The second test checks that Start rejects ports outside 1–65535.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InMorph.Communication;
using InMorph.Parsers;
using Xunit;

namespace InMorph.Tests
{
    public class InMorphTcpServerTests
    {
        private static byte[] Frame(string hl7) => Encoding.UTF8.GetBytes("\x0b" + hl7 + "\x1c\r");

        /// <summary>
        /// The control id is placed in MSH-10, where the acknowledgement must echo it, and the
        /// specimen id becomes "S-" plus that id. The NTE line carries the "Pictures" text that
        /// must be removed.
        /// </summary>
        private static string Message(string controlId) =>
            "MSH|^~\\&|InMorph|Lab|LIS|Lab|20261215101010||ORU^R01|" + controlId + "|P|2.3.1\r" +
            "PID|1|S-" + controlId + "\rOBX|1|NM|WBC^White cells||7.5\rNTE|1|Pictures|iVBORw0KGgo=\r";

        [Fact]
        public async Task AcknowledgesEachFrameAndRaisesItWithoutPictures()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var received = new List<string>();
            // The handler may run off the test thread, so the list is locked and the count of
            // three is awaited through a CountdownEvent.
            var allReceived = new CountdownEvent(3);
            using (var server = new InMorphTcpServer())
            {
                server.MessageReceived += (sender, message) =>
                {
                    lock (received)
                        received.Add(Encoding.UTF8.GetString(message));
                    allReceived.Signal();
                };
                server.Start(port);

                using (var client = new TcpClient("localhost", port))
                {
                    var stream = client.GetStream();
                    // Both frames go out in a single write, so the server must split one buffer at
                    // the frame boundary.
                    var twoFrames = new List<byte>(Frame(Message("A1")));
                    twoFrames.AddRange(Frame(Message("A2")));
                    await stream.WriteAsync(twoFrames.ToArray(), 0, twoFrames.Count);
                    var split = Frame(Message("A3"));
                    // Twenty bytes, then a 200 ms pause, then the rest: the server must keep the
                    // partial frame until its end bytes arrive.
                    await stream.WriteAsync(split, 0, 20);
                    await Task.Delay(200);
                    await stream.WriteAsync(split, 20, split.Length - 20);

                    var acks = new StringBuilder();
                    var buffer = new byte[4096];
                    var timeout = new CancellationTokenSource(5000).Token;
                    // Each acknowledgement ends with 0x1C, so text holding three of them splits
                    // into four parts. Reading continues until that point, and the token is meant
                    // to cancel the read after 5 seconds.
                    while (acks.ToString().Split('\x1c').Length <= 3)
                        acks.Append(Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer, 0, buffer.Length, timeout)));

                    // MSA|AA followed by the control id is an accept acknowledgement for that
                    // specific message.
                    Assert.Contains("MSA|AA|A1\r", acks.ToString());
                    Assert.Contains("MSA|AA|A2\r", acks.ToString());
                    Assert.Contains("MSA|AA|A3\r", acks.ToString());
                }

                Assert.True(allReceived.Wait(5000));
            }

            Assert.Equal(3, received.Count);
            Assert.All(received, message => Assert.DoesNotContain("Pictures", message));
            // The third, split frame must arrive whole, so its specimen id S-A3 still parses.
            Assert.Equal("S-A3", new InMorphOruR01Parser().Parse(received[2]).SpecimenId);
        }

        [Fact]
        public void RefusesPortOutOfRange()
        {
            using (var server = new InMorphTcpServer())
            {
                // 0 and 65536 lie just outside the valid range of 1 to 65535.
                Assert.Throws<ArgumentException>(() => server.Start(0));
                Assert.Throws<ArgumentException>(() => server.Start(65536));
            }
        }
    }
}
