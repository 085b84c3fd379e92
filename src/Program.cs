/*
 * Runs the companion server from the console. It prints the numbered local addresses, starts
 * listening and prints the connection data. It then reads commands until input ends or a line
 * reads quit, and disconnects last. Commands choose an address or a port and reprint the
 * connection data, push a typed position to the client, or replay a JSON file of recorded
 * responses. Any exception a command throws goes to ExceptionService, and the loop carries on.
 */
using MFS_Companion.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MFS_Companion
{
    class Program
    {
        static void Main()
        {
            var server = new TCPServer();
            // The printed index is the number the ip command expects.
            for (int i = 0; i < server.ipList.Count; i++)
            {
                Console.WriteLine("{0}: {1}", i, server.ipList[i]);
            }
            // Subscribed before connect so the first status change is printed too.
            server.ConnectionStatusChanged += (sender, status) => Console.WriteLine("Connection status: " + status);
            server.connect();
            Console.WriteLine(server.generateQRCodeConnectionData());

            string line;
            // ReadLine returns null when input ends, which stops the loop like quit does; spaces
            // around quit are ignored.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Empty entries are dropped so extra spaces do not shift the words: "ip   2"
                // splits into ip and 2.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int number;
                double latitude, longitude;
                try
                {
                    // An argument that is not a number fails its TryParse, and the line falls
                    // through to the help text.
                    if (words.Length == 2 && words[0] == "ip" && int.TryParse(words[1], out number))
                    {
                        server.selectIP_atIndex(number);
                        Console.WriteLine(server.generateQRCodeConnectionData());
                    }
                    else if (words.Length == 2 && words[0] == "port" && int.TryParse(words[1], out number))
                    {
                        server.setPort(number);
                        Console.WriteLine(server.generateQRCodeConnectionData());
                    }
                    else if (words.Length == 3 && words[0] == "sim"
                        && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                        && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                    {
                        // Stands in for the flight simulator's position feed
                        var simData = new SimData { latitude = latitude, longitude = longitude };
                        server.updateClientSimulation(ref simData);
                        Console.WriteLine(JsonConvert.SerializeObject(server.simDataSent.Last(), Formatting.Indented));
                    }
                    else if (words.Length == 2 && words[0] == "replay")
                    {
                        // The file must hold a JSON array of responses; an entry that omits
                        // nearAirports or closestAirport keeps the empty list and null set by the
                        // parameterless constructor.
                        server.broadcastData(JsonConvert.DeserializeObject<List<ServerSimulationResponse>>(File.ReadAllText(words[1])));
                    }
                    else
                    {
                        Console.WriteLine("Commands: ip N | port N | sim LATITUDE LONGITUDE | replay FILE | quit");
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps one bad command, such as a missing replay file, from
                    // ending the program.
                    ExceptionService.register(ex);
                }
            }

            server.disconnect();
        }
    }
}
