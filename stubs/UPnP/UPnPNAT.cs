// Stand-in for the gateway's UPnP port-mapping service, not a UPnP client: the gateway's table of
// port mappings is kept in memory, shared by every UPnPNAT of the process. dorroTix.csproj compiles it in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace dorroTix.UPnP
{
    public class UPnPMapping
    {
        public bool Enabled { get; set; }
        public string Description { get; set; }
        public string Protocol { get; set; }
        public string RemoteHost { get; set; }
        public int ExternalPort { get; set; }
        public IPEndPoint InternalEndPoint { get; set; }
        public int LeaseDuration { get; set; }
    }

    public class UPnPNAT
    {
        private static readonly List<UPnPMapping> mappings = new List<UPnPMapping>();

        public UPnPMapping[] GetPortMappings()
        {
            lock (mappings)
                return mappings.ToArray();
        }

        public void AddPortMapping(bool Enabled, string Description, string Protocol, string RemoteHost, int ExternalPort, IPEndPoint InternalEndPoint, int LeaseDuration)
        {
            lock (mappings)
            {
                if (mappings.Any(x => x.ExternalPort == ExternalPort))
                    throw new InvalidOperationException("ConflictInMappingEntry");

                mappings.Add(new UPnPMapping { Enabled = Enabled, Description = Description, Protocol = Protocol, RemoteHost = RemoteHost, ExternalPort = ExternalPort, InternalEndPoint = InternalEndPoint, LeaseDuration = LeaseDuration });
            }
        }

        public void DeletePortMapping(UPnPMapping Mapping)
        {
            lock (mappings)
                mappings.Remove(Mapping);
        }
    }
}
