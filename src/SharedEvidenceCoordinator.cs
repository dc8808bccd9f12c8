using System.Linq;

namespace BriraRen.K9Sentinel
{
    internal sealed class SharedEvidenceCoordinator
    {
        private readonly System.Collections.Generic.Dictionary<string, SharedVehicleEvidence> records = new System.Collections.Generic.Dictionary<string, SharedVehicleEvidence>(System.StringComparer.Ordinal);
        private readonly System.Random random = new System.Random();
        private static readonly string Folder = BriraRen.K9Sentinel.Shared.BridgeFilePaths.EvidenceFolder;

        internal string EvidenceFolderPath { get { return Folder; } }

        /// <summary>
        /// Returns null when shared evidence is off or the vehicle is gone. A handle's record is
        /// reused only while the plate still matches, so a handle reused by another vehicle gets
        /// fresh contents.
        /// </summary>
        internal SharedVehicleEvidence Assign(Rage.Vehicle vehicle, Settings config)
        {
            if (!config.SharedEvidenceEnabled || vehicle == null || !vehicle.IsValid()) return null;
            string id = vehicle.Handle.ToString();
            SharedVehicleEvidence record;
            if (records.TryGetValue(id, out record) && record.Plate == Plate(vehicle)) return record;
            records.Remove(id);
            string[] ordinaryItems = Tokens(config.SharedOrdinaryItems), narcoticsItems = Tokens(config.SharedNarcoticsItems), otherItems = Tokens(config.SharedOtherItems);
            // Guarantees a non-empty pool, so the indexing below never touches an empty array.
            if (ordinaryItems.Length == 0) ordinaryItems = new[] { "wallet" };
            // Next(100) yields 0..99: a chance of 25 hits on 0..24 (25%), 0 never hits, 100 or
            // more always hits. With no narcotics items configured it never hits.
            bool hit = narcoticsItems.Length > 0 && random.Next(100) < config.SharedNarcoticsChancePercent;
            record = new SharedVehicleEvidence
            {
                VehicleId = id,
                RequestId = System.Guid.NewGuid().ToString("N"),
                Plate = Plate(vehicle),
                Driver = ordinaryItems[random.Next(ordinaryItems.Length)],
                Passenger = ordinaryItems[random.Next(ordinaryItems.Length)],
                Trunk = hit ? narcoticsItems[random.Next(narcoticsItems.Length)] : (otherItems.Length > 0 ? otherItems[random.Next(otherItems.Length)] : ordinaryItems[random.Next(ordinaryItems.Length)]),
                ContainsNarcotics = hit,
                AssignedAt = System.DateTime.UtcNow
            };
            records[id] = record;
            Publish(record);
            if (config.EvidenceDebugLog) Rage.Game.LogTrivial("[K9Sentinel Shared] Assigned vehicle handle " + id + ", narcotics=" + hit + ". Awaiting STP companion metadata handoff.");
            return record;
        }

        internal bool TryGet(Rage.Vehicle vehicle, out SharedVehicleEvidence record)
        {
            record = null;
            return vehicle != null && vehicle.IsValid() && records.TryGetValue(vehicle.Handle.ToString(), out record) && record.Plate == Plate(vehicle);
        }

        internal string CompanionStatus()
        {
            try
            {
                string path = BriraRen.K9Sentinel.Shared.BridgeFilePaths.HeartbeatFile;
                if (!System.IO.File.Exists(path)) return "STATUS_FILE_MISSING";
                // A heartbeat older than 12 seconds counts as stale, whatever the file says.
                if ((System.DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(path)).TotalSeconds > 12) return "STALE_HEARTBEAT";
                // A leading BOM is stripped so the text can compare equal to LISTENING.
                string text = System.IO.File.ReadAllText(path).Trim().Trim('\uFEFF');
                return text == "LISTENING" ? "LISTENING" : "NOT_LISTENING_" + text;
            }
            catch (System.Exception ex) { return "STATUS_READ_ERROR_" + ex.GetType().Name; }
        }

        internal string HandoffState(SharedVehicleEvidence record)
        {
            if (record == null) return "MISSING";
            try
            {
                string path = System.IO.Path.Combine(Folder, SafeName(record.RequestId) + ".ack");
                if (!System.IO.File.Exists(path)) return "PENDING";
                string text = System.IO.File.ReadAllText(path).Trim();
                // Only the prefix is checked; any text after METADATA_WRITTEN is accepted.
                return text.StartsWith("METADATA_WRITTEN", System.StringComparison.Ordinal) ? "METADATA_WRITTEN" : "UNAVAILABLE";
            }
            catch { return "UNAVAILABLE"; }
        }

        private static void Publish(SharedVehicleEvidence record)
        {
            System.IO.Directory.CreateDirectory(Folder);
            string safe = SafeName(record.RequestId);
            string request = System.IO.Path.Combine(Folder, safe + ".request"), ack = System.IO.Path.Combine(Folder, safe + ".ack");
            // Removes an old ack first, so it cannot be read as the answer to this new request.
            if (System.IO.File.Exists(ack)) System.IO.File.Delete(ack);
            // Values are Base64 so item text holding newlines or '=' cannot break the
            // one-key-per-line format.
            string text = "K9SENTINELV1\nHandle=" + Encode(record.VehicleId) + "\nRequestId=" + Encode(record.RequestId) + "\nPlate=" + Encode(record.Plate) + "\nDriver=" + Encode(record.Driver) + "\nPassenger=" + Encode(record.Passenger) + "\nTrunk=" + Encode(record.Trunk) + "\nAssigned=" + record.AssignedAt.Ticks + "\n";
            string temp = request + ".tmp";
            // Written to a temp file and then moved into place, so the request file only ever
            // appears complete. UTF-8 without BOM keeps the header line exactly K9SENTINELV1.
            System.IO.File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(request)) System.IO.File.Delete(request);
            System.IO.File.Move(temp, request);
        }

        private static string Plate(Rage.Vehicle v) { try { return Rage.Native.NativeFunction.Natives.GET_VEHICLE_NUMBER_PLATE_TEXT<string>(v) ?? ""; } catch { return ""; } }
        /// <summary>
        /// Keeps letters, digits and '-', so a GUID in "N" format passes through unchanged.
        /// </summary>
        private static string SafeName(string value) { return new string(value.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()); }
        private static string Encode(string s) { return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? "")); }
        private static string[] Tokens(string s) { return (s ?? "").Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(); }
    }
}
