// Stand-in for the StopThePed companion plugin (not the real one): keeps a LISTENING heartbeat and
// answers each shared-evidence request by writing its items into the vehicle's metadata, where
// StopThePed's search reads them, then acknowledging it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BriraRen.K9Sentinel.Shared;
using Rage;

[assembly: Rage.Attributes.Plugin("STP Companion", Description = "Writes K9 shared evidence into vehicle search items.", Author = "BriraRen")]

namespace StpCompanion
{
    internal static class EntryPoint
    {
        internal static void Main()
        {
            Directory.CreateDirectory(BridgeFilePaths.EvidenceFolder);
            Game.LogTrivial("[K9Sentinel STP Companion] Listening in " + BridgeFilePaths.EvidenceFolder);
            while (true)
            {
                File.WriteAllText(BridgeFilePaths.HeartbeatFile, "LISTENING");
                foreach (string request in Directory.GetFiles(BridgeFilePaths.EvidenceFolder, "*.request"))
                {
                    try { Answer(request); }
                    catch (Exception ex) { Game.LogTrivial("[K9Sentinel STP Companion] Request " + Path.GetFileName(request) + " failed: " + ex.Message); }
                }
                GameFiber.Wait(1000);
            }
        }

        /// <summary>A request whose vehicle (handle and plate) no longer exists stays unanswered.</summary>
        private static void Answer(string request)
        {
            string ack = Path.ChangeExtension(request, ".ack");
            string[] lines = File.ReadAllLines(request);
            if (File.Exists(ack) || lines.Length == 0 || lines[0] != "K9SENTINELV1") return;
            var values = new Dictionary<string, string>();
            foreach (string line in lines.Skip(1))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) values[line.Substring(0, equals)] = line.Substring(equals + 1);
            }
            Func<string, string> value = key => Encoding.UTF8.GetString(Convert.FromBase64String(values[key]));
            Vehicle vehicle = World.GetAllVehicles().FirstOrDefault(v => v.IsValid() && v.Handle.ToString() == value("Handle") && v.LicensePlate == value("Plate"));
            if (vehicle == null) return;
            vehicle.Metadata.VehicleSearchDriver = value("Driver");
            vehicle.Metadata.VehicleSearchPassenger = value("Passenger");
            vehicle.Metadata.VehicleSearchTrunk = value("Trunk");
            File.WriteAllText(ack, "METADATA_WRITTEN");
            Game.LogTrivial("[K9Sentinel STP Companion] Wrote search items of vehicle " + value("Plate") + " for request " + value("RequestId") + ".");
        }
    }
}
