/*
 * Drives the K9Controller through handler commands and ticks, then checks the dog ped's task
 * string, blip, seat, the vehicle's doors and the printed messages. Each test loads settings,
 * deploys a controller and gets its dog through Dog. It then either issues a Command, by action
 * name or through MatchAction on a spoken phrase, or moves the player, peds and vehicles and calls
 * Tick, usually through TickUntil, until the expected state appears. Printed accumulates the
 * controller's messages, so text assertions check what the handler was told as well as the world
 * state.
 */
using BriraRen.K9Sentinel;
using Rage;
using Xunit;

namespace K9Sentinel.Tests
{
    public class K9ControllerTests : TestGame
    {
        [Fact]
        public void DeployPutsADogWithABlipBesideTheHandlerAndDismissRemovesIt()
        {
            K9Controller controller = Deployed(LoadSettings());
            Ped dog = Dog(controller);
            Assert.True(dog.HasBlip && dog.IsPersistent);
            Assert.True(dog.DistanceTo(Player) < 3f);
            Assert.Equal("follow player", dog.Task);
            // Dismiss is checked from both sides: the ped itself becomes invalid and the
            // controller no longer reports a dog.
            controller.Command("Dismiss");
            Assert.False(dog.IsValid());
            Assert.False(controller.Exists);
        }

        [Fact]
        public void ADeadDogIsReportedOnceAndCommandsWaitForANewOne()
        {
            K9Controller controller = Deployed(LoadSettings());
            Dog(controller).Kill();
            // Two ticks pass after the death, so a report printed on every tick would show up
            // twice.
            controller.Tick();
            controller.Tick();
            // A command after the death must be refused with the deploy prompt, so a dead dog no
            // longer counts as deployed.
            controller.Command("Sit");
            // Regex.Matches counts every occurrence in the accumulated output, and Assert.Single
            // fails on zero as well as on two.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Printed, "Rex is down"));
            Assert.Contains("Deploy your K9 first", Printed);
        }

        [Fact]
        public void ObedienceCommandsSetTheDogsTasksAndHeelKeepsUp()
        {
            Settings settings = LoadSettings();
            K9Controller controller = Deployed(settings);
            Ped dog = Dog(controller);
            // Commands go through MatchAction, so the default phrases from the settings file are
            // tested together with the task each action sets.
            controller.Command(settings.MatchAction("stay"));
            Assert.Equal("stand still", dog.Task);
            controller.Command(settings.MatchAction("sit"));
            Assert.Equal("anim creatures@rottweiler@amb@world_dog_sitting@base base", dog.Task);
            controller.Command(settings.MatchAction("down"));
            Assert.Contains("sleep_in_kennel", dog.Task);
            controller.Command(settings.MatchAction("speak"));
            Assert.Contains("world_dog_barking", dog.Task);
            controller.Command(settings.MatchAction("come"));
            Assert.Equal("follow player", dog.Task);

            // The handler moves 30 units away, and ticking until the dog is within
            // PatrolFollowDistance shows that heel keeps following over time, not only at the
            // moment of the command.
            Player.Position = new Vector3(30f, 0f, 0f);
            TickUntil(controller, () => dog.DistanceTo(Player) < settings.PatrolFollowDistance);
        }

        [Fact]
        public void LoadUpBoardsARearSeatAndOutUnloads()
        {
            Settings settings = LoadSettings();
            K9Controller controller = Deployed(settings);
            Ped dog = Dog(controller);
            // No vehicle is passed to the command, so the dog has to find this car, 4 units from
            // the origin, by itself.
            var car = new Vehicle(new Model("police"), new Vector3(4f, 0f, 0f), 0f);
            controller.Command(settings.MatchAction("load up"));
            TickUntil(controller, () => Printed.Contains("Rex is in the vehicle."));
            Assert.True(dog.IsInVehicle(car, false));
            Assert.Equal(1, dog.SeatIndex);

            car.Speed = 5f;
            // While the car moves at speed 5 the unload is refused with the stop message; it
            // succeeds only after the speed is set back to 0.
            controller.Command(settings.MatchAction("out"));
            Assert.Contains("Stop the vehicle before unloading Rex.", Printed);
            car.Speed = 0f;
            controller.Command(settings.MatchAction("out"));
            TickUntil(controller, () => Printed.Contains("Rex: out of vehicle."));
            Assert.False(dog.IsInAnyVehicle(false));
        }

        [Fact]
        public void TheDogLoadsWhenTheHandlerDrivesOffAndUnloadsWhenTheHandlerGetsOut()
        {
            // With AutoUnloadWithHandler on, the handler taking the driver seat (-1) is enough to
            // make the dog board, and leaving the car is enough to bring it out, with no commands
            // issued.
            K9Controller controller = Deployed(LoadSettings("[DoorPopper]", "AutoUnloadWithHandler=true"));
            Ped dog = Dog(controller);
            var car = new Vehicle(new Model("police"), new Vector3(3f, 2f, 0f), 0f);
            Player.WarpIntoVehicle(car, -1);
            TickUntil(controller, () => Printed.Contains("Rex is in the vehicle."));
            Assert.True(dog.IsInVehicle(car, false));
            Player.LeaveVehicle();
            TickUntil(controller, () => !dog.IsInAnyVehicle(false), 8);
        }

        [Fact]
        public void ABoardingWithNoFreeSeatIsRefused()
        {
            Settings settings = LoadSettings();
            K9Controller controller = Deployed(settings);
            // With PassengerCapacity 1 and a ped already in seat 0 there is no free passenger
            // seat, so EnterVehicle must answer with the no-vehicle message and leave the dog on
            // foot.
            var car = new Vehicle(new Model("coupe"), new Vector3(4f, 0f, 0f), 0f) { PassengerCapacity = 1 };
            new Ped(new Model("passenger"), car.Position, 0f).WarpIntoVehicle(car, 0);
            controller.Command("EnterVehicle");
            Assert.Contains("No nearby usable vehicle", Printed);
            Assert.False(Dog(controller).IsInAnyVehicle(false));
        }

        [Fact]
        public void DoorPopperOpensTheDogsDoorReleasesItAndShutsTheDoor()
        {
            // CloseDelaySeconds=1 keeps the wait before the door shuts short enough for the ticks
            // below.
            K9Controller controller = Deployed(LoadSettings("[DoorPopper]", "CloseDelaySeconds=1"));
            Ped dog = Dog(controller);
            var car = new Vehicle(new Model("police"), new Vector3(4f, 0f, 0f), 0f);
            controller.Command("EnterVehicle");
            TickUntil(controller, () => dog.IsInVehicle(car, false));
            // The handler is moved 15 units off, so the popper is tested while the handler is away
            // from the car.
            Player.Position = new Vector3(15f, 0f, 0f);

            controller.ActivateDoorPopper();
            // The door opens straight on activation, before any tick; the dog boarded into seat 1
            // through EnterVehicle, and door 2 is the one beside it.
            Assert.Equal(new[] { 2 }, car.OpenDoors);
            TickUntil(controller, () => !dog.IsInAnyVehicle(false));
            // After the dog is out, the door has to shut again once the 1-second close delay has
            // passed.
            TickUntil(controller, () => car.OpenDoors.Count == 0, 4);
        }

        /// <summary>
        /// Seat 0 maps to door 1 and seat 2 maps to door 3, so the door is the seat index plus one;
        /// seat 1 in the previous test gives door 2 the same way.
        /// </summary>
        [Theory]
        [InlineData(0, 1)]
        [InlineData(2, 3)]
        public void DoorPopperPicksTheDoorBesideTheDogsSeat(int seat, int door)
        {
            K9Controller controller = Deployed(LoadSettings());
            Ped dog = Dog(controller);
            var car = new Vehicle(new Model("police"), new Vector3(4f, 0f, 0f), 0f);
            dog.WarpIntoVehicle(car, seat);
            Player.Position = new Vector3(10f, 0f, 0f);
            controller.ActivateDoorPopper();
            Assert.Equal(new[] { door }, car.OpenDoors);
        }

        [Fact]
        public void AreaSearchWalksFiveWaypointsThenReturnsToHeel()
        {
            Settings settings = LoadSettings();
            K9Controller controller = Deployed(settings);
            Ped dog = Dog(controller);
            controller.Command(settings.MatchAction("search the area"));
            // The set keeps only distinct "go to" task strings, so its size counts the different
            // waypoints visited, not the ticks spent walking to them.
            var waypoints = new System.Collections.Generic.HashSet<string>();
            TickUntil(controller, () =>
            {
                if (dog.Task.StartsWith("go to")) waypoints.Add(dog.Task);
                return Printed.Contains("Rex finished searching the area");
            }, 25);
            // Exactly five distinct targets must be visited before the dog drops back to following
            // the player.
            Assert.Equal(5, waypoints.Count);
            Assert.Equal("follow player", dog.Task);
        }

        [Fact]
        public void GetHimSendsTheDogAtTheAimedSuspectAndReleaseRecallsIt()
        {
            Settings settings = LoadSettings();
            K9Controller controller = Deployed(settings);
            Ped dog = Dog(controller);
            var suspect = new Ped(new Model("suspect"), new Vector3(0f, 12f, 0f), 0f);
            // With both target arguments null there is no aimed ped, so the apprehend is refused
            // with a prompt to aim at a suspect.
            controller.Command(settings.MatchAction("get him"), null, null);
            Assert.Contains("Aim at a living suspect", Printed);

            controller.Command(settings.MatchAction("get him"), suspect, null);
            Assert.Equal("fight suspect", dog.Task);
            // The dog is already under 2 units from the suspect right after the command, with no
            // tick, although the suspect stands 12 units away.
            Assert.True(dog.DistanceTo(suspect) < 2f);
            controller.Command(settings.MatchAction("release"));
            Assert.Equal("follow player", dog.Task);

            // This time Apprehend is issued by action name; killing the suspect must make the dog
            // break off and announce its return on a later tick.
            controller.Command("Apprehend", suspect, null);
            suspect.Kill();
            TickUntil(controller, () => Printed.Contains("Rex returning to handler."));
        }

        [Fact]
        public void TheDogDefendsTheHandlerFromTheNearestArmedAttackerOnly()
        {
            K9Controller controller = Deployed(LoadSettings("[HandlerProtection]", "ArmedThreatsOnly=true"));
            Ped dog = Dog(controller);
            // Each ped fails one rule except near: the bystander is armed but targets nobody,
            // unarmed targets the player without a weapon, and far is armed and hostile but 9
            // units away against near's 5.
            var bystander = new Ped(new Model("bystander"), new Vector3(1f, 1f, 0f), 0f) { IsArmed = true };
            var unarmed = new Ped(new Model("unarmed"), new Vector3(2f, 1f, 0f), 0f) { CombatTarget = Player };
            var far = new Ped(new Model("far"), new Vector3(0f, 9f, 0f), 0f) { IsArmed = true, CombatTarget = Player };
            var near = new Ped(new Model("near"), new Vector3(0f, 5f, 0f), 0f) { IsArmed = true, CombatTarget = Player };
            TickUntil(controller, () => dog.Task.StartsWith("fight"));
            Assert.Equal("fight near", dog.Task);
            Assert.Contains("K9 HANDLER PROTECTION", Printed);
        }
    }
}
