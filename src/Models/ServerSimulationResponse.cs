/*
 * Adds airport results to a simulator position for sending to a client. The SimData constructor
 * copies only latitude and longitude. The full constructor chains to it, then keeps the caller's
 * airport list by reference along with the closest airport, which may be null.
 */
using System.Collections.Generic;

namespace MFS_Companion.Models
{
    class ServerSimulationResponse : SimData
    {
        public List<Airport> nearAirports = new List<Airport>();
        public Airport? closestAirport;

        public ServerSimulationResponse()
        {
        }

        public ServerSimulationResponse(SimData simData)
        {
            latitude = simData.latitude;
            longitude = simData.longitude;
        }

        public ServerSimulationResponse(List<Airport> nearAirports, SimData simData, Airport? closestAirport) : this(simData)
        {
            this.nearAirports = nearAirports;
            this.closestAirport = closestAirport;
        }
    }
}
