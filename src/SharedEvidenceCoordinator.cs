/*
 * Assigns each vehicle a randomly drawn set of driver, passenger and trunk items and shares it
 * with a separate companion process through files. Assign keeps one record per vehicle handle in
 * memory, replaces it when the plate no longer matches, and writes a request file for it. TryGet
 * looks records up by the same handle-and-plate rule. CompanionStatus reads a heartbeat file and
 * HandoffState reads a per-request acknowledgement file; both report state as short strings
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BriraRen.K9Sentinel.Shared;
using Rage;
using Rage.Native;

namespace BriraRen.K9Sentinel
{
    internal sealed class SharedEvidenceCoordinator
    {
        /// <summary>
        /// Keyed by the handle's string form; the stored plate is compared before a record is
        /// trusted, so a handle now held by a vehicle with another plate does not reuse the old
        /// record.
        /// </summary>
        private readonly Dictionary<string, SharedVehicleEvidence> records = new Dictionary<string, SharedVehicleEvidence>(StringComparer.Ordinal);
        private readonly Random random = new Random();
        private static readonly string Folder = BridgeFilePaths.EvidenceFolder;

        internal string EvidenceFolderPath { get { return Folder; } }

        internal SharedVehicleEvidence Assign(Vehicle vehicle, Settings config)
        {
            if (!config.SharedEvidenceEnabled || vehicle == null || !vehicle.IsValid()) return null;
            string id = vehicle.Handle.ToString();
            SharedVehicleEvidence record;
            // The same handle with the same plate returns the existing record, so repeated calls
            // neither redraw items nor republish.
            if (records.TryGetValue(id, out record) && record.Plate == Plate(vehicle)) return record;
            records.Remove(id);
            string[] ordinaryItems = Tokens(config.SharedOrdinaryItems), narcoticsItems = Tokens(config.SharedNarcoticsItems), otherItems = Tokens(config.SharedOtherItems);
            // Ensures driver and passenger always have at least one item to draw from.
            if (ordinaryItems.Length == 0) ordinaryItems = new[] { "wallet" };
            // Next(100) gives 0 to 99, so a chance of 30 hits on 30 of the 100 values; 0 or below
            // never hits, 100 or above always hits, and it never hits when there are no narcotics
            // items.
            bool hit = narcoticsItems.Length > 0 && random.Next(100) < config.SharedNarcoticsChancePercent;
            // Trunk gets a narcotics item on a hit; otherwise it gets an other item, or an
            // ordinary item when the other list is empty.
            record = new SharedVehicleEvidence
            {
                VehicleId = id,
                RequestId = Guid.NewGuid().ToString("N"),
                Plate = Plate(vehicle),
                Driver = ordinaryItems[random.Next(ordinaryItems.Length)],
                Passenger = ordinaryItems[random.Next(ordinaryItems.Length)],
                Trunk = hit ? narcoticsItems[random.Next(narcoticsItems.Length)] : (otherItems.Length > 0 ? otherItems[random.Next(otherItems.Length)] : ordinaryItems[random.Next(ordinaryItems.Length)]),
                ContainsNarcotics = hit,
                AssignedAt = DateTime.UtcNow
            };
            records[id] = record;
            // The record is stored before publishing, so if Publish throws, the record stays
            // cached and a later call with the same plate returns it without writing again.
            Publish(record);
            if (config.EvidenceDebugLog) Game.LogTrivial("[K9Sentinel Shared] Assigned vehicle handle " + id + ", narcotics=" + hit + ". Awaiting STP companion metadata handoff.");
            return record;
        }

        internal bool TryGet(Vehicle vehicle, out SharedVehicleEvidence record)
        {
            record = null;
            return vehicle != null && vehicle.IsValid() && records.TryGetValue(vehicle.Handle.ToString(), out record) && record.Plate == Plate(vehicle);
        }

        internal string CompanionStatus()
        {
            try
            {
                string path = BridgeFilePaths.HeartbeatFile;
                if (!File.Exists(path)) return "STATUS_FILE_MISSING";
                // A heartbeat older than 12 seconds counts as stale, whatever its contents.
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalSeconds > 12) return "STALE_HEARTBEAT";
                // Trims whitespace and then a byte order mark character at either end; any text
                // other than LISTENING is reported with that text appended.
                string text = File.ReadAllText(path).Trim().Trim('\uFEFF');
                return text == "LISTENING" ? "LISTENING" : "NOT_LISTENING_" + text;
            }
            catch (Exception ex) { return "STATUS_READ_ERROR_" + ex.GetType().Name; }
        }

        internal string HandoffState(SharedVehicleEvidence record)
        {
            if (record == null) return "MISSING";
            try
            {
                // The ack name uses the same SafeName(RequestId) as Publish, so both sides refer
                // to the same file.
                string path = Path.Combine(Folder, SafeName(record.RequestId) + ".ack");
                if (!File.Exists(path)) return "PENDING";
                string text = File.ReadAllText(path).Trim();
                // No file yet means PENDING; content that does not start with METADATA_WRITTEN, or
                // a read error, gives UNAVAILABLE.
                return text.StartsWith("METADATA_WRITTEN", StringComparison.Ordinal) ? "METADATA_WRITTEN" : "UNAVAILABLE";
            }
            catch { return "UNAVAILABLE"; }
        }

        private static void Publish(SharedVehicleEvidence record)
        {
            Directory.CreateDirectory(Folder);
            string safe = SafeName(record.RequestId);
            string request = Path.Combine(Folder, safe + ".request"), ack = Path.Combine(Folder, safe + ".ack");
            // Removes any existing ack with this name first, so HandoffState cannot report a
            // leftover ack.
            if (File.Exists(ack)) File.Delete(ack);
            // Uses a version header and then key=value lines, with every text value Base64-encoded
            // from UTF-8 so that item text containing separators or newlines cannot break the
            // lines; Assigned is written as raw ticks.
            string text = "K9SENTINELV1\nHandle=" + Encode(record.VehicleId) + "\nRequestId=" + Encode(record.RequestId) + "\nPlate=" + Encode(record.Plate) + "\nDriver=" + Encode(record.Driver) + "\nPassenger=" + Encode(record.Passenger) + "\nTrunk=" + Encode(record.Trunk) + "\nAssigned=" + record.AssignedAt.Ticks + "\n";
            string temp = request + ".tmp";
            // Written to a .tmp file without a BOM and then moved, so the .request name appears
            // only after the content is fully written.
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            // File.Move throws if the target exists, so the old request is deleted first.
            if (File.Exists(request)) File.Delete(request);
            File.Move(temp, request);
        }

        /// <summary>
        /// A failing native call or a null result gives an empty plate, so two vehicles whose
        /// plates cannot be read compare as equal.
        /// </summary>
        private static string Plate(Vehicle v) { try { return NativeFunction.Natives.GET_VEHICLE_NUMBER_PLATE_TEXT<string>(v) ?? ""; } catch { return ""; } }
        /// <summary>
        /// Keeps only letters, digits and hyphens; a GUID in N format passes through unchanged.
        /// </summary>
        private static string SafeName(string value) { return new string(value.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()); }
        private static string Encode(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        /// <summary>
        /// Item lists are split on pipes only, unlike the comma, pipe or semicolon key lists.
        /// </summary>
        private static string[] Tokens(string s) { return (s ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(); }
    }
}
