/*
 * Looks up airports in a local SQLite database by distance from a position. connect must run
 * first. It opens airports.db in the program's directory and, when the database is new, fills it
 * from the airports.sql script. Every query then uses that one connection until disconnect
 * releases it. Both lookups share airportsByDistance, which loads the whole airports table and
 * sorts it by haversine distance in nautical miles.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFS_Companion.Models
{
    class SQLiteConnectionManager
    {
        /// <summary>
        /// Earth radius expressed in nautical miles, which makes every computed distance come out
        /// in nautical miles.
        /// </summary>
        private const double earthRadiusInNauticalMiles = 3440.065;

        /// <summary>
        /// Null until connect, and null again after disconnect; queries in between read through it.
        /// </summary>
        private SqliteConnection connection;

        /// <summary>
        /// Opens the airports database beside the program, creating it from airports.sql the first time.
        /// </summary>
        public void connect()
        {
            // SQLite creates the file here if it is missing, so a first run starts with an empty
            // database whose user_version is 0.
            connection = new SqliteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "airports.db"));
            connection.Open();

            using (var command = connection.CreateCommand())
            {
                // airports.sql sets user_version once its airports are in
                command.CommandText = "PRAGMA user_version";
                if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                {
                    command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "airports.sql"));
                    // The whole script runs as one command, so its statements execute in order
                    // within this single call.
                    command.ExecuteNonQuery();
                }
            }
        }

        public void disconnect()
        {
            // Calling it before connect or a second time only leaves the field null.
            connection?.Dispose();
            connection = null;
        }

        /// <summary>
        /// The airports within range (nautical miles) of the position, nearest first.
        /// </summary>
        public List<Airport> getCloseByAirportsInRageOf(double latitude, double longitude, double range)
        {
            // The range test is inclusive and keeps the nearest-first order; each airport's
            // distance is computed again here after the sort.
            return airportsByDistance(latitude, longitude)
                .Where(airport => distanceInNauticalMiles(latitude, longitude, airport) <= range)
                .ToList();
        }

        public Airport? getClosestAirport(double latitude, double longitude)
        {
            // Casting to Airport? makes an empty table give null rather than a default Airport
            // with a null code and a zero position.
            return airportsByDistance(latitude, longitude).Cast<Airport?>().FirstOrDefault();
        }

        /// <summary>
        /// Requires connect to have run. The rows are all read into memory before the reader and
        /// command close, so the deferred OrderBy later works on the list alone and sorts it anew
        /// on each enumeration.
        /// </summary>
        private IEnumerable<Airport> airportsByDistance(double latitude, double longitude)
        {
            var airports = new List<Airport>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT icao, name, latitude, longitude FROM airports";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        airports.Add(new Airport { icao = reader.GetString(0), name = reader.GetString(1), latitude = reader.GetDouble(2), longitude = reader.GetDouble(3) });
                    }
                }
            }
            return airports.OrderBy(airport => distanceInNauticalMiles(latitude, longitude, airport));
        }

        /// <summary>
        /// Great-circle (haversine) distance.
        /// </summary>
        private static double distanceInNauticalMiles(double latitude, double longitude, Airport airport)
        {
            // Example: two points one degree of latitude apart on one meridian give a half-angle
            // of 0.0087266 radians and a of about 7.615e-5, so the result is 2 × 3440.065 ×
            // 0.0087266 ≈ 60.04 nautical miles.
            double toRadians = Math.PI / 180;
            double halfDeltaLatitude = (airport.latitude - latitude) * toRadians / 2;
            double halfDeltaLongitude = (airport.longitude - longitude) * toRadians / 2;
            double a = Math.Sin(halfDeltaLatitude) * Math.Sin(halfDeltaLatitude)
                + Math.Cos(latitude * toRadians) * Math.Cos(airport.latitude * toRadians) * Math.Sin(halfDeltaLongitude) * Math.Sin(halfDeltaLongitude);
            // Math.Min keeps a rounding excess above 1 from making Asin return NaN for nearly
            // opposite points.
            return 2 * earthRadiusInNauticalMiles * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }
    }
}
