/*
 * Process-wide registry that maps a service name to its base Uri. Clients register their host in
 * their constructors and look it up when building request URLs. Adding an existing name overwrites
 * it, and Get returns null for an unknown name.
 */
using System;
using System.Collections.Generic;

namespace BelriZa
{
    static class Hosts
    {
        private static Dictionary<string, Uri> _hosts = new Dictionary<string, Uri>();

        public static void Add(string hostName, string URL)
        {
            Add(hostName, new Uri(URL));
        }

        public static void Add(string hostName, Uri URL)
        {
            _hosts[hostName] = URL;
        }

        public static Uri Get(string hostName)
        {
            if (!_hosts.ContainsKey(hostName))
            {
                return null;
            }

            return _hosts[hostName];
        }
    }
}
