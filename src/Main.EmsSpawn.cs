/*
 * Spawns an ambulance with two paramedics near the player and sends it toward the player, then
 * later deletes those entities. SpawnCustomEMS fills the shared static fields. Only when the
 * ambulance and both medics exist does it set emsState to 1 and stamp ambulanceStuckTimer.
 * CleanUpEMS deletes whatever those fields still hold.
 */
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        /// <summary>
        /// Game time in milliseconds taken when the drive task is issued, set together with
        /// emsState 1.
        /// </summary>
        private static uint ambulanceStuckTimer;
        private static Vehicle customAmbulance;
        private static Ped customMedic1, customMedic2;
        private static Rage.Object customBag;
        private static Blip ambulanceBlip;
        /// <summary>
        /// Stays 0 until a spawn with both medics succeeds.
        /// </summary>
        private static int emsState = 0;

        private static void SpawnCustomEMS(Ped player)
        {
            // Asks for a street position near a random point within 150 units. Vector3.Zero counts
            // as no result, so the code falls back to a random point within 80 units that may be
            // off-street.
            Vector3 spawnPos = World.GetNextPositionOnStreet(player.Position.Around(150f));
            if (spawnPos == Vector3.Zero)
                spawnPos = player.Position.Around(80f);

            Model ambulanceModel = new Model("AMBULANCE");
            ambulanceModel.LoadAndWait();
            customAmbulance = new Vehicle(ambulanceModel, spawnPos, 0f);
            // Entity handles convert to bool as an existence check, so a failed spawn skips all
            // setup and leaves emsState unchanged.
            if (customAmbulance)
            {
                // Mission-entity and persistent flags keep the game from removing the ambulance
                // while it travels.
                NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(customAmbulance, true, true);
                customAmbulance.IsPersistent = true;
                customAmbulance.IsSirenOn = true;
                customAmbulance.IsSirenSilent = false;
                ambulanceBlip = customAmbulance.AttachBlip();

                Model medicModel = new Model("s_m_m_paramedic_01");
                medicModel.LoadAndWait();
                // Both medics spawn on the same spot but are warped into seats at once.
                customMedic1 = new Ped(medicModel, spawnPos, 0f);
                customMedic2 = new Ped(medicModel, spawnPos, 0f);
                if (customMedic1 && customMedic2)
                {
                    NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(customMedic1, true, true);
                    NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(customMedic2, true, true);
                    customMedic1.IsPersistent = true;
                    customMedic2.IsPersistent = true;

                    NativeFunction.Natives.SET_PED_AS_COP(customMedic1, true);
                    NativeFunction.Natives.SET_PED_AS_COP(customMedic2, true);
                    NativeFunction.Natives.SET_DRIVER_ABILITY(customMedic1, 1.0f);
                    NativeFunction.Natives.SET_DRIVER_AGGRESSIVENESS(customMedic1, 1.0f);

                    // Seat -1 is the driver seat and 0 the front passenger seat.
                    customMedic1.WarpIntoVehicle(customAmbulance, -1); // Driver
                    customMedic2.WarpIntoVehicle(customAmbulance, 0);  // Passenger

                    // Keeps the medics on their scripted tasks instead of reacting to events
                    // around them.
                    customMedic1.BlockPermanentEvents = true;
                    customMedic2.BlockPermanentEvents = true;

                    // Spawn EMS bag
                    Model bagModel = new Model(emsBagModelName);
                    bagModel.LoadAndWait();
                    // If the bag model or object fails, the spawn carries on without a bag.
                    if (bagModel.IsValid)
                    {
                        customBag = new Rage.Object(bagModel, spawnPos);
                        if (customBag && customBag.Exists())
                        {
                            AttachBagToMedic(customMedic2);
                        }
                    }

                    // Targets the player's position at spawn time, at speed 20. This call does not
                    // update it if the player moves.
                    customMedic1.Tasks.DriveToPosition(player.Position, 20f, VehicleDrivingFlags.AllowMedianCrossing | VehicleDrivingFlags.AllowWrongWay | VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.YieldToCrossingPedestrians);
                    emsState = 1;
                    ambulanceStuckTimer = Game.GameTime;
                }
            }
        }

        /// <summary>
        /// Removes the ambulance's blip, the bag, both paramedics and the ambulance where they
        /// exist, so that the next call starts from nothing.
        /// </summary>
        private static void CleanUpEMS()
        {
            // The blip is deleted before the ambulance it is attached to.
            if (ambulanceBlip) ambulanceBlip.Delete();
            if (customBag) customBag.Delete();
            if (customMedic1) customMedic1.Delete();
            if (customMedic2) customMedic2.Delete();
            if (customAmbulance) customAmbulance.Delete();
        }
    }
}
