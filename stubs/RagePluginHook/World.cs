// Stand-in for the RagePluginHook SDK (not the real one): a tiny game world of peds and vehicles
// whose tasks take effect at once.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Rage
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float DistanceTo(Vector3 other)
        {
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Drops Z, printing only X and Y with one decimal, unlike Rage's Vector3, which includes
        /// Z.
        /// </summary>
        public override string ToString() { return X.ToString("0.0") + " " + Y.ToString("0.0"); }
    }

    public struct Model
    {
        public Model(string name) { Name = name; }
        public string Name { get; }
    }

    public static class World
    {
        private static readonly List<Entity> entities = new List<Entity>();

        internal static void Add(Entity entity) { lock (entities) entities.Add(entity); }
        internal static void Remove(Entity entity) { lock (entities) entities.Remove(entity); }
        public static Entity[] GetAllEntities() { lock (entities) return entities.ToArray(); }
        public static Ped[] GetAllPeds() { return GetAllEntities().OfType<Ped>().ToArray(); }
        public static Vehicle[] GetAllVehicles() { return GetAllEntities().OfType<Vehicle>().ToArray(); }
    }

    /// <summary>The entity's metadata: members made up at run time, by name.</summary>
    public sealed class MetadataObject : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool Contains(string name) { lock (values) return values.ContainsKey(name); }
        public override IEnumerable<string> GetDynamicMemberNames() { lock (values) return values.Keys.ToArray(); }
        public override bool TryGetMember(GetMemberBinder binder, out object result) { lock (values) return values.TryGetValue(binder.Name, out result); }
        public override bool TrySetMember(SetMemberBinder binder, object value) { lock (values) values[binder.Name] = value; return true; }
    }

    public abstract class Entity
    {
        private static int lastHandle;
        private Vector3 position;
        private bool deleted;

        protected Entity(Model model, Vector3 position, float heading)
        {
            Handle = (uint)System.Threading.Interlocked.Increment(ref lastHandle);
            Model = model;
            this.position = position;
            Heading = heading;
            World.Add(this);
        }

        public uint Handle { get; }
        public Model Model { get; }
        public float Heading { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsDead { get; private set; }
        public bool HasBlip { get; private set; }
        public dynamic Metadata { get; } = new MetadataObject();

        public virtual Vector3 Position { get { return position; } set { position = value; } }

        public bool IsValid() { return !deleted; }
        public void Delete() { deleted = true; World.Remove(this); }
        public void Kill() { if (!IsInvincible) IsDead = true; }
        public void AttachBlip() { HasBlip = true; }

        public float DistanceTo(Entity other) { return Position.DistanceTo(other.Position); }
        public float DistanceTo(Vector3 point) { return Position.DistanceTo(point); }

        /// <summary>Heading 0 faces +Y and turns anticlockwise, as in the game.</summary>
        internal Vector3 GetOffsetPosition(float right, float front)
        {
            double h = Heading * Math.PI / 180.0;
            Vector3 p = Position;
            return new Vector3(p.X + (float)(Math.Cos(h) * right - Math.Sin(h) * front),
                p.Y + (float)(Math.Sin(h) * right + Math.Cos(h) * front), p.Z);
        }

        public Vector3 GetOffsetPositionRight(float distance) { return GetOffsetPosition(distance, 0f); }
        public Vector3 GetOffsetPositionFront(float distance) { return GetOffsetPosition(0f, distance); }
    }

    public sealed class Ped : Entity
    {
        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Tasks = new TaskInvoker(this);
        }

        public TaskInvoker Tasks { get; }
        public bool BlockPermanentEvents { get; set; }
        public Vehicle CurrentVehicle { get; private set; }
        /// <summary>-1 is the driver's seat, 0 and up the passenger seats.</summary>
        public int SeatIndex { get; private set; }
        /// <summary>What the ped was last told to do.</summary>
        public string Task { get; set; } = "";
        public bool IsArmed { get; set; }
        /// <summary>The ped this one is in combat with.</summary>
        public Ped CombatTarget { get; set; }

        public override Vector3 Position
        {
            get { Vehicle v = CurrentVehicle; return v != null && v.IsValid() ? v.Position : base.Position; }
            set { CurrentVehicle = null; base.Position = value; }
        }

        /// <summary>
        /// atGetIn is ignored in this stub; a ped counts as in a vehicle only once warped in,
        /// because entering is instant.
        /// </summary>
        public bool IsInAnyVehicle(bool atGetIn) { return CurrentVehicle != null && CurrentVehicle.IsValid(); }
        public bool IsInVehicle(Vehicle vehicle, bool atGetIn) { return IsInAnyVehicle(atGetIn) && CurrentVehicle == vehicle; }

        public void WarpIntoVehicle(Vehicle vehicle, int seat)
        {
            Ped occupant = vehicle.GetPedOnSeat(seat);
            if (occupant != null && occupant != this) return;
            CurrentVehicle = vehicle;
            SeatIndex = seat;
            if (this == Game.LocalPlayer.Character) Game.LocalPlayer.LastVehicle = vehicle;
        }

        /// <summary>Steps out on the side of the seat: odd seats and the driver's on the left.</summary>
        public void LeaveVehicle()
        {
            Vehicle v = CurrentVehicle;
            if (v == null) return;
            bool left = SeatIndex == -1 || SeatIndex % 2 == 1;
            // The ped is set beside the vehicle at once, with no exit animation as in the game.
            Position = v.GetOffsetPosition(left ? -1.8f : 1.8f, SeatIndex > 0 ? -1f : 0.5f);
        }

        public Ped[] GetNearbyPeds(int max)
        {
            return World.GetAllPeds().Where(p => p != this && p.IsValid())
                .OrderBy(p => p.DistanceTo(this)).Take(max).ToArray();
        }

        public Vehicle[] GetNearbyVehicles(int max)
        {
            return World.GetAllVehicles().Where(v => v.IsValid())
                .OrderBy(v => v.DistanceTo(this)).Take(max).ToArray();
        }
    }

    public sealed class TaskInvoker
    {
        private readonly Ped ped;

        internal TaskInvoker(Ped ped) { this.ped = ped; }

        /// <summary>
        /// Tasks finish at once in this stub: the ped is placed a metre in front of the target and
        /// only Task records the fight, whereas the game runs the task over time.
        /// </summary>
        public void FightAgainst(Ped target)
        {
            ped.Position = target.GetOffsetPositionFront(1f);
            ped.Task = "fight " + target.Model.Name;
        }

        /// <summary>
        /// Speed, distance threshold and timeout are ignored; the ped gets the position and heading
        /// at once.
        /// </summary>
        public void FollowNavigationMeshToPosition(Vector3 position, float heading, float speed, float distanceThreshold, int timeout)
        {
            ped.Position = position;
            ped.Heading = heading;
            ped.Task = "go to " + position;
        }

        public void EnterVehicle(Vehicle vehicle, int seat)
        {
            ped.WarpIntoVehicle(vehicle, seat);
            ped.Task = "";
        }
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            // The plate is derived from the handle rather than given by the game; handle 1 gives
            // 1*7919 % 100000 = 7919, so the plate is 07919K.
            LicensePlate = (Handle * 7919 % 100000).ToString("00000") + "K";
        }

        public float Speed { get; set; }
        public string LicensePlate { get; set; }
        public int PassengerCapacity { get; set; } = 3;
        public SortedSet<int> OpenDoors { get; } = new SortedSet<int>();

        public Ped GetPedOnSeat(int seat)
        {
            return World.GetAllPeds().FirstOrDefault(p => p.IsInVehicle(this, false) && p.SeatIndex == seat);
        }
    }

    public sealed class Player
    {
        internal Player()
        {
            Character = new Ped(new Model("player"), new Vector3(0f, 0f, 0f), 0f);
        }

        public Ped Character { get; }
        public Vehicle LastVehicle { get; set; }
        /// <summary>What the player aims at; null when nothing.</summary>
        public Entity FreeAimingTarget { get; set; }

        public Entity GetFreeAimingTarget() { return FreeAimingTarget; }
    }
}
