/*
 * Decides whether a vehicle's search inventory, as exposed through RPH vehicle metadata, holds
 * narcotics. CheckVehicle can first ask the STP assembly to fill the inventory. It then gathers
 * metadata keys from a fixed list, from the configured list and from any dynamic member names that
 * look like search or evidence fields. Each key is read through a cached dynamic getter and
 * flattened to text, and the texts go to a keyword match that skips negated or hedged entries. Any
 * failure or empty read yields Unavailable, so no alert is raised without readable data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Rage;

namespace BriraRen.K9Sentinel
{
    /// <summary>
    /// Result of one CheckVehicle call: ReadableFields counts keys whose value flattened to
    /// non-blank text, and Status only leaves Unavailable when that count is above zero.
    /// </summary>
    internal sealed class EvidenceCheck
    {
        internal EvidenceStatus Status;
        internal int ReadableFields;
    }

    internal sealed class StopThePedEvidenceBridge
    {
        /// <summary>
        /// Holds one compiled dynamic member-get call site per metadata key, keyed ordinally, so
        /// repeated checks reuse the binder instead of building a new site for each read; it is
        /// instance state and is not locked.
        /// </summary>
        private readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> getters =
            new Dictionary<string, CallSite<Func<CallSite, object, object>>>(StringComparer.Ordinal);
        /// <summary>
        /// These keys are tried on every vehicle, in several casings because keys are compared
        /// ordinally; absent ones are skipped by the Contains check.
        /// </summary>
        private static readonly string[] CandidateKeys =
        {
            "VehicleSearchItems","vehicleSearchItems","SearchVehicleItems",
            "VehicleSearchDriver","VehicleSearchPassenger","VehicleSearchTrunk",
            "SearchDriverItems","SearchPassengerItems","SearchTrunkItems",
            "DriverSearchItems","PassengerSearchItems","TrunkSearchItems",
            "vehicleSearchDriverItems","vehicleSearchPassengerItems","vehicleSearchTrunkItems"
        };

        /// <summary>
        /// Unavailable means nothing could be read and no alert is given.
        /// NoNarcoticsInAvailableItems and ConfirmedNarcotics need at least one non-empty field.
        /// </summary>
        internal EvidenceCheck CheckVehicle(Vehicle vehicle, Settings config)
        {
            // Starts as Unavailable so that every early return reports that nothing was read.
            EvidenceCheck result = new EvidenceCheck { Status = EvidenceStatus.Unavailable };
            if (!config.StopThePedEnabled || vehicle == null || !vehicle.IsValid()) return result;
            try
            {
                // Runs before metadata is read so that, if the STP method writes inventory keys,
                // they are present for this same check.
                if (config.PrepareSTPInventoryOnSniff) TryPrepareInventoryViaPublicStpMethod(vehicle, config.EvidenceDebugLog);
                MetadataObject metadata = vehicle.Metadata as MetadataObject;
                if (metadata == null) { Debug(config, "RPH metadata object unavailable."); return result; }

                // A set, so a key that is in CandidateKeys, in config and matched by name is still
                // read and counted once.
                HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (string key in CandidateKeys) keys.Add(key);
                foreach (string key in Split(config.EvidenceMetadataKeys)) keys.Add(key);
                foreach (string name in PublicMetadataNames(metadata))
                {
                    string lowerName = name.ToLowerInvariant();
                    // A discovered name is kept only if it mentions search or evidence and also
                    // item, trunk, driver, passenger or inventory; e.g. "VehicleSearchTrunk"
                    // lowercases to contain both "search" and "trunk" and is added, while
                    // "searchcount" is not.
                    if ((lowerName.Contains("search") || lowerName.Contains("evidence")) && (lowerName.Contains("item") || lowerName.Contains("trunk") || lowerName.Contains("driver") || lowerName.Contains("passenger") || lowerName.Contains("inventory"))) keys.Add(name);
                }

                List<string> itemTexts = new List<string>();
                foreach (string key in keys)
                {
                    object value;
                    // Both checks must pass: a key missing from metadata, or whose getter returns
                    // null or throws, is skipped without being counted.
                    if (!metadata.Contains(key) || !TryRead(metadata, key, out value)) continue;
                    string text = ToItemText(value);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Only non-blank text is counted, so a present but empty list does not make
                    // the vehicle read as clean.
                    result.ReadableFields++;
                    itemTexts.Add(text);
                    Debug(config, "Vehicle evidence metadata key found: " + key + " (value not logged for privacy).");
                }

                // Zero readable fields stays Unavailable rather than NoNarcoticsInAvailableItems, so
                // a missing inventory never reads as clean.
                if (result.ReadableFields == 0) { Debug(config, "No accessible vehicle evidence inventory; no K9 alert will be generated."); return result; }
                // ConfirmedNarcotics if any entry in any collected text matches a configured
                // keyword.
                result.Status = ContainsConfirmedKeyword(itemTexts, config.NarcoticsKeywords) ? EvidenceStatus.ConfirmedNarcotics : EvidenceStatus.NoNarcoticsInAvailableItems;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from metadata access, returns a fresh Unavailable
                // result, so any ReadableFields counted before the throw are dropped.
                Debug(config, "Evidence check failed safely: " + ex);
                return new EvidenceCheck { Status = EvidenceStatus.Unavailable };
            }
        }

        private static IEnumerable<string> Split(string text)
        {
            // Splits on comma, pipe or semicolon, trims and drops empties; null gives an empty
            // sequence. For example "a, b;;c" yields a, b and c.
            return (text ?? "").Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        private static IEnumerable<string> PublicMetadataNames(MetadataObject metadata)
        {
            try
            {
                // Looks up a public parameterless GetDynamicMemberNames by reflection, so a
                // metadata type without it contributes no names instead of failing.
                MethodInfo method = metadata.GetType().GetMethod("GetDynamicMemberNames", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (method == null) return new string[0];
                IEnumerable<string> names = method.Invoke(metadata, null) as IEnumerable<string>;
                // ToArray runs inside the try, so an enumeration error is caught here and becomes
                // an empty list.
                return names == null ? new string[0] : names.ToArray();
            }
            catch { return new string[0]; }
        }

        private bool TryRead(MetadataObject metadata, string key, out object value)
        {
            value = null;
            try
            {
                CallSite<Func<CallSite, object, object>> getter;
                // The first read of a key builds a member-get binder for that name, with this
                // class as the access context; later reads reuse it.
                if (!getters.TryGetValue(key, out getter))
                {
                    getter = CallSite<Func<CallSite, object, object>>.Create(
                        Microsoft.CSharp.RuntimeBinder.Binder.GetMember(
                            CSharpBinderFlags.None, key, typeof(StopThePedEvidenceBridge),
                            new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                    getters[key] = getter;
                }

                // Invokes the dynamic get; a null value counts as unreadable, the same as a
                // missing member.
                value = getter.Target(getter, metadata);
                return value != null;
            }
            catch (RuntimeBinderException) { return false; }
            catch { return false; }
        }

        /// <summary>
        /// A string passes through unchanged, and any other enumerable contributes only its string
        /// elements joined with ", "; everything else, including non-string elements, becomes
        /// empty. E.g. a list {"bag", 3, "pipe"} becomes "bag, pipe".
        /// </summary>
        private static string ToItemText(object value)
        {
            if (value == null) return "";
            if (value is string text) return text;
            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                List<string> parts = new List<string>();
                foreach (object item in enumerable) if (item is string itemText) parts.Add(itemText);
                return string.Join(", ", parts);
            }
            return "";
        }

        private static bool ContainsConfirmedKeyword(IEnumerable<string> itemTexts, string keywordList)
        {
            // Keywords are lowercased once; an empty keyword list means nothing ever matches and
            // the result is false.
            string[] keywords = Split(keywordList).Select(x => x.ToLowerInvariant()).ToArray();
            // Whole-word terms whose presence rules out the entire entry; they cover negation,
            // smell and residue wording, and uncertainty.
            string negation = @"\b(no|without|negative|empty|odor|odour|smell|scent|residue|trace|traces|used|possibly|suspected|unknown|unidentified)\b";
            foreach (string raw in itemTexts)
            {
                // Each run of letters or digits wrapped in tildes is replaced by a space before
                // lowercasing, so removing such a token never joins two words.
                string lowered = Regex.Replace(raw, "~[a-zA-Z0-9]+~", " ").ToLowerInvariant();
                // Each text is split into entries, so a negation word only cancels its own entry.
                string[] fields = lowered.Split(new[] { ',', ';', '\n', '\r', '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string field in fields)
                {
                    string entry = field.Trim();
                    if (entry.Length == 0) continue;
                    // E.g. "cocaine residue" is skipped because of "residue", while "bag of
                    // cocaine" in another entry of the same text can still match.
                    if (Regex.IsMatch(entry, negation) || entry.Contains("not cocaine") || entry.Contains("not heroin")) continue;
                    foreach (string keyword in keywords)
                    {
                        // The lookarounds require a non-letter on both sides, so keyword "meth"
                        // matches "meth pipe" but not "methanol"; digits count as boundaries, so
                        // "meth2" still matches.
                        string pattern = @"(?<![a-z])" + Regex.Escape(keyword) + @"(?![a-z])";
                        if (Regex.IsMatch(entry, pattern)) return true;
                    }
                }
            }
            return false;
        }

        private static void TryPrepareInventoryViaPublicStpMethod(Vehicle vehicle, bool debug)
        {
            try
            {
                // Searches only assemblies already loaded, matching the simple name
                // case-insensitively; nothing is loaded from disk.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "StopThePed", StringComparison.OrdinalIgnoreCase));
                Type type = assembly == null ? null : assembly.GetType("StopThePed.API.Functions", false);
                // Only a public static method taking exactly one Vehicle is accepted; any other
                // signature leaves method null and only logs.
                MethodInfo method = type == null ? null : type.GetMethod("injectVehicleSearchItems", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Vehicle) }, null);
                // Any exception from the invoked method is caught below and, with debug on, logged
                // by message only, so the sniff carries on.
                if (method != null) method.Invoke(null, new object[] { vehicle });
                else if (debug) Game.LogTrivial("[K9Sentinel Evidence] STP inventory injection API was not found or STP is not loaded.");
            }
            catch (Exception ex) { if (debug) Game.LogTrivial("[K9Sentinel Evidence] Optional STP inventory preparation failed: " + ex.Message); }
        }

        /// <summary>
        /// All evidence logging goes through the EvidenceDebugLog setting; with it off, the check
        /// writes nothing.
        /// </summary>
        private static void Debug(Settings config, string text) { if (config.EvidenceDebugLog) Game.LogTrivial("[K9Sentinel Evidence] " + text); }
    }
}
