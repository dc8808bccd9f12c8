// Stand-in for the StopThePed plugin's API (not StopThePed): fills a vehicle's search items, which
// StopThePed keeps in the vehicle's metadata, with a few items picked at random.
using System;
using System.Linq;

namespace StopThePed.API
{
    public static class Functions
    {
        private static readonly string[] Items =
        {
            "wallet", "phone charger", "receipts", "sunglasses", "flashlight", "crowbar",
            "bag of cocaine", "bag of marijuana", "open beer can", "cocaine residue"
        };
        private static readonly Random random = new Random();

        /// <summary>Leaves a vehicle that already has search items as it is.</summary>
        public static void injectVehicleSearchItems(Rage.Vehicle vehicle)
        {
            if (((Rage.MetadataObject)vehicle.Metadata).Contains("VehicleSearchItems")) return;
            vehicle.Metadata.VehicleSearchItems = Items.OrderBy(item => random.Next()).Take(3).ToArray();
        }
    }
}
