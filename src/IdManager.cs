namespace WarPackUpdater
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;

    public class IdManager
    {
        /// <summary>
        /// The uppercase hex MD5 of the Ethernet and wireless adapters' physical addresses, in
        /// ordinal order, and the processor count.
        /// </summary>
        public string GetHardwareId()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(adapter => adapter.GetPhysicalAddress().ToString())
                .OrderBy(address => address, StringComparer.Ordinal);

            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(string.Concat(addresses) + Environment.ProcessorCount));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Adds this machine's ID to System\StatsIds.txt in the game folder, which lists the IDs
        /// that the player's stats are recorded under.
        /// </summary>
        public void MergeStatsIds()
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "System", "StatsIds.txt");
            var ids = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            var id = this.GetHardwareId();
            if (!ids.Contains(id))
            {
                ids.Add(id);
                File.WriteAllLines(path, ids);
            }
        }
    }
}
