/*
 * Runs a single-client WebSocket server over a raw TcpListener that pushes flight simulation
 * updates, with nearby airports added from a SQLite lookup, to a connected client as JSON text
 * frames. The constructor picks the first usable IPv4 address, and connect starts the listener
 * plus a background accept thread. That thread serves one client at a time in handleClient,
 * answering the HTTP upgrade handshake and then reading frames until the peer leaves. Updates
 * arrive through updateClientSimulation, are logged in simDataSent and, while a client is
 * connected, are written on a fresh thread per message. broadcastData replays a stored list
 * through the same path once per second, and disconnect tears everything down so that connect can
 * run again.
 */
using MFS_Companion.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MFS_Companion
{
    class TCPServer
    {

        /// <summary>
        /// Replaced on every connect and set to null by disconnect; acceptLoop keeps running only
        /// while it is non-null.
        /// </summary>
        TcpListener server;
        Thread acceptThread;
        /// <summary>
        /// The current client and its stream are set by handleClient on the accept thread and
        /// cleared in its finally block; other threads copy them before use.
        /// </summary>
        NetworkStream connectionStream = null;
        TcpClient client = null;
        /// <summary>
        /// Dotted IPv4 string that the listener binds to and the QR data advertises; it always
        /// comes from ipList.
        /// </summary>
        public String ipAddress;

        /// <summary>
        /// Replay timer created by broadcastData; it is null when no replay is running.
        /// </summary>
        System.Threading.Timer timer;

        internal SQLiteConnectionManager databaseManager;

        /// <summary>
        /// Raised from the accept thread, so handlers run off the UI thread.
        /// </summary>
        public event EventHandler<ConnectionStatus> ConnectionStatusChanged;


        private static List<IPAddress> GetUsableIPAddresses()
        {
            var ips = new List<IPAddress>();

            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up);

            foreach (var ni in interfaces)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                var props = ni.GetIPProperties();
                if (props == null) continue;

                foreach (var ua in props.UnicastAddresses)
                {
                    var addr = ua.Address;
                    if (addr == null) continue;
                    // Only IPv4 passes, matching the InterNetwork sockets opened in
                    // IsPortFreeOnIp.
                    if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(addr)) continue;

                    // Skip APIPA (169.254.x.x)
                    var ip = addr.ToString();
                    if (ip.StartsWith("169.254.")) continue;

                    ips.Add(addr);
                }
            }

            return ips;
        }

        /// <summary>
        /// Checks if a port on a given IP is pickable.
        /// </summary>
        private static bool IsPortFreeOnIp(IPAddress ip, int port)
        {
            try
            {
                // Binding a throwaway socket and disposing it at once tests the port without
                // holding it; any SocketException from Bind, such as the port being taken, reads
                // as not free.
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    s.Bind(new IPEndPoint(ip, port));
                }
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Every response from either updateClientSimulation overload is appended here, connected
        /// or not, so the list grows for the life of the server.
        /// </summary>
        public List<ServerSimulationResponse> simDataSent = new List<ServerSimulationResponse>();

        /// <summary>
        /// Index of the next replay item, advanced by timerCallback and reset by broadcastData.
        /// </summary>
        private int currentMockIndex = 0;
        private List<ServerSimulationResponse> simDataMocked = new List<ServerSimulationResponse>();

        public List<IPAddress> ipList = new List<IPAddress>();

        public const int defaultPort = 5012;

        /// <summary>
        /// Port used by the next connect; setPort changes it and reconnects.
        /// </summary>
        private int currentPort = defaultPort;
        public TCPServer()
        {
            databaseManager = new SQLiteConnectionManager();
            ipList = new List<IPAddress>();
            ipList.AddRange(GetUsableIPAddresses());
            // Construction fails when no usable address exists, so callers must handle this
            // exception; otherwise the first address found becomes the bind address.
            if (ipList.Count == 0) {
                throw new Exception("No IP Addresses available. Check your firewall.");
            }
            ipAddress = ipList.First().ToString();
        }

        /// <summary>
        /// Sets the current port and issues a reconnect.
        /// </summary>
        public void setPort(int newPort)
        {
            currentPort = newPort;
            // reconnect restarts the listener at once, so a port already in use makes
            // TcpListener.Start throw from here.
            reconnect();
        }

        public int getCurrentPort()
        {
            return currentPort;
        }

        /// <summary>
        /// Let the user select from the list of available IP addresses.
        /// </summary>
        public void selectIP_atIndex(int index)
        {
            // Indices at or past the end of ipList are ignored and leave the current binding
            // running.
            if (index >= ipList.Count) return;

            IPAddress selectedAddress = ipList[index];
            this.ipAddress = selectedAddress.ToString();
            // The old listener is stopped first because connect builds a new one on the new
            // address.
            disconnect();
            connect();
        }

        public Boolean isConnected
        {
            // All three conditions must hold; disconnect and handleClient's finally block clear
            // client and stream together.
            get { return client != null && client.Connected && connectionStream != null; }
        }

        public void connect()
        {
            server = null;
            server = new TcpListener(IPAddress.Parse(ipAddress), currentPort);
            // Start binds the address and port; startListening then creates the accept thread only
            // if none is alive.
            server.Start();
            startListening();
            Console.WriteLine("Server Started!");
        }

        private ServerSimulationResponse generateResponseWithAirports(SimData simData) 
        {
            // The database is opened and closed around every update, so each call pays a connect
            // and two queries; 100 is passed as the range argument unchanged.
            databaseManager.connect();
            List<Airport> nearAirports = databaseManager.getCloseByAirportsInRageOf(simData.latitude, simData.longitude, 100);
            // closestAirport may be null and is handed to the response as is.
            Airport? closestAirport = databaseManager.getClosestAirport(simData.latitude, simData.longitude);
            databaseManager.disconnect();
            var response = new ServerSimulationResponse(nearAirports, simData, closestAirport);
            return response;
        }

        public void disconnect()
        {
            // Detach server before closing so the accept thread doesn't race a disposed handle
            var currentServer = server;
            server = null;

            try
            {
                // Close may throw on a broken socket; the error is logged so the rest of the
                // teardown still runs.
                client?.Close();
            }
            catch (Exception ex)
            {
                ExceptionService.register(ex);
            }

            client = null;
            connectionStream = null;

            try
            {
                currentServer?.Stop();
            }
            catch (Exception ex)
            {
                ExceptionService.register(ex);
            }

            // The accept thread cannot wait for itself, so the join is skipped there; elsewhere it
            // waits at most one second for that thread to leave AcceptTcpClient or handleClient.
            if (acceptThread != null && Thread.CurrentThread != acceptThread)
            {
                acceptThread.Join(1000);
            }

            // Clearing the reference lets the next startListening create a fresh thread.
            acceptThread = null;

            Console.WriteLine("Server Stopped");
        }

        public string generateQRCodeConnectionData()
        {
            var pin = "not provided yet";
            var connectiondata = new QRCodeConnectionData($"ws://{ipAddress}", currentPort.ToString(), pin, "token");
            return JsonConvert.SerializeObject(connectiondata, Newtonsoft.Json.Formatting.Indented);
        }

        public void reconnect()
        {
            disconnect();
            connect();
        }

        public void startListening()
        {
            // Guards against a second accept thread while one is still alive.
            if (acceptThread != null && acceptThread.IsAlive)
            {
                return;
            }

            acceptThread = new Thread(acceptLoop);
            // A background thread does not keep the process alive at exit.
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void updateClientSimulation(ref SimData simulation)
        {
           
            // The airport lookup runs on the caller's thread before the connection check, so it
            // happens even with no client.
            ServerSimulationResponse response = generateResponseWithAirports(simulation);
            simDataSent.Add(response);
            if (!isConnected) { 
                return;
            }

            var simulationAsJSON = JsonConvert.SerializeObject(response);
            // Serialization stays on the caller's thread; only the socket write moves to a new
            // thread, one per update.
            new Thread(() => writeToStream(simulationAsJSON)).Start();
        }

        public void updateClientSimulation(ref ServerSimulationResponse simulationData)
        {
            // The ref parameter is only read; nothing is written back to the caller.
            simDataSent.Add(simulationData);
            if (!isConnected)
            {
                return;
            }

            var simulationAsJSON = JsonConvert.SerializeObject(simulationData);
            new Thread(() => writeToStream(simulationAsJSON)).Start();
        }

        /// <summary>
        /// Does what you should expect: allows a way to retrieve a message to send as WebSocket protocol
        /// </summary>
        private byte[] EncodeMessageToSend(string message)
        {
            // Builds one unmasked frame: header byte 129 sets the final-fragment bit and the text
            // opcode, followed by a length field sized to the payload. A 10-byte payload gives
            // 129, 10 and the data, 12 bytes in all; a 300-byte payload gives 129, 126, 1, 44 and
            // the data, 304 bytes, since 300 is 0x012C.
            byte[] response;
            byte[] bytesRaw = Encoding.UTF8.GetBytes(message);
            byte[] frame = new byte[10];

            int indexStartRawData = -1;
            int length = bytesRaw.Length;

            frame[0] = 129;
            if (length <= 125)
            {
                frame[1] = (byte)length;
                indexStartRawData = 2;
            }
            else if (length >= 126 && length <= 65535)
            {
                frame[1] = 126;
                frame[2] = (byte)((length >> 8) & 255);
                frame[3] = (byte)(length & 255);
                indexStartRawData = 4;
            }
            else
            {
                // Payloads over 65535 bytes use the 8-byte length; an int length fits in 32 bits,
                // so the upper four bytes stay zero.
                frame[1] = 127;
                frame[2] = 0;
                frame[3] = 0;
                frame[4] = 0;
                frame[5] = 0;
                frame[6] = (byte)((length >> 24) & 255);
                frame[7] = (byte)((length >> 16) & 255);
                frame[8] = (byte)((length >> 8) & 255);
                frame[9] = (byte)(length & 255);

                indexStartRawData = 10;
            }

            // The response holds exactly the header plus the payload, and the two loops copy them
            // in that order.
            response = new byte[indexStartRawData + length];

            int i, reponseIdx = 0;

            //Add the frame bytes to the reponse
            for (i = 0; i < indexStartRawData; i++)
            {
                response[reponseIdx] = frame[i];
                reponseIdx++;
            }

            //Add the data bytes to the response
            for (i = 0; i < length; i++)
            {
                response[reponseIdx] = bytesRaw[i];
                reponseIdx++;
            }

            return response;
        }

        private void writeToStream(string message)
        {
            // Keep the client and its stream so that the read loop clearing them can't break this write
            var currentClient = client;
            var currentStream = connectionStream;
            try
            {
                // A missing or closed client makes the call a silent no-op.
                if (currentClient != null && currentClient.Connected && currentStream != null)
                {
                    //The message should go through a websocket encoder; After that then send will happen
                    byte[] simulationData = EncodeMessageToSend(message);
                    // Each update writes on its own thread: one frame at a time
                    lock (currentStream)
                    {
                        currentStream.Write(simulationData, 0, simulationData.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionService.register(ex);
                // Closing the client makes handleClient's pending Read fail, so its finally block
                // clears the fields; startListening starts a thread only if the accept thread has
                // died.
                currentClient?.Close();
                startListening();
            }
        }

        private void acceptLoop()
        {
            // Runs on the accept thread; handleClient is called inline, so no second client is
            // accepted until the first has gone.
            while (server != null)
            {
                try
                {
                    Console.WriteLine("Will listen for connections...");
                    // Announced before each blocking accept, including after every client leaves.
                    ConnectionStatusChanged?.Invoke(this, ConnectionStatus.waitingForConnections);

                    TcpClient newClient = server.AcceptTcpClient();
                    handleClient(newClient);
                }
                catch (Exception ex)
                {
                    ExceptionService.register(ex);
                    // Server closed while we were blocked in AcceptTcpClient (intentional disconnect) -> exit quietly
                    if (server == null) return;
                    // Transient accept failure: log and keep accepting
                    Console.WriteLine("Accept failed, retrying: " + ex.Message);
                }
            }
        }

        /// <summary>Enables OS-level TCP keepalive so dead peers (e.g. client killed via Task Manager)
        /// are detected and the blocked Read throws instead of hanging forever.</summary>
        private static void enableKeepAlive(Socket socket)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                // struct tcp_keepalive { u_long onoff; u_long keepalivetime; u_long keepaliveinterval; }  -> 12 bytes, little-endian
                var keepAliveValues = new byte[12];
                BitConverter.GetBytes((uint)1).CopyTo(keepAliveValues, 0);       // enable
                BitConverter.GetBytes((uint)15000).CopyTo(keepAliveValues, 4);   // idle time before first probe: 15s
                BitConverter.GetBytes((uint)3000).CopyTo(keepAliveValues, 8);    // interval between probes: 3s

                // IOControl applies the custom timings; any failure is logged and the connection
                // proceeds anyway.
                socket.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
            }
            catch (Exception ex)
            {
                ExceptionService.register(ex);
            }
        }

        private void handleClient(TcpClient newClient)
        {
            // The client is published before its stream exists, so isConnected stays false until
            // GetStream succeeds below.
            client = newClient;
            connectionStream = null;
            try
            {
                ConnectionStatusChanged?.Invoke(this, ConnectionStatus.connected);
                Console.WriteLine("Client Connected");

                connectionStream = client.GetStream();
                // Called after GetStream, so keepalive probes can end the blocking Read if the
                // peer vanishes.
                enableKeepAlive(client.Client);

                // Each Read is treated as one complete unit, either the whole handshake request or
                // one whole frame, and 8192 bytes bounds what a single read can hold.
                byte[] bytes = new byte[8192];

                // Blocking read loop. Exits when the client disconnects (Read returns 0 or throws)
                // or is killed (keepalive probes detect the dead connection and Read throws).
                while (true)
                {
                    int bytesRead;
                    try
                    {
                        bytesRead = connectionStream.Read(bytes, 0, bytes.Length);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("Client read failed, disconnecting: " + ex.Message);
                        break;
                    }

                    // 0 bytes = the peer closed the socket gracefully
                    if (bytesRead == 0)
                    {
                        Console.WriteLine("Client closed connection gracefully");
                        break;
                    }

                    var part = new byte[bytesRead];
                    Array.Copy(bytes, part, bytesRead);

                    var s = Encoding.UTF8.GetString(part);

                    // A GET at the start marks the upgrade request; anything else is parsed as a
                    // WebSocket frame.
                    if (Regex.IsMatch(s, "^GET", RegexOptions.IgnoreCase))
                    {
                        Console.WriteLine("=====Handshaking from client=====\n{0}", s);

                        // Takes the rest of the Sec-WebSocket-Key header line, trimmed of the
                        // trailing carriage return and spaces.
                        string swk = Regex.Match(s, "Sec-WebSocket-Key: (.*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                        // Appends the WebSocket handshake's fixed GUID; the SHA-1 of the result,
                        // base64-encoded, is the accept value the client verifies.
                        string swka = swk + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

                        SHA1 sha1 = SHA1.Create();
                        byte[] swkaSha1 = sha1.ComputeHash(Encoding.UTF8.GetBytes(swka));
                        string swkaSha1Base64 = Convert.ToBase64String(swkaSha1);

                        string socketResponse = "HTTP/1.1 101 Switching Protocols\r\n" +
                        "Connection: Upgrade\r\n" +
                        "Upgrade: websocket\r\n" +
                        "Sec-WebSocket-Accept: " + swkaSha1Base64 + " \r\n\r\n";

                        byte[] response = Encoding.UTF8.GetBytes(socketResponse);

                        connectionStream.Write(response, 0, response.Length);
                    }
                    else
                    {
                        if (part.Length < 2)
                        {
                            Console.WriteLine("Incomplete WebSocket frame header");
                            break;
                        }

                        // Byte 0 carries the final-fragment bit and the opcode; byte 1 carries the
                        // mask bit and a 7-bit length, where 126 and 127 mean a 16-bit or 64-bit
                        // length follows.
                        bool fin = (part[0] & 0b10000000) != 0,
                            mask = (part[1] & 0b10000000) != 0;

                        int opcode = part[0] & 0b00001111;
                        int offset = 2;
                        ulong msglen = (ulong)part[1] & 0b01111111;

                        // Opcode 8 is a close frame; the loop ends and the finally block drops the
                        // client without sending a reply.
                        if (opcode == 0x8)
                        {
                            Console.WriteLine("Received WebSocket Close frame");
                            break;
                        }

                        if (msglen == 126)
                        {
                            if (part.Length < 4)
                            {
                                Console.WriteLine("Incomplete WebSocket frame header");
                                break;
                            }
                            // The length arrives big-endian, so its bytes are reversed for
                            // BitConverter, which reads host order; bytes 0x01 0x2C give 300.
                            msglen = BitConverter.ToUInt16(new byte[] { part[3], part[2] }, 0);
                            offset = 4;
                        }
                        else if (msglen == 127)
                        {
                            if (part.Length < 10)
                            {
                                Console.WriteLine("Incomplete WebSocket frame header");
                                break;
                            }
                            // Same reversal for the 8-byte length in bytes 2 to 9.
                            msglen = BitConverter.ToUInt64(new byte[] { part[9], part[8], part[7], part[6], part[5], part[4], part[3], part[2] }, 0);
                            offset = 10;
                        }

                        if (msglen == 0)
                        {
                            Console.WriteLine("msglen == 0");
                        }
                        else if (mask)
                        {
                            // Four mask bytes plus msglen payload bytes must follow the header; a
                            // 5-byte masked payload after a 2-byte header needs at least 11
                            // received bytes, or the connection is dropped.
                            if (part.Length - offset < 4 || msglen > (ulong)(part.Length - offset - 4))
                            {
                                Console.WriteLine("WebSocket frame length exceeds received data");
                                break;
                            }

                            byte[] decoded = new byte[msglen];
                            // Each payload byte is XORed with mask byte i mod 4 to recover the
                            // text the client sent.
                            byte[] masks = new byte[4] { part[offset], part[offset + 1], part[offset + 2], part[offset + 3] };
                            offset += 4;

                            for (ulong i = 0; i < msglen; ++i)
                                decoded[i] = (byte)(part[offset + (int)i] ^ masks[i % 4]);

                            string text = Encoding.UTF8.GetString(decoded);

                            Console.WriteLine("{0}", text);

                            // Text containing the U+0003 character ends the session just like a
                            // close frame.
                            if (text.Contains("\u0003"))
                            {
                                Console.WriteLine("Received disconnection string");
                                break;
                            }

                        }
                        else Console.WriteLine("mask bit not set");

                        Console.WriteLine();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionService.register(ex);
                Console.WriteLine("Canceled Listening reason: " + ex.Message);
            }
            finally
            {
                // Always release the client; the accept loop then waits for the next client
                client?.Close();
                client = null;
                connectionStream = null;
                // Fired on the accept thread after the fields are cleared, so handlers already see
                // isConnected as false.
                ConnectionStatusChanged?.Invoke(this, ConnectionStatus.disconnected);
            }
        }


        /// <summary>
        /// Replaces any running replay: the old timer is halted, the index is reset and the new
        /// list is installed.
        /// </summary>
        public void broadcastData(List<ServerSimulationResponse> dataToBroadcast)
        {
            // Stop a replay that is still running
            timer?.Change(Timeout.Infinite, Timeout.Infinite);
            currentMockIndex = 0;
            simDataMocked = dataToBroadcast;

            // A due time of 0 sends the first item at once, then one item every 1000 ms on
            // thread-pool threads.
            timer = new System.Threading.Timer(new TimerCallback(timerCallback), null, 0, 1000);
        }

        private void timerCallback(object o)
        {
            // After the last item the timer stops itself. With 3 items, the ticks at 0, 1 and 2
            // seconds send items 0, 1 and 2, and the fourth tick ends the replay; an empty list
            // stops on the first tick.
            if (currentMockIndex == simDataMocked.Count)
            {
                currentMockIndex = 0;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                timer = null;
                return;
            }
            Console.WriteLine("Will send mock data");

            // Each stored item is copied into a new response and sent through
            // updateClientSimulation, so it is also added to simDataSent.
            var mock = new ServerSimulationResponse(simDataMocked[currentMockIndex]);

            updateClientSimulation(ref mock);
            currentMockIndex++;
            
        }




    }
}
