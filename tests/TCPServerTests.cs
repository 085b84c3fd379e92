/*
 * Exercises the server end to end over loopback with xUnit. PhoneClient acts as a hand-built
 * WebSocket peer: it performs the upgrade handshake, sends raw frames and parses the server's text
 * frames. Tests that start a server subscribe a blocking queue to ConnectionStatusChanged and call
 * waitFor, so each step proceeds only after the server reports the expected state. Console output
 * is redirected once into a shared writer so printed text can be checked. Dispose disconnects any
 * started server after each test, and the airport and exception tests run without a server.
 */
using MFS_Companion.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share the console and the server's ports
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MFS_Companion.Tests
{
    public class TCPServerTests : IDisposable
    {
        private TCPServer server;
        /// <summary>
        /// Static so the single redirection in the static constructor collects output from every
        /// test; its text accumulates across tests.
        /// </summary>
        private static readonly StringWriter console = new StringWriter();
        /// <summary>
        /// Fresh for each test instance; the status handler fills it from whatever thread raises
        /// the event, and waitFor drains it.
        /// </summary>
        private readonly BlockingCollection<ConnectionStatus> statuses = new BlockingCollection<ConnectionStatus>();

        static TCPServerTests()
        {
            // The synchronized wrapper serialises writes that arrive from different threads into
            // the shared writer.
            Console.SetOut(TextWriter.Synchronized(console));
        }

        private void startServer(int port)
        {
            // Loopback is set before setPort so the listener uses an address the test client can
            // reach.
            server = new TCPServer { ipAddress = "127.0.0.1" };
            server.ConnectionStatusChanged += (sender, status) => statuses.Add(status);
            server.setPort(port);
            waitFor(ConnectionStatus.waitingForConnections);
        }

        public void Dispose()
        {
            // Null for tests that never start a server.
            server?.disconnect();
        }

        private void waitFor(ConnectionStatus expected)
        {
            ConnectionStatus status;
            do
            {
                // Statuses other than the expected one are skipped; each take waits up to 5
                // seconds, and a timeout fails the test with the missing status named.
                Assert.True(statuses.TryTake(out status, 5000), "no " + expected);
            }
            while (status != expected);
        }

        [Fact]
        public void StartServesOnTheDefaultPortAndGivesTheConnectionData()
        {
            server = new TCPServer();
            Assert.NotEmpty(server.ipList);
            // The address list is expected to leave out loopback (127.x) and link-local
            // (169.254.x) addresses, and the default address to be its first entry.
            Assert.All(server.ipList, ip => Assert.False(ip.ToString().StartsWith("127.") || ip.ToString().StartsWith("169.254.")));
            Assert.Equal(server.ipList[0].ToString(), server.ipAddress);

            server.ipAddress = "127.0.0.1";
            server.ConnectionStatusChanged += (sender, status) => statuses.Add(status);
            server.connect();
            waitFor(ConnectionStatus.waitingForConnections);
            var data = JObject.Parse(server.generateQRCodeConnectionData());
            Assert.Equal("ws://127.0.0.1", (string)data["url"]);
            Assert.Equal("5012", (string)data["port"]);
            Assert.NotNull(data["pin"]);
            Assert.NotNull(data["token"]);
            // defaultPort matches the 5012 in the connection data; opening a plain TCP connection
            // is enough to raise connected.
            using (new TcpClient("127.0.0.1", TCPServer.defaultPort))
            {
                waitFor(ConnectionStatus.connected);
            }
        }

        [Fact]
        public void AnAddressPastTheListIsIgnoredAndANewPortServesThere()
        {
            startServer(5021);
            // Count is one past the last index, so the address must stay as it was.
            server.selectIP_atIndex(server.ipList.Count);
            Assert.Equal("127.0.0.1", server.ipAddress);
            new TcpClient("127.0.0.1", 5021).Close();

            server.setPort(5022);
            Assert.Equal("5022", (string)JObject.Parse(server.generateQRCodeConnectionData())["port"]);
            new TcpClient("127.0.0.1", 5022).Close();
            // After the move, the old port must refuse connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5021));
        }

        [Fact]
        public void APhoneHandshakesAndItsTextFramesArePrinted()
        {
            startServer(5031);
            using (var phone = new PhoneClient(5031))
            {
                var response = phone.handshake();
                Assert.StartsWith("HTTP/1.1 101", response);
                // The accept value is the one expected for the fixed key that handshake sends.
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", response);

                phone.send(PhoneClient.maskedText("hello from the phone"));
                // A close frame: opcode 8 with the final bit set, then the mask bit with a zero
                // payload length, then the four mask bytes.
                phone.send(new byte[] { 0x88, 0x80, 1, 2, 3, 4 });
                waitFor(ConnectionStatus.disconnected);
            }
            Assert.Contains("hello from the phone", console.ToString());
        }

        /// <summary>
        /// Cases: a one-byte masked text frame whose payload unmasks to byte 3; a lone header byte;
        /// a 16-bit length code with one of its two length bytes; a 64-bit length code with three
        /// of its eight; a five-byte payload with one byte present; and null, which closes the
        /// socket without sending a frame.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x81, 0x81, 1, 2, 3, 4, 3 ^ 1 })]
        [InlineData(new byte[] { 0x81 })]
        [InlineData(new byte[] { 0x81, 0xFE, 0 })]
        [InlineData(new byte[] { 0x81, 0xFF, 0, 0, 0 })]
        [InlineData(new byte[] { 0x81, 0x85, 1, 2, 3, 4, 0 })]
        [InlineData(null)]
        public void AClientEndsOnTheDisconnectionStringAClosedSocketOrABrokenFrameAndTheServerWaitsForTheNext(byte[] frame)
        {
            startServer(5032);
            using (var phone = new PhoneClient(5032))
            {
                phone.handshake();
                if (frame == null)
                {
                    phone.tcp.Close();
                }
                else
                {
                    phone.send(frame);
                }
                waitFor(ConnectionStatus.disconnected);
                // After a disconnect, the server is expected to wait for the next client again.
                waitFor(ConnectionStatus.waitingForConnections);
            }
        }

        [Fact]
        public void APositionUpdateSendsTheNearbyAirportsNearestFirstAndTheClosest()
        {
            startServer(5041);
            using (var phone = new PhoneClient(5041))
            {
                phone.handshake();
                var simData = new SimData { latitude = 51.47, longitude = -0.46 };
                server.updateClientSimulation(ref simData);

                var sent = JObject.Parse(phone.readFrame());
                Assert.Equal(new[] { "EGLL", "EGLC", "EGKK", "EGGW", "EGSS" }, sent["nearAirports"].Select(airport => (string)airport["icao"]));
                Assert.Equal("EGLL", (string)sent["closestAirport"]["icao"]);
                Assert.Equal(51.47, (double)sent["latitude"]);
                // The frame text must equal the serialization of the single entry recorded in
                // simDataSent.
                Assert.Equal(JsonConvert.SerializeObject(server.simDataSent.Single()), sent.ToString(Formatting.None));
            }
        }

        [Fact]
        public void TheClosestAirportIsFoundBeyondTheRange()
        {
            var database = new SQLiteConnectionManager();
            database.connect();
            // No airport lies within 100 nautical miles of 0, -30, yet getClosestAirport still
            // finds one because it applies no range.
            Assert.Empty(database.getCloseByAirportsInRageOf(0, -30, 100));
            Assert.Equal("SBGR", database.getClosestAirport(0, -30).Value.icao);
            database.disconnect();
        }

        [Fact]
        public void ALongResponseIsSentWithTheSixtyFourBitLength()
        {
            startServer(5042);
            using (var phone = new PhoneClient(5042))
            {
                phone.handshake();
                // Each airport carries an 80-character name, so the JSON passes 80,000 bytes, more
                // than the 65,535 a 16-bit length can state, which forces length code 127.
                var airports = Enumerable.Range(0, 1000).Select(i => new Airport { icao = "A" + i, name = new string('x', 80) }).ToList();
                var response = new ServerSimulationResponse(airports, new SimData(), null);
                server.updateClientSimulation(ref response);

                Assert.Equal(JsonConvert.SerializeObject(response), phone.readFrame());
                Assert.Equal(127, phone.lengthCode);
            }
        }

        [Fact]
        public void AReplaySendsOneResponseASecondThenStops()
        {
            startServer(5051);
            using (var phone = new PhoneClient(5051))
            {
                phone.handshake();
                // The second entry omits the airport fields, so they keep their defaults.
                var recorded = JsonConvert.DeserializeObject<List<ServerSimulationResponse>>(
                    "[{\"nearAirports\":[],\"closestAirport\":null,\"latitude\":40.6,\"longitude\":-73.8},{\"latitude\":41.5,\"longitude\":-74.0}]");
                server.broadcastData(recorded);

                Assert.Equal(40.6, (double)JObject.Parse(phone.readFrame())["latitude"]);
                var stopwatch = Stopwatch.StartNew();
                Assert.Equal(41.5, (double)JObject.Parse(phone.readFrame())["latitude"]);
                // The gap between the two frames should be about one second.
                Assert.InRange(stopwatch.ElapsedMilliseconds, 800, 1500);

                Thread.Sleep(1500);
                // Nothing more arrives after the last recorded response, and exactly the two
                // replayed responses are recorded as sent.
                Assert.Equal(0, phone.tcp.Available);
                Assert.Equal(2, server.simDataSent.Count);
            }
        }

        [Fact]
        public void RegisteredExceptionsAreKept()
        {
            var exception = new InvalidOperationException("kept");
            ExceptionService.register(exception);
            Assert.Contains(exception, ExceptionService.registeredExceptions());
            // register is expected to print the message to the console as well as keep the
            // exception.
            Assert.Contains("kept", console.ToString());
        }
    }

    /// <summary>
    /// A minimal WebSocket client in the place of the phone.
    /// </summary>
    class PhoneClient : IDisposable
    {
        public readonly TcpClient tcp;
        /// <summary>
        /// The second header byte of the last frame read: a length of 0 to 125, or 126 or 127 for
        /// an extended length.
        /// </summary>
        public int lengthCode;
        private readonly NetworkStream stream;

        public PhoneClient(int port)
        {
            tcp = new TcpClient("127.0.0.1", port);
            stream = tcp.GetStream();
            // Reads that stall longer than 5 seconds throw instead of hanging the test.
            stream.ReadTimeout = 5000;
        }

        public string handshake()
        {
            // Only the headers the upgrade needs are sent; the reply is read byte by byte up to
            // the blank line, so no frame bytes after it are consumed.
            send(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n"));
            var response = "";
            while (!response.EndsWith("\r\n\r\n"))
            {
                response += (char)read(1)[0];
            }
            return response;
        }

        public void send(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public static byte[] maskedText(string text)
        {
            var mask = new byte[] { 1, 2, 3, 4 };
            // Each payload byte is XORed with the mask byte at its index modulo 4, as WebSocket
            // masking requires.
            var data = Encoding.UTF8.GetBytes(text).Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray();
            // Only payloads up to 125 bytes fit, because the length shares a byte with the mask
            // bit: 20 bytes of text give 0x80 | 20 = 0x94.
            return new byte[] { 0x81, (byte)(0x80 | data.Length) }.Concat(mask).Concat(data).ToArray();
        }

        public string readFrame()
        {
            var header = read(2);
            // Only a single unfragmented text frame is accepted, and server frames are read
            // without a mask key.
            Assert.Equal(0x81, header[0]);
            lengthCode = header[1];
            long length = lengthCode;
            if (lengthCode >= 126)
            {
                // Extended lengths are big-endian: the bytes 0x01 0x2C give (1 << 8) | 0x2C = 300.
                length = read(lengthCode == 126 ? 2 : 8).Aggregate(0L, (value, b) => (value << 8) | b);
            }
            return Encoding.UTF8.GetString(read((int)length));
        }

        private byte[] read(int count)
        {
            var bytes = new byte[count];
            for (int offset = 0; offset < count;)
            {
                // Read may return fewer bytes than requested, hence the loop; zero means the
                // server closed the connection.
                int read = stream.Read(bytes, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return bytes;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
