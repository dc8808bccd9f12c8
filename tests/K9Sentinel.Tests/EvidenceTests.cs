/*
 * Checks how the K9 vehicle sniff handles evidence under the stub host: the shared-evidence
 * handoff to a companion, the fallback to item fields already in a vehicle's metadata, and the
 * coordinator that keeps one record per vehicle. Each test starts with a fresh sedan and an
 * emptied evidence folder. It commands a deployed dog to search the car, ticks the controller
 * until the dog heels a second time, then checks the printed text. The test itself plays the
 * companion by writing the heartbeat file and, where needed, the .ack file.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BriraRen.K9Sentinel;
using BriraRen.K9Sentinel.Shared;
using Rage;
using Xunit;

namespace K9Sentinel.Tests
{
    public class EvidenceTests : TestGame
    {
        private readonly Vehicle car;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own car and starts
        /// with no heartbeat, request or ack file left over from an earlier test.
        /// </summary>
        public EvidenceTests()
        {
            car = new Vehicle(new Model("sedan"), new Vector3(3f, 5f, 0f), 0f) { LicensePlate = "AB123" };
            if (Directory.Exists(BridgeFilePaths.EvidenceFolder)) Directory.Delete(BridgeFilePaths.EvidenceFolder, true);
        }

        /// <summary>Sniffs the vehicle, writing the companion's heartbeat on every tick when one is given.</summary>
        private static string Sniff(Settings settings, Vehicle vehicle, string heartbeat = null, Action onStart = null)
        {
            K9Controller controller = Deployed(settings);
            controller.Command(settings.MatchAction("search the car"), null, vehicle);
            // onStart runs after Command returns and before the first tick, so any request file it
            // looks for must already have been written by Command.
            onStart?.Invoke();
            // The dog heels once on deployment and again when the sniff is over.
            TickUntil(controller, () =>
            {
                // Rewriting the heartbeat before each check keeps its last write time current for
                // the whole sniff.
                if (heartbeat != null) File.WriteAllText(BridgeFilePaths.HeartbeatFile, heartbeat);
                return Regex.Matches(Printed, "heeling with handler").Count == 2;
            }, 25);
            return Printed;
        }

        [Fact]
        public void ASharedSniffAlertsOnTheAssignedInventoryOnceTheCompanionAcknowledges()
        {
            string printed = Sniff(LoadSettings("[SharedEvidence]", "NarcoticsChancePercent=100"), car, "LISTENING", () =>
            {
                string request = Directory.GetFiles(BridgeFilePaths.EvidenceFolder, "*.request")[0];
                string[] lines = File.ReadAllLines(request);
                Assert.Equal("K9SENTINELV1", lines[0]);
                // Index 6 holds the trunk as Trunk= followed by Base64 of UTF-8 text, the same
                // form the companion decodes.
                Assert.Equal("Trunk=", lines[6].Substring(0, 6));
                Assert.StartsWith("bag of", Encoding.UTF8.GetString(Convert.FromBase64String(lines[6].Substring(6))));
                File.WriteAllText(Path.ChangeExtension(request, ".ack"), "METADATA_WRITTEN");
            });
            Assert.Contains("Shared evidence assigned", printed);
            Assert.Contains("K9 ALERT - NARCOTICS DETECTED~s~ | Shared vehicle inventory", printed);
        }

        [Theory]
        [InlineData(null, "STP companion not detected")]
        [InlineData("STALE", "companion heartbeat expired")]
        [InlineData("LISTENING", "evidence handoff not acknowledged")]
        public void ASharedSniffWithoutAWorkingCompanionReportsWhy(string heartbeat, string expected)
        {
            // A LISTENING heartbeat whose last write is a minute old must be reported as expired;
            // heartbeat is then nulled so Sniff never refreshes it.
            if (heartbeat == "STALE")
            {
                Directory.CreateDirectory(BridgeFilePaths.EvidenceFolder);
                File.WriteAllText(BridgeFilePaths.HeartbeatFile, "LISTENING");
                File.SetLastWriteTimeUtc(BridgeFilePaths.HeartbeatFile, DateTime.UtcNow.AddMinutes(-1));
                heartbeat = null;
            }
            // With null, no heartbeat file exists at all; with LISTENING, the companion looks
            // alive but no ack ever comes. Each case fails at a different step, and none may
            // alert.
            string printed = Sniff(LoadSettings(), car, heartbeat);
            Assert.Contains(expected, printed);
            Assert.DoesNotContain("K9 ALERT", printed);
        }

        [Fact]
        public void WithSharedEvidenceOffTheSniffReadsStopThePedsSearchItems()
        {
            car.Metadata.VehicleSearchItems = "~r~bag of cocaine~s~, wallet";
            string printed = Sniff(LoadSettings("[SharedEvidence]", "Enabled=false"), car);
            Assert.Contains("Checking available Stop The Ped evidence", printed);
            Assert.Contains("NARCOTICS DETECTED~s~ | Rex indicated on this vehicle.", printed);
        }

        /// <summary>
        /// Each row sets one metadata field by its run-time name, as an array when the items
        /// contain |, then reads the bridge's status with crack, heroin and cocaine as keywords;
        /// crackers must not count as crack, and the row naming cocaine residue and no heroin must
        /// find no narcotics.
        /// </summary>
        [Theory]
        [InlineData("VehicleSearchTrunk", "crack pipe|wallet", "ConfirmedNarcotics")]
        [InlineData("VehicleSearchItems", "cocaine residue, receipts; no heroin", "NoNarcoticsInAvailableItems")]
        [InlineData("VehicleSearchItems", "crackers, water bottle", "NoNarcoticsInAvailableItems")]
        [InlineData("TrunkEvidenceInventory", "bag of heroin", "ConfirmedNarcotics")]
        [InlineData("Unrelated", "bag of heroin", "Unavailable")]
        [InlineData("VehicleSearchItems", "  ", "Unavailable")]
        public void TheBridgeReadsItemFieldsAndSkipsNegatedEntries(string key, string items, string expected)
        {
            ((MetadataObject)car.Metadata).TrySetMember(new Field(key), items.Contains("|") ? items.Split('|') : (object)items);
            Settings settings = LoadSettings("[StopThePed]", "NarcoticsKeywords=crack|heroin|cocaine");
            Assert.Equal(expected, new StopThePedEvidenceBridge().CheckVehicle(car, settings).Status.ToString());
        }

        [Fact]
        public void TheCoordinatorKeepsAVehiclesRecordUntilItsPlateChanges()
        {
            Settings settings = LoadSettings();
            var coordinator = new SharedEvidenceCoordinator();
            SharedVehicleEvidence first = coordinator.Assign(car, settings);
            // Assigning again for the same car and plate must give back the very same record,
            // still PENDING because no ack was written.
            Assert.Same(first, coordinator.Assign(car, settings));
            Assert.Equal("PENDING", coordinator.HandoffState(first));

            // A new plate makes the old record unfindable, and the next Assign writes a second
            // request file beside the first rather than replacing it.
            car.LicensePlate = "ZZ999";
            SharedVehicleEvidence second;
            Assert.False(coordinator.TryGet(car, out second));
            SharedVehicleEvidence renewed = coordinator.Assign(car, settings);
            Assert.NotEqual(first.RequestId, renewed.RequestId);
            Assert.Equal("ZZ999", renewed.Plate);
            Assert.Equal(2, Directory.GetFiles(BridgeFilePaths.EvidenceFolder, "*.request").Length);
        }

        /// <summary>Names a metadata field chosen at run time, as StopThePed's keys are.</summary>
        private sealed class Field : SetMemberBinder
        {
            public Field(string name) : base(name, false) { }
            /// <summary>
            /// Only the name is used, because the binder is handed straight to TrySetMember and
            /// never bound through the runtime.
            /// </summary>
            public override DynamicMetaObject FallbackSetMember(DynamicMetaObject target, DynamicMetaObject value, DynamicMetaObject error) { throw new NotSupportedException(); }
        }
    }
}
