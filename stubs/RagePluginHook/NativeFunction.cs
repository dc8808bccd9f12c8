// Stand-in for the RagePluginHook SDK (not the real one): the game natives the plugin calls,
// answered by name on the small world; any other native throws.
using System;
using System.Dynamic;

namespace Rage.Native
{
    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeCaller();

        private sealed class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Call(binder.Name, args);
                return true;
            }

            private static object Call(string name, object[] args)
            {
                Ped ped = args.Length > 0 ? args[0] as Ped : null;
                Vehicle vehicle = args.Length > 0 ? args[0] as Vehicle : null;
                switch (name)
                {
                    case "CLEAR_PED_TASKS": ped.Task = ""; return null;
                    case "TASK_STAND_STILL": ped.Task = "stand still"; return null;
                    case "REQUEST_ANIM_DICT": return null;
                    // Always true in this stub, unlike the game, where it turns true only once the
                    // requested dictionary has loaded.
                    case "HAS_ANIM_DICT_LOADED": return true;
                    case "TASK_PLAY_ANIM": ped.Task = "anim " + args[1] + " " + args[2]; return null;
                    case "TASK_FOLLOW_TO_OFFSET_OF_ENTITY":
                        {
                            var leader = (Entity)args[1];
                            // The ped is placed at the offset at once, where the game's task walks
                            // it there over time.
                            ped.Position = leader.GetOffsetPosition(Convert.ToSingle(args[2]), Convert.ToSingle(args[3]));
                            ped.Task = "follow " + leader.Model.Name;
                            return null;
                        }
                    case "SET_PED_INTO_VEHICLE": ped.WarpIntoVehicle((Vehicle)args[1], Convert.ToInt32(args[2])); return null;
                    case "TASK_LEAVE_VEHICLE": ped.LeaveVehicle(); return null;
                    case "GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS": return vehicle.PassengerCapacity;
                    case "IS_VEHICLE_SEAT_FREE": return vehicle.GetPedOnSeat(Convert.ToInt32(args[1])) == null;
                    case "GET_PED_IN_VEHICLE_SEAT": return vehicle.GetPedOnSeat(Convert.ToInt32(args[1]));
                    case "SET_VEHICLE_DOOR_OPEN": lock (vehicle.OpenDoors) vehicle.OpenDoors.Add(Convert.ToInt32(args[1])); return null;
                    case "SET_VEHICLE_DOOR_SHUT": lock (vehicle.OpenDoors) vehicle.OpenDoors.Remove(Convert.ToInt32(args[1])); return null;
                    case "GET_VEHICLE_NUMBER_PLATE_TEXT": return vehicle.LicensePlate;
                    case "IS_PED_IN_COMBAT": return !ped.IsDead && ped.CombatTarget == (Ped)args[1];
                    case "IS_PED_ARMED": return ped.IsArmed;
                    // Always true in this stub, whatever stands between the two entities.
                    case "HAS_ENTITY_CLEAR_LOS_TO_ENTITY": return true;
                    case "SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME":
                    case "SET_MOUSE_CURSOR_SPRITE":
                    case "SET_INPUT_EXCLUSIVE":
                    case "DISABLE_CONTROL_ACTION":
                        return null;
                    case "GET_CONTROL_NORMAL":
                        {
                            int control = Convert.ToInt32(args[1]);
                            return control == 239 ? Game.Mouse.X : control == 240 ? Game.Mouse.Y : 0f;
                        }
                    // Natives that the game has but this list lacks throw in this stub.
                    default: throw new MissingMethodException("Native " + name + " is not known to this host.");
                }
            }
        }
    }
}
