/*
 * Runs one spawned K9 ped as a state machine keyed by mode. The modes cover heeling with the
 * handler, holding still, short animations, boarding and leaving vehicles, area and vehicle sniff
 * searches, timed apprehension and automatic handler protection. Command maps a spoken action
 * string to a behavior. Each behavior clears the dog's tasks and search state, then sets a new
 * mode. Each Tick call moves the active mode forward by comparing stored deadlines and next-step
 * times against one UtcNow reading. A door popper opens the K9's door, schedules an animated exit
 * through ExitVehicle and later shuts the door; Tick runs it even when no dog exists. Vehicle
 * sniff results come from the shared evidence coordinator or the Stop The Ped bridge, depending on
 * settings.
 */
using System;
using System.Collections.Generic;
using Rage;
using Rage.Native;

namespace BriraRen.K9Sentinel
{
    internal sealed class K9Controller
    {
        /// <summary>
        /// Can be swapped at runtime by UpdateSettings. Every member reads its values when it needs
        /// them, so a swap applies from the next read.
        /// </summary>
        private Settings settings;
        private readonly Random random = new Random();
        private readonly StopThePedEvidenceBridge evidenceBridge = new StopThePedEvidenceBridge();
        private readonly SharedEvidenceCoordinator sharedEvidence = new SharedEvidenceCoordinator();
        /// <summary>
        /// Null when no K9 is deployed. Spawn sets it; Dismiss and the death path in Tick clear it.
        /// </summary>
        private Ped dog;
        private Ped target;
        private Vehicle targetCar;
        /// <summary>
        /// Picks which branch of Tick runs. Every behavior method sets it after calling Clear.
        /// </summary>
        private K9Mode mode = K9Mode.None;
        /// <summary>
        /// Waypoints for the current search, walked in order by ContinueSearch using searchIndex.
        /// Clear empties the list, so each search starts from nothing.
        /// </summary>
        private readonly List<Vector3> searchPoints = new List<Vector3>();
        private int searchIndex;
        /// <summary>
        /// Keeps the "is down" notification to a single message per dog. Spawn resets it.
        /// </summary>
        private bool notifiedDead;
        /// <summary>
        /// Gates ContinueSearch, which does nothing until this time has passed. MinValue lets the
        /// first waypoint be issued on the next tick.
        /// </summary>
        private DateTime nextMove = DateTime.MinValue;
        /// <summary>
        /// Throttles re-issued follow tasks to one every 3 seconds. MinValue makes the next on-foot
        /// check re-issue at once.
        /// </summary>
        private DateTime lastFollow = DateTime.MinValue;
        /// <summary>
        /// Shared by three modes. In Entering it is the time before the warp fallback or a cancel.
        /// In Exiting it is the time of the next exit retry. In Apprehend it is the engagement time
        /// limit.
        /// </summary>
        private DateTime actionDeadline = DateTime.MinValue;
        /// <summary>
        /// One cooldown shared by auto-load in Follow mode and auto-unload in Riding mode. Each
        /// path pushes it forward so the two cannot trigger on back-to-back ticks.
        /// </summary>
        private DateTime nextAutoEnter = DateTime.MinValue;
        /// <summary>
        /// Each search waypoint gets 10 seconds before it is skipped.
        /// </summary>
        private DateTime waypointDeadline = DateTime.MinValue;
        private Vehicle boardingVehicle;
        /// <summary>
        /// -2 means no remembered seat. FindCurrentDogPassengerSeat uses this value only when it is
        /// zero or greater.
        /// </summary>
        private int boardingSeat = -2;
        /// <summary>
        /// Allows the teleport fallback to be tried only once per boarding attempt.
        /// </summary>
        private bool boardingWarpTried;
        /// <summary>
        /// Used as the exit target in the Exiting retry when dog.CurrentVehicle no longer gives a
        /// valid vehicle.
        /// </summary>
        private Vehicle unloadingVehicle;
        /// <summary>
        /// Becomes true once the handler is seen in the same vehicle as the riding K9. Auto-unload
        /// requires it, so a K9 loaded into a car the handler never entered is not unloaded just
        /// because the handler is somewhere else.
        /// </summary>
        private bool handlerHasSharedVehicle;
        /// <summary>
        /// Door popper state. The release phase and the close phase are tracked separately, so a
        /// close can still run after the release was cancelled or the dog is gone.
        /// </summary>
        private Vehicle popVehicle;
        private int popDoorIndex = -1;
        private DateTime popReleaseAt = DateTime.MinValue;
        private DateTime popCloseAt = DateTime.MinValue;
        private bool popReleasePending;
        private bool popClosePending;
        /// <summary>
        /// Limits threat scans to every 500 ms, or 3 seconds after a failed scan.
        /// </summary>
        private DateTime nextProtectionScan = DateTime.MinValue;
        /// <summary>
        /// Cooldown after an automatic protection engagement, so the K9 does not re-engage straight
        /// away.
        /// </summary>
        private DateTime nextProtectionEngagement = DateTime.MinValue;

        internal K9Controller(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Only invincibility is pushed to a live dog here. All other values are read from the new
        /// settings the next time they are used.
        /// </summary>
        internal void UpdateSettings(Settings updated)
        {
            settings = updated;
            if (Exists) dog.IsInvincible = settings.K9Invincible;
        }

        /// <summary>
        /// A dog reference that is invalid or dead counts as not existing. Most commands check this
        /// before acting.
        /// </summary>
        internal bool Exists { get { return dog != null && dog.IsValid() && !dog.IsDead; } }
        private Ped Handler { get { return Game.LocalPlayer.Character; } }
        private string DogName { get { return settings.DogName; } }

        internal void Tick()
        {
            // One timestamp serves the whole tick, so every deadline in it is compared against the
            // same instant.
            DateTime now = DateTime.UtcNow;
            // The door popper runs before the dog check so a scheduled door close still completes
            // after the K9 dies or is dismissed; the death and dismiss paths clear only
            // popReleasePending, never popClosePending, and time the close as the release step would.
            UpdateDoorPopper(now);
            if (dog == null) return;
            if (!dog.IsValid() || dog.IsDead)
            {
                if (!notifiedDead)
                {
                    Game.DisplayNotification("~r~" + DogName + " is down.~s~ Deploy a new K9 when ready.");
                    notifiedDead = true;
                }
                // After a death, the body is released to the game and all vehicle and release state
                // is dropped. A pending door close is kept so the door can still shut.
                if (dog.IsValid()) dog.IsPersistent = false;
                dog = null;
                boardingVehicle = null;
                unloadingVehicle = null;
                handlerHasSharedVehicle = false;
                // Example: if the door was opened but the release had not fired yet, the door
                // shuts one second after the dog is found dead.
                if (popReleasePending) popCloseAt = now.AddSeconds(1);
                popReleasePending = false;
                mode = K9Mode.None;
                return;
            }

            Ped player = Handler;
            // While the handler is missing or dead, every mode pauses, including protection scans.
            if (player == null || !player.IsValid() || player.IsDead) return;
            if (now >= nextProtectionScan)
            {
                nextProtectionScan = now.AddMilliseconds(500);
                // nextProtectionScan is set before the call so the check can override it with a
                // longer 3-second back-off when it fails.
                CheckHandlerProtection(player, now);
            }
            Vehicle playerVehicle = player.CurrentVehicle;

            // Auto-load: a heeling K9 tries to board whenever the handler is in a vehicle. The
            // 5-second cooldown set here stays in force when BeginEnterVehicle returns early, for
            // example with no free seat, so its notice repeats every 5 seconds. A started boarding
            // replaces it with 10 seconds.
            if (mode == K9Mode.Follow && playerVehicle != null && playerVehicle.IsValid()
                && settings.AutoLoadWithHandler && now >= nextAutoEnter)
            {
                nextAutoEnter = now.AddSeconds(5);
                BeginEnterVehicle(playerVehicle);
                return;
            }

            if (mode == K9Mode.Riding)
            {
                // While a door release is scheduled, UpdateDoorPopper owns the exit, so Riding
                // logic stands down.
                if (popReleasePending) return;
                // The dog left the vehicle by other means, so it falls back to heeling.
                if (!dog.IsInAnyVehicle(false))
                {
                    boardingVehicle = null;
                    Follow();
                    return;
                }
                Vehicle dogVehicle = dog.CurrentVehicle;
                if (dogVehicle != null && dogVehicle.IsValid() && playerVehicle == dogVehicle)
                    handlerHasSharedVehicle = true;
                // Auto-unload fires once the handler has been in this vehicle and is now
                // elsewhere, on foot or in another car. It runs at most every 4 seconds.
                // ExitVehicle refuses while the car moves faster than 1.5, so a moving car just
                // delays it to a later try.
                if (settings.AutoUnloadWithHandler && handlerHasSharedVehicle && dogVehicle != null
                    && dogVehicle.IsValid() && playerVehicle != dogVehicle && now >= nextAutoEnter)
                {
                    nextAutoEnter = now.AddSeconds(4);
                    ExitVehicle(false);
                }
                return;
            }

            if (mode == K9Mode.Entering)
            {
                if (boardingVehicle == null || !boardingVehicle.IsValid())
                {
                    CancelBoarding("K9 vehicle is no longer available.");
                    return;
                }
                // A boarding counts as complete the moment the dog is seen inside, whether it
                // walked in or was teleported.
                if (dog.IsInVehicle(boardingVehicle, false))
                {
                    CompleteBoarding();
                    return;
                }
                if (now >= actionDeadline)
                {
                    // On timeout the K9 is teleported in at most once. The remembered seat is kept
                    // if it is still free; otherwise another free passenger seat is looked up.
                    if (settings.VehicleEntryWarpFallback && !boardingWarpTried)
                    {
                        boardingWarpTried = true;
                        int seat = IsPassengerSeatFree(boardingVehicle, boardingSeat)
                                   ? boardingSeat : FindFreePassengerSeat(boardingVehicle);
                        if (seat >= 0)
                        {
                            boardingSeat = seat;
                            try
                            {
                                NativeFunction.Natives.CLEAR_PED_TASKS(dog);
                                NativeFunction.Natives.SET_PED_INTO_VEHICLE(dog, boardingVehicle, seat);
                                // After a teleport the deadline is pushed back 2 seconds. If the
                                // dog is not seen inside by then, boardingWarpTried is set, so the
                                // next timeout goes straight to CancelBoarding.
                                actionDeadline = now.AddSeconds(2);
                                if (dog.IsInVehicle(boardingVehicle, false)) CompleteBoarding();
                            }
                            catch (Exception ex)
                            {
                                Game.LogTrivial("[K9Sentinel] Vehicle boarding warp failed: " + ex);
                                CancelBoarding("K9 vehicle boarding failed. Check RagePluginHook.log.");
                            }
                            return;
                        }
                    }
                    // Reached when the teleport fallback is disabled, was already used, or no
                    // passenger seat is free.
                    CancelBoarding("No free passenger seat for " + DogName + ".");
                }
                return;
            }

            if (mode == K9Mode.Exiting)
            {
                // The exit is done once the dog is in no vehicle at all, even if it ends up far
                // from the car.
                if (!dog.IsInAnyVehicle(false))
                {
                    unloadingVehicle = null;
                    Follow();
                    Game.DisplaySubtitle(DogName + ": out of vehicle.", 1800);
                    return;
                }
                // Re-sends the leave task with flag 16 every 2 seconds until the dog is out.
                if (now >= actionDeadline)
                {
                    try
                    {
                        Vehicle exitVehicle = dog.CurrentVehicle;
                        if (exitVehicle == null || !exitVehicle.IsValid())
                        {
                            if (unloadingVehicle != null && unloadingVehicle.IsValid()) exitVehicle = unloadingVehicle;
                        }
                        if (exitVehicle != null && exitVehicle.IsValid())
                            NativeFunction.Natives.TASK_LEAVE_VEHICLE(dog, exitVehicle, 16);
                    }
                    catch (Exception ex) { Game.LogTrivial("[K9Sentinel] Vehicle exit retry: " + ex); }
                    actionDeadline = now.AddSeconds(2);
                }
                return;
            }

            if (mode == K9Mode.Apprehend)
            {
                // The engagement ends when the target is gone or dead, the time limit from
                // BeginApprehension has passed, or the dog has strayed more than 70 from the
                // handler.
                if (target == null || !target.IsValid() || target.IsDead || now >= actionDeadline
                    || dog.DistanceTo(player) > 70f)
                {
                    Game.DisplaySubtitle(DogName + " returning to handler.", 2000);
                    Release();
                    return;
                }
                if (dog.DistanceTo(target) < 2.2f && now >= nextMove)
                {
                    nextMove = now.AddSeconds(2);
                }
                return;
            }

            if (mode == K9Mode.SearchArea || mode == K9Mode.SearchVehicle)
            {
                ContinueSearch(now);
                return;
            }

            if (mode == K9Mode.Follow && playerVehicle == null)
            {
                float playerDistance = dog.DistanceTo(player);
                // Emergency warp beside the handler. playerDistance was measured before the warp
                // and is over 85. When that exceeds PatrolFollowDistance, the lastFollow reset
                // makes the check below re-issue the follow task in this same tick.
                if (settings.AllowEmergencyWarp && playerDistance > 85f)
                {
                    dog.Position = player.GetOffsetPositionRight(1.5f);
                    lastFollow = DateTime.MinValue;
                }
                // Re-issues the follow task at most every 3 seconds, only while the dog is farther
                // than PatrolFollowDistance.
                if (playerDistance > settings.PatrolFollowDistance && now > lastFollow.AddSeconds(3))
                {
                    IssueFollow(player);
                    lastFollow = now;
                }
            }
        }

        internal void Spawn()
        {
            // Only one K9 at a time; a living dog blocks a second spawn.
            if (Exists)
            {
                Game.DisplayNotification("K9 already deployed. Use your voice dismissal command to send it off duty.");
                return;
            }
            Ped player = Handler;
            if (player == null || !player.IsValid() || player.IsDead) return;

            try
            {
                // Spawns 1.8 to the handler's right, facing the handler's heading.
                Vector3 location = player.GetOffsetPositionRight(1.8f);
                dog = new Ped(new Model(settings.DogModel), location, player.Heading);
                if (!dog.IsValid())
                {
                    dog = null;
                    Game.DisplayNotification("~r~Unable to spawn K9 model: " + settings.DogModel);
                    return;
                }
                // Persistence keeps the game from cleaning up the ped. BlockPermanentEvents keeps
                // ambient events from overriding the K9's tasks.
                dog.IsPersistent = true;
                dog.IsInvincible = settings.K9Invincible;
                dog.BlockPermanentEvents = true;
                notifiedDead = false;
                dog.AttachBlip();
                // Follow sets the initial mode and starts heeling right away.
                Follow();
                Game.DisplayNotification("~b~BriraRen K9 Sentinel~s~: " + DogName + " is now on patrol.");
            }
            catch (Exception ex)
            {
                dog = null;
                Game.DisplayNotification("~r~K9 spawn failed: " + ex.Message);
            }
        }

        internal void Dismiss()
        {
            // Unlike the death path, a living dog is deleted outright instead of being released to
            // the game.
            if (dog != null && dog.IsValid()) dog.Delete();
            dog = null;
            target = null;
            targetCar = null;
            boardingVehicle = null;
            unloadingVehicle = null;
            handlerHasSharedVehicle = false;
            // popClosePending and popVehicle are kept, as on the death path, so an already opened
            // door still shuts.
            if (popReleasePending) popCloseAt = DateTime.UtcNow.AddSeconds(1);
            popReleasePending = false;
            searchPoints.Clear();
            mode = K9Mode.None;
            Game.DisplayNotification("~b~K9 Sentinel~s~: " + DogName + " is off duty.");
        }

        internal void Command(string action, Ped selectedTarget = null, Vehicle selectedVehicle = null)
        {
            // Spawn and Dismiss are matched before the existence check, so they work with or
            // without a K9.
            if (action.Equals("Spawn", StringComparison.OrdinalIgnoreCase)) { Spawn(); return; }
            if (action.Equals("Dismiss", StringComparison.OrdinalIgnoreCase)) { Dismiss(); return; }
            if (!Exists)
            {
                Game.DisplayNotification("Deploy your K9 first using your voice Spawn command (hold and release push-to-talk).");
                return;
            }

            // Other actions are matched lowercase. "follow" and "come" map to the same behavior,
            // and unknown words only produce a notification.
            switch (action.ToLowerInvariant())
            {
                case "follow": Follow(); break;
                case "come": Follow(); break;
                case "stay": Stay(); break;
                case "sit": DoSit(); break;
                case "down": DoDown(); break;
                case "entervehicle": BeginEnterVehicle(FindHandlerVehicle()); break;
                case "exitvehicle": ExitVehicle(); break;
                case "bark": Bark(); break;
                case "searcharea": BeginAreaSearch(); break;
                case "searchvehicle": BeginVehicleSearch(selectedVehicle); break;
                case "apprehend": Apprehend(selectedTarget); break;
                case "release": Release(); break;
                default: Game.DisplayNotification("No action implemented for '" + action + "'."); break;
            }
        }

        // ---------- behaviors ----------------------------------------------

        private void Clear()
        {
            // Resets tasks, search progress and target, but leaves mode and vehicle state alone.
            // Each caller sets its own mode afterward.
            if (Exists) NativeFunction.Natives.CLEAR_PED_TASKS(dog);
            searchPoints.Clear();
            searchIndex = 0;
            target = null; targetCar = null;
        }

        private void IssueFollow(Ped player)
        {
            if (!Exists) return;
            // Used both when Follow starts and for the throttled re-issues in Tick, which send it
            // again whenever the dog falls behind.
            NativeFunction.Natives.TASK_FOLLOW_TO_OFFSET_OF_ENTITY(dog, player,
                1.1f, -1f, 0f, 2.25f, -1, 2.0f, true);
        }

        private void Follow()
        {
            // Every completed, cancelled or failed behavior ends here, so Follow mode is the
            // resting state.
            Clear();
            mode = K9Mode.Follow;
            IssueFollow(Handler);
            lastFollow = DateTime.UtcNow;
            Game.DisplaySubtitle(DogName + ": heeling with handler.", 2000);
        }

        private void Stay()
        {
            Clear();
            mode = K9Mode.Stay;
            // A duration of -1 keeps the dog standing until another task replaces it.
            NativeFunction.Natives.TASK_STAND_STILL(dog, -1);
            Game.DisplaySubtitle(DogName + ": stay.", 1800);
        }

        /// <summary>
        /// Plays a dog animation, waiting up to two seconds for its dictionary to load.
        /// </summary>
        private void PlayDogAnimation(string dict, string animation, int duration = -1)
        {
            // Yields the current fiber while waiting, so the caller blocks for up to 2 seconds
            // while the dictionary loads.
            NativeFunction.Natives.REQUEST_ANIM_DICT(dict);
            for (DateTime loadDeadline = DateTime.UtcNow.AddSeconds(2);
                 !NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>(dict) && DateTime.UtcNow < loadDeadline;)
                GameFiber.Yield();

            if (NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>(dict))
            {
                // A negative duration selects flag 1, so the Sit and Down poses repeat. Bark
                // passes 2400 ms with flag 0, so it plays once.
                NativeFunction.Natives.TASK_PLAY_ANIM(dog, dict, animation,
                    4f, -4f, duration, duration < 0 ? 1 : 0, 0f, false, false, false);
            }
            else
            {
                Game.DisplayNotification("K9 animation could not load.");
            }
        }

        private void DoSit()
        {
            Clear();
            mode = K9Mode.Sit;
            PlayDogAnimation("creatures@rottweiler@amb@world_dog_sitting@base", "base");
            Game.DisplaySubtitle(DogName + ": sit.", 1800);
        }

        private void DoDown()
        {
            Clear();
            mode = K9Mode.Down;
            PlayDogAnimation("creatures@rottweiler@amb@sleep_in_kennel@", "sleep_in_kennel");
            Game.DisplaySubtitle(DogName + ": down.", 1800);
        }

        private void Bark()
        {
            Clear();
            // After the bark the K9 is left in Stay mode, so Tick does not send it back to heel.
            mode = K9Mode.Stay;
            PlayDogAnimation("creatures@rottweiler@amb@world_dog_barking@idle_a", "idle_a", 2400);
            Game.DisplaySubtitle(DogName + ": speak.", 1800);
        }

        private Vehicle FindHandlerVehicle()
        {
            Ped player = Handler;
            // The handler's current vehicle is returned even when it is full. BeginEnterVehicle
            // then reports that no seat is free.
            Vehicle current = player.CurrentVehicle;
            if (current != null && current.IsValid()) return current;

            Vehicle last = Game.LocalPlayer.LastVehicle;
            // Next choice is the last vehicle used, if it is within 25 and has a free passenger
            // seat.
            if (last != null && last.IsValid() && last.DistanceTo(player) <= 25f && FindFreePassengerSeat(last) >= 0)
                return last;

            Vehicle best = null;
            float bestDistance = 20f;
            // Last choice is the nearest of up to 20 nearby vehicles that is under 20 away and has
            // a free passenger seat. Null means none qualified.
            foreach (Vehicle nearby in player.GetNearbyVehicles(20))
            {
                if (nearby == null || !nearby.IsValid()) continue;
                float distance = nearby.DistanceTo(player);
                if (distance >= bestDistance) continue;
                if (FindFreePassengerSeat(nearby) < 0) continue;
                best = nearby;
                bestDistance = distance;
            }
            return best;
        }

        private int PassengerCount(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.IsValid()) return 0;
            try
            {
                int capacity = NativeFunction.Natives.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS<int>(vehicle);
                // The capacity is clamped to 0..30, and a failed read gives 0. Seat loops then run
                // no passes, and every seat counts as unavailable.
                return Math.Max(0, Math.Min(capacity, 30));
            }
            catch (Exception ex) { Game.LogTrivial("[K9Sentinel] Could not read vehicle passenger capacity: " + ex); return 0; }
        }

        private bool IsPassengerSeatFree(Vehicle vehicle, int seat)
        {
            // Passenger seats are indexed 0 to count minus one here. Anything outside that range
            // is reported as not free.
            if (seat < 0 || seat >= PassengerCount(vehicle)) return false;
            try { return NativeFunction.Natives.IS_VEHICLE_SEAT_FREE<bool>(vehicle, seat, false); }
            catch (Exception ex) { Game.LogTrivial("[K9Sentinel] Passenger seat check failed: " + ex); return false; }
        }

        private int FindFreePassengerSeat(Vehicle vehicle)
        {
            int passengerCount = PassengerCount(vehicle);
            // Rear seats are tried first and front seat 0 last. Example: with three passenger
            // seats and seat 1 taken, seat 1 fails, seat 2 is free, and 2 is returned.
            for (int seat = 1; seat < passengerCount; seat++)
                if (IsPassengerSeatFree(vehicle, seat)) return seat;
            if (passengerCount > 0 && IsPassengerSeatFree(vehicle, 0)) return 0;
            return -1;
        }

        private void BeginEnterVehicle(Vehicle vehicle)
        {
            if (!Exists) return;
            if (vehicle == null || !vehicle.IsValid())
            {
                Game.DisplayNotification("No nearby usable vehicle. Enter a car or stand by one and say Load Up.");
                return;
            }
            // If the dog is already in the requested vehicle, it just switches to Riding without a
            // new task.
            if (dog.IsInVehicle(vehicle, false))
            {
                boardingVehicle = vehicle;
                mode = K9Mode.Riding;
                handlerHasSharedVehicle = Handler.CurrentVehicle == vehicle;
                Game.DisplaySubtitle(DogName + " is already riding.", 1800);
                return;
            }
            if (dog.IsInAnyVehicle(false))
            {
                Game.DisplayNotification(DogName + " is in another vehicle. Give the Out command first.");
                return;
            }
            // A boarding to the same vehicle that is already underway is left alone. A different
            // vehicle cancels it silently first; CancelBoarding's Follow call is then overwritten
            // below.
            if (mode == K9Mode.Entering && boardingVehicle != null && boardingVehicle.IsValid())
            {
                if (boardingVehicle == vehicle) return;
                CancelBoarding(null);
            }
            // The dog must be within 45 of the vehicle before any seat lookup.
            if (dog.DistanceTo(vehicle) > 45f)
            {
                Game.DisplayNotification(DogName + " is too far from the vehicle (45m max).");
                return;
            }

            int seat = FindFreePassengerSeat(vehicle);
            if (seat < 0)
            {
                Game.DisplayNotification("No free passenger seat. The K9 cannot replace the driver or occupants.");
                return;
            }

            Clear();
            boardingVehicle = vehicle;
            boardingSeat = seat;
            boardingWarpTried = false;
            unloadingVehicle = null;
            handlerHasSharedVehicle = false;
            mode = K9Mode.Entering;
            actionDeadline = DateTime.UtcNow.AddSeconds(settings.VehicleEntryTimeoutSeconds);
            // Holds off the shared auto-load and auto-unload cooldown for 10 seconds while
            // boarding starts.
            nextAutoEnter = DateTime.UtcNow.AddSeconds(10);
            try
            {
                // Normal Enter/Exit vehicle animation as a vehicle passenger.
                dog.Tasks.EnterVehicle(vehicle, seat);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[K9Sentinel] Normal vehicle entry unavailable: " + ex);
                // If the entry task throws, the deadline is set to now, so the next Tick goes
                // straight to the teleport fallback or to a cancel.
                actionDeadline = DateTime.UtcNow;
            }
            Game.DisplaySubtitle(DogName + ": loading into passenger seat.", 2000);
        }

        private void CompleteBoarding()
        {
            mode = K9Mode.Riding;
            boardingWarpTried = false;
            // If the handler is already inside the same vehicle, auto-unload is armed from the
            // start. Otherwise it waits until the handler is seen inside.
            handlerHasSharedVehicle = boardingVehicle != null && Handler.CurrentVehicle == boardingVehicle;
            // Allows auto-unload to be checked 4 seconds after boarding.
            nextAutoEnter = DateTime.UtcNow.AddSeconds(4);
            Game.DisplaySubtitle(DogName + " is in the vehicle.", 2500);
        }

        private void CancelBoarding(string notification)
        {
            boardingVehicle = null; boardingSeat = -2; boardingWarpTried = false;
            handlerHasSharedVehicle = false;
            // Auto-load waits 10 seconds before trying again, so a failed boarding does not retry
            // at once.
            nextAutoEnter = DateTime.UtcNow.AddSeconds(10);
            Follow();
            // A null or empty message cancels without a notification, as BeginEnterVehicle does
            // when switching vehicles.
            if (!string.IsNullOrEmpty(notification)) Game.DisplayNotification(notification);
        }

        /// <summary>
        /// Unloads the K9 from its current vehicle. Tick retries the exit every two
        /// seconds and returns the K9 to heel once it is out.
        /// </summary>
        private void ExitVehicle(bool preferAnimatedExit = false)
        {
            if (!Exists) return;
            // If the K9 is still walking to a car, the Out command cancels the boarding instead.
            if (mode == K9Mode.Entering && !dog.IsInAnyVehicle(false))
            {
                CancelBoarding(DogName + ": boarding cancelled.");
                return;
            }
            Vehicle vehicle = dog.CurrentVehicle;
            if (vehicle == null || !vehicle.IsValid()) { Follow(); return; }
            // Unloading is refused above speed 1.5. Auto-unload tries again after its cooldown.
            if (vehicle.Speed > 1.5f)
            {
                Game.DisplayNotification("Stop the vehicle before unloading " + DogName + ".");
                return;
            }

            Clear();
            // A manual or automatic unload replaces any scheduled door release, and times its close.
            if (popReleasePending) popCloseAt = DateTime.UtcNow.AddSeconds(settings.DoorPopperCloseDelaySeconds);
            popReleasePending = false;
            boardingVehicle = null; boardingSeat = -2;
            unloadingVehicle = vehicle;
            handlerHasSharedVehicle = false;
            mode = K9Mode.Exiting;
            // Tick's Exiting branch re-sends the leave task once this 2-second deadline passes.
            actionDeadline = DateTime.UtcNow.AddSeconds(2);
            // Gives the K9 5 seconds out of the car before auto-load could put it back in.
            nextAutoEnter = DateTime.UtcNow.AddSeconds(5);
            try
            {
                // Door-popper releases use the normal exit; other unloads use exit flag 16.
                NativeFunction.Natives.TASK_LEAVE_VEHICLE(dog, vehicle, preferAnimatedExit ? 0 : 16);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[K9Sentinel] Vehicle exit command failed: " + ex);
                Game.DisplayNotification(DogName + " could not unload. Check RagePluginHook.log.");
            }
            Game.DisplaySubtitle(DogName + ": unloading.", 2000);
        }

        // ---------- Door Popper: remote K9 release ---------------------------

        internal void ActivateDoorPopper()
        {
            // When the feature is disabled, the call returns with no message.
            if (!settings.DoorPopperEnabled) return;
            if (!Exists)
            {
                Game.DisplayNotification("~o~K9 Sentinel:~s~ Deploy your K9 with your voice first.");
                return;
            }
            // Only one release can be scheduled at a time.
            if (popReleasePending)
            {
                Game.DisplaySubtitle(DogName + ": door release already in progress.", 1800);
                return;
            }

            Vehicle vehicle = dog.CurrentVehicle;
            if (vehicle == null || !vehicle.IsValid())
            {
                Game.DisplayNotification(DogName + " is not riding in a vehicle.");
                return;
            }
            Ped player = Handler;
            if (player == null || !player.IsValid() || player.IsDead) return;
            // The handler must be on foot and within DoorPopperMaxHandlerDistance of the stopped
            // vehicle.
            if (player.IsInAnyVehicle(false))
            {
                Game.DisplayNotification("~o~Door popper:~s~ Exit your patrol vehicle before releasing " + DogName + ".");
                return;
            }
            if (vehicle.Speed > 1.5f)
            {
                Game.DisplayNotification("~o~Door popper:~s~ Stop the vehicle before releasing the K9.");
                return;
            }
            if (vehicle.DistanceTo(player) > settings.DoorPopperMaxHandlerDistance)
            {
                Game.DisplayNotification("~o~Door popper:~s~ Vehicle is too far away (" +
                    settings.DoorPopperMaxHandlerDistance + "m max).");
                return;
            }

            // A configured index of zero or more is used as given. A negative value means the door
            // is derived from the K9's passenger seat.
            int doorIndex = settings.DoorPopperDoorIndex;
            if (doorIndex < 0)
            {
                // Example: a K9 found in passenger seat 1 gets door index 2. A return of -1 means
                // the seat was not found, and the popper stops without opening anything.
                int dogSeat = FindCurrentDogPassengerSeat(vehicle);
                if (dogSeat == 0) doorIndex = 1;      // front passenger door
                else if (dogSeat == 1) doorIndex = 2; // rear left door
                else if (dogSeat == 2) doorIndex = 3; // rear right door
                else if (dogSeat >= 3) doorIndex = 2; // SUV/extended bench overflow
                else { Game.DisplayNotification("~o~Door popper:~s~ Could not identify K9 seat. Set [DoorPopper] DoorIndex= in the INI."); return; }
            }

            // Open only the K9's door.
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(vehicle, doorIndex, false, true); }
            catch (Exception ex)
            {
                Game.LogTrivial("[K9Sentinel DoorPopper] Door opening failed: " + ex);
                Game.DisplayNotification("~r~Door popper:~s~ Could not open vehicle door. Check RPH log.");
                return;
            }

            popVehicle = vehicle;
            popDoorIndex = doorIndex;
            // The release fires in UpdateDoorPopper after DoorPopperReleaseDelayMs. With
            // auto-close off, the door is left open.
            popReleaseAt = DateTime.UtcNow.AddMilliseconds(settings.DoorPopperReleaseDelayMs);
            popCloseAt = DateTime.MinValue;
            popReleasePending = true;
            // popCloseAt stays MinValue until the release step (or what cancels it) schedules the close.
            popClosePending = settings.DoorPopperAutoClose;
            Game.DisplaySubtitle("~b~K9 DOOR POPPER~s~ - " + DogName + " deploying to handler.", 2300);
            Game.LogTrivial("[K9Sentinel DoorPopper] Opened door index " + doorIndex + "; release scheduled for " + DogName + ".");
        }

        private int FindCurrentDogPassengerSeat(Vehicle vehicle)
        {
            // The seat remembered from boarding is trusted when the vehicle matches. Otherwise
            // each passenger seat is checked for the dog, and -1 means it was not found.
            if (boardingVehicle == vehicle && boardingSeat >= 0) return boardingSeat;
            try
            {
                for (int seat = 0; seat < PassengerCount(vehicle); seat++)
                {
                    Ped occupant = NativeFunction.Natives.GET_PED_IN_VEHICLE_SEAT<Ped>(vehicle, seat, false);
                    if (occupant != null && occupant.IsValid() && occupant == dog) return seat;
                }
            }
            catch (Exception ex) { Game.LogTrivial("[K9Sentinel DoorPopper] Seat lookup failed: " + ex); }
            return -1;
        }

        private void UpdateDoorPopper(DateTime now)
        {
            // popReleasePending is cleared before ExitVehicle runs. ExitVehicle then skips its own
            // close timing, and the delay set here applies instead.
            if (popReleasePending && now >= popReleaseAt)
            {
                popReleasePending = false;
                if (Exists && dog.IsInAnyVehicle(false) && dog.CurrentVehicle == popVehicle)
                {
                    ExitVehicle(true);
                    popCloseAt = now.AddSeconds(settings.DoorPopperCloseDelaySeconds);
                }
                else popCloseAt = now.AddSeconds(1);
            }

            // A close is armed only once popCloseAt is set by the release step, an unload, a death
            // or a dismiss. The MinValue check keeps a pending close from shutting the door before
            // the K9 has been told to exit.
            if (!popClosePending || now < popCloseAt || popCloseAt == DateTime.MinValue) return;
            // If the vehicle is gone, the close is dropped.
            if (popVehicle == null || !popVehicle.IsValid()) { popClosePending = false; popVehicle = null; return; }
            if (Exists && dog.IsInVehicle(popVehicle, false))
            {
                // Wait until the K9 has actually cleared the vehicle before restoring the door.
                popCloseAt = now.AddMilliseconds(500);
                return;
            }
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_SHUT(popVehicle, popDoorIndex, false); }
            catch (Exception ex) { Game.LogTrivial("[K9Sentinel DoorPopper] Auto-close failed: " + ex); }
            popClosePending = false; popVehicle = null; popDoorIndex = -1;
        }

        private void CheckHandlerProtection(Ped player, DateTime now)
        {
            if (!settings.HandlerProtectionEnabled || !Exists || now < nextProtectionEngagement) return;
            // With ProtectionOnlyWhenFollowing set, only Follow mode can trigger a defense.
            // Otherwise Stay, Sit, Down and search modes can too.
            if (settings.ProtectionOnlyWhenFollowing && mode != K9Mode.Follow) return;
            if (mode == K9Mode.Apprehend || mode == K9Mode.Entering || mode == K9Mode.Exiting || mode == K9Mode.Riding) return;
            // Both the dog and the handler must be on foot, and the dog must be within
            // ProtectionRange of the handler.
            if (dog.IsInAnyVehicle(false) || player.IsInAnyVehicle(false)) return;
            if (dog.DistanceTo(player) > settings.ProtectionRange) return;

            Ped bestThreat = null;
            // The bound starts at ProtectionRange and drops with each accepted candidate, so the
            // closest qualifying attacker wins.
            float bestDistance = settings.ProtectionRange;
            try
            {
                // Each of up to 16 nearby peds must pass every filter in turn: alive, on foot, in
                // range, and in combat with the handler. Armed and line-of-sight checks apply only
                // when their settings are enabled.
                foreach (Ped candidate in player.GetNearbyPeds(16))
                {
                    if (candidate == null || !candidate.IsValid() || candidate.IsDead || candidate == player || candidate == dog) continue;
                    float distance = candidate.DistanceTo(player);
                    if (distance > bestDistance || candidate.IsInAnyVehicle(false)) continue;

                    // Only peds in combat with the handler count as threats.
                    bool confirmedAggression = NativeFunction.Natives.IS_PED_IN_COMBAT<bool>(candidate, player);
                    if (!confirmedAggression) continue;

                    // With ProtectionArmedThreatsOnly off, the armed native is never called.
                    bool armedThreat = !settings.ProtectionArmedThreatsOnly
                        || NativeFunction.Natives.IS_PED_ARMED<bool>(candidate, 7);
                    if (!armedThreat) continue;

                    bool hasLineOfSight = !settings.ProtectionRequireLineOfSight
                        || NativeFunction.Natives.HAS_ENTITY_CLEAR_LOS_TO_ENTITY<bool>(dog, candidate, 17);
                    if (!hasLineOfSight) continue;

                    bestThreat = candidate;
                    bestDistance = distance;
                }

                if (bestThreat == null) return;

                // The cooldown starts before engaging, so a thrown exception cannot cause an
                // immediate re-engagement.
                nextProtectionEngagement = now.AddSeconds(settings.ProtectionCooldownSeconds);
                BeginApprehension(bestThreat, settings.ProtectionEngageSeconds, true);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[K9Sentinel HandlerProtection] Threat detection failed: " + ex);
                // Overrides the 500 ms interval Tick set just before the call, so a failing scan
                // backs off to 3 seconds.
                nextProtectionScan = now.AddSeconds(3);
            }
        }

        private void BeginApprehension(Ped suspect, int seconds, bool autoProtection)
        {
            // Expects a living dog. Both callers reach it only after an existence check.
            Clear();
            target = suspect;
            mode = K9Mode.Apprehend;
            // Tick's Apprehend branch releases the dog once this limit passes. Manual orders use
            // 10 seconds; protection uses ProtectionEngageSeconds.
            actionDeadline = DateTime.UtcNow.AddSeconds(seconds);
            dog.Tasks.FightAgainst(target);
            if (autoProtection)
            {
                Game.DisplayNotification("~o~K9 HANDLER PROTECTION~s~ - " + DogName + " defending handler (" + seconds + "s max).");
                Game.LogTrivial("[K9Sentinel HandlerProtection] Confirmed attacker engaged; automatic timed defense activated.");
            }
            else Game.DisplayNotification("~o~K9 ENGAGED~s~ - " + DogName + " pursuing selected target (" + seconds + "s limit).");
        }

        // ---------- search -------------------------------------------------

        private void BeginAreaSearch()
        {
            if (dog.IsInAnyVehicle(false)) { Game.DisplayNotification("Unload your K9 first."); return; }
            // Clear empties searchPoints, so the loop below builds a fresh list of five.
            Clear();
            mode = K9Mode.SearchArea;
            Vector3 center = dog.Position;
            // Generate a handful of random points around the K9.
            for (int i = 0; i < 5; i++)
            {
                // The five angles are spaced 72 degrees apart, each with up to 0.5 radian of
                // random jitter.
                double angle = (Math.PI * 2 * i / 5) + random.NextDouble() * 0.5;
                // Each point lies 55 to 100 percent of SearchRadius from the dog. Example: with
                // SearchRadius 20 the distance is between 11 and 20, at the dog's own height.
                float distance = settings.SearchRadius * (0.55f + (float)random.NextDouble() * 0.45f);
                searchPoints.Add(new Vector3(
                    center.X + (float)Math.Cos(angle) * distance,
                    center.Y + (float)Math.Sin(angle) * distance, center.Z));
            }
            searchIndex = 0;
            // Resetting nextMove lets the first waypoint be issued on the next tick.
            nextMove = DateTime.MinValue;
            waypointDeadline = DateTime.UtcNow.AddSeconds(10);
            Game.DisplayNotification(DogName + " sweeping the nearby area (visual search only).");
        }

        private void BeginVehicleSearch(Vehicle selected)
        {
            if (dog.IsInAnyVehicle(false)) { Game.DisplayNotification("Unload your K9 first."); return; }
            // An invalid selection, or one more than 20 from the handler, is replaced by the
            // nearest vehicle within 16.
            if (selected == null || !selected.IsValid() || selected.DistanceTo(Handler) > 20f)
                selected = NearestVehicle();
            if (selected == null) { Game.DisplayNotification("No vehicle nearby to search."); return; }

            Clear();
            targetCar = selected;
            mode = K9Mode.SearchVehicle;
            // Four points are set around the car: front, right side, rear, left side, walked in
            // that order.
            searchPoints.Add(selected.GetOffsetPositionFront(2f));
            searchPoints.Add(selected.GetOffsetPositionRight(1.6f));
            searchPoints.Add(selected.GetOffsetPositionFront(-2f));
            searchPoints.Add(selected.GetOffsetPositionRight(-1.6f));
            searchIndex = 0;
            nextMove = DateTime.MinValue;
            waypointDeadline = DateTime.UtcNow.AddSeconds(10);
            if (settings.SharedEvidenceEnabled)
            {
                // Evidence is assigned when the sniff starts; ContinueSearch reads it once the
                // last waypoint is done.
                sharedEvidence.Assign(selected, settings);
                Game.DisplayNotification(DogName + " starting vehicle sniff. Shared evidence assigned to this vehicle.");
            }
            else
            {
                Game.DisplayNotification(DogName + " starting vehicle sniff. Checking available Stop The Ped evidence on completion.");
            }
        }

        private Vehicle NearestVehicle()
        {
            Vehicle best = null; float bestDistance = 16f;
            // The nearest of up to 16 nearby vehicles within 16, whatever its occupancy.
            foreach (Vehicle nearby in Handler.GetNearbyVehicles(16))
            {
                if (nearby == null || !nearby.IsValid()) continue;
                float distance = nearby.DistanceTo(Handler);
                if (distance < bestDistance) { bestDistance = distance; best = nearby; }
            }
            return best;
        }

        private void ContinueSearch(DateTime now)
        {
            if (now < nextMove) return;
            // Reached once every waypoint is used up. The result is reported, then the K9 always
            // returns to heel.
            if (searchIndex >= searchPoints.Count)
            {
                if (mode == K9Mode.SearchVehicle && targetCar != null && targetCar.IsValid())
                {
                    SharedVehicleEvidence evidence;
                    // The shared record is used only when the feature is enabled and the
                    // coordinator holds one for this car. Otherwise the Stop The Ped bridge is
                    // queried.
                    if (settings.SharedEvidenceEnabled && sharedEvidence.TryGet(targetCar, out evidence))
                    {
                        string handoff = sharedEvidence.HandoffState(evidence);
                        // A result is reported only after the handoff reaches "METADATA_WRITTEN".
                        // Otherwise the companion status is examined in order, and the first
                        // mismatch picks the message.
                        if (handoff != "METADATA_WRITTEN")
                        {
                            string companion = sharedEvidence.CompanionStatus();
                            Game.LogTrivial("[K9Sentinel Shared] Vehicle " + evidence.VehicleId + " handoff=" + handoff +
                                "; companion=" + companion + "; request=" + evidence.RequestId +
                                "; evidenceFolder=" + sharedEvidence.EvidenceFolderPath +
                                ". Check K9_SENTINEL_STP_COMPANION_BUILD_LOG.txt and [K9Sentinel STP Companion] in RagePluginHook.log.");
                            if (companion == "STATUS_FILE_MISSING")
                                Game.DisplayNotification("~o~K9 Sentinel STP companion not detected.~s~ Check companion DLL, LSPDFR load, and bridge diagnostics.");
                            else if (companion == "STALE_HEARTBEAT")
                                Game.DisplayNotification("~o~K9 Sentinel STP companion heartbeat expired.~s~ Run CHECK_K9_SENTINEL_BRIDGE.bat.");
                            else if (companion != "LISTENING")
                                Game.DisplayNotification("~o~K9 Sentinel STP companion not listening (" + companion + ").~s~ Run bridge diagnostics.");
                            else if (handoff == "UNAVAILABLE")
                                Game.DisplayNotification("~o~K9 bridge could not write vehicle metadata.~s~ See RagePluginHook.log.");
                            else
                                Game.DisplayNotification("~o~K9 evidence handoff not acknowledged.~s~ See RagePluginHook.log.");
                        }
                        else if (evidence.ContainsNarcotics)
                        {
                            Game.DisplayNotification("~r~K9 ALERT - NARCOTICS DETECTED~s~ | Shared vehicle inventory. Confirm via Stop The Ped search.");
                        }
                        else
                        {
                            Game.DisplayNotification(DogName + ": no narcotics in K9 shared inventory. Confirm via Stop The Ped search.");
                        }
                        if (settings.EvidenceDebugLog)
                            Game.LogTrivial("[K9Sentinel Shared] Sniff complete for " + evidence.VehicleId +
                                "; metadata handoff=" + handoff + "; STP UI consistency UNVERIFIED.");
                    }
                    else
                    {
                        // The bridge gives three outcomes: confirmed narcotics, none among the
                        // available items, or unavailable evidence.
                        EvidenceCheck result = evidenceBridge.CheckVehicle(targetCar, settings);
                        if (result.Status == EvidenceStatus.ConfirmedNarcotics)
                        {
                            Game.DisplayNotification("~r~K9 ALERT - NARCOTICS DETECTED~s~ | " + DogName + " indicated on this vehicle.");
                        }
                        else if (result.Status == EvidenceStatus.NoNarcoticsInAvailableItems)
                        {
                            Game.DisplayNotification(DogName + ": no narcotics indicated in available vehicle-search items.");
                        }
                        else
                        {
                            Game.DisplayNotification("~o~K9 Search Complete: evidence unavailable.~s~ Search with Stop The Ped to verify the vehicle's contents.");
                        }
                    }
                }
                else
                {
                    // Also shown for a vehicle search whose car became invalid, since that case
                    // falls through to this branch.
                    Game.DisplayNotification(DogName + " finished searching the area (visual search only).");
                }
                Follow();
                return;
            }

            Vector3 point = searchPoints[searchIndex];
            // A waypoint counts as done within 2, or after 10 seconds even if never reached. A 650
            // ms pause follows before the next one.
            if (dog.DistanceTo(point) < 2.0f || now >= waypointDeadline)
            {
                searchIndex++;
                waypointDeadline = now.AddSeconds(10);
                nextMove = now.AddMilliseconds(650);
                return;
            }

            // The nav task is re-sent every 3 seconds. Example: an unreachable point gets tasks at
            // 0, 3, 6 and 9 seconds, then is skipped at 12 once the 10-second deadline has passed.
            dog.Tasks.FollowNavigationMeshToPosition(point, dog.Heading, 1.7f, 1.5f, 6000);
            nextMove = now.AddSeconds(3);
        }

        private void Apprehend(Ped selected)
        {
            if (dog.IsInAnyVehicle(false)) { Game.DisplayNotification("Unload your K9 first."); return; }
            // The target must be alive, neither the handler nor the dog, and within 40 of the
            // handler.
            if (selected == null || !selected.IsValid() || selected.IsDead || selected == Handler
                || selected == dog || selected.DistanceTo(Handler) > 40f)
            {
                Game.DisplayNotification("Aim at a living suspect within 40m while speaking 'get him'."); return;
            }

            BeginApprehension(selected, 10, false);
        }

        private void Release()
        {
            if (!Exists) return;
            // Follow's Clear also resets the target; clearing it here first leaves it null even
            // before that runs.
            target = null;
            Follow();
            Game.DisplaySubtitle(DogName + ": released and recalled.", 2000);
        }
    }
}
