/*
 * Runs the EMS crew's work at a scene once the ambulance is there. It gathers dead peds within 50
 * m of the ambulance that are not yet in treatedPeds, and sorts them nearest first. Both medics
 * then treat each one in turn: they walk over, do CPR, and a random roll against npcSurvivalRate
 * decides the outcome. A saved patient is revived, strapped to a gurney and carried to the
 * ambulance's rear; a lost one is released to the game. The method then posts a tally, loads the
 * crew back into the ambulance, drives off and, after a fixed wait, hands over to CleanUpEMS.
 */
using System.Collections.Generic;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        /// <summary>
        /// Blocks its calling GameFiber for a long time, since every step waits with Sleep or
        /// Yield. The counters totalPatients, savedPatients and deceasedPatients are only increased
        /// here, so the report shows whatever values they hold. The medics and ambulance are
        /// checked again before nearly every use because either can die or vanish during any wait.
        /// </summary>
        private static void HandleEMSAftermath()
        {
            // Collects the patients for this call only; treatedPeds is the set that persists
            // across calls and stops a body being handled twice.
            List<Ped> nearbyInjured = new List<Ped>();
            // This one snapshot of peds is used both for the scan and later by IsUBMedicTreating,
            // so peds that spawn during treatment are not in it.
            Ped[] allPeds = World.GetAllPeds();
            foreach (Ped ped in allPeds)
            {
                // Takes only dead peds, never the player, so living injured peds are never picked
                // up.
                if (ped && ped.Exists() && ped != Game.LocalPlayer.Character && ped.IsDead)
                {
                    // Without an existing ambulance no ped passes this test, the list stays empty,
                    // and the method skips straight to the wind-down steps.
                    if (customAmbulance && customAmbulance.Exists() && Vector3.Distance(ped.Position, customAmbulance.Position) < 50f)
                    {
                        if (!treatedPeds.Contains(ped))
                        {
                            // A body still seated in a vehicle is moved out first, so the medics
                            // can reach it on foot.
                            if (ped.IsInAnyVehicle(false))
                            {
                                Vehicle pedVeh = ped.CurrentVehicle;
                                if (pedVeh && pedVeh.Exists())
                                {
                                    ped.Tasks.ClearImmediately();
                                    // Puts the body two metres to the vehicle's side in the
                                    // vehicle's own frame, whichever way the vehicle faces.
                                    Vector3 eject = pedVeh.GetOffsetPosition(new Vector3(-2f, 0f, 0f));
                                    ped.Position = eject;
                                    // Each ejected body adds 200 ms to the scan, and this happens
                                    // before any treatment starts.
                                    GameFiber.Sleep(200);
                                    NativeFunction.Natives.SET_PED_TO_RAGDOLL(ped, 1000, 1000, 0, true, true, false);
                                }
                            }
                            nearbyInjured.Add(ped);
                        }
                    }
                }
            }

            if (customAmbulance && customAmbulance.Exists())
            {
                // Nearest first, measured from the ambulance at sort time, so the crew walks
                // outward from the vehicle. A body the game cleaned up meanwhile has no position.
                nearbyInjured.RemoveAll(p => !p || !p.Exists());
                nearbyInjured.Sort((p1, p2) => Vector3.Distance(p1.Position, customAmbulance.Position).CompareTo(Vector3.Distance(p2.Position, customAmbulance.Position)));
            }

            foreach (Ped patient in nearbyInjured)
            {
                // Medic state is read fresh for each patient because a medic can die while
                // treating the one before.
                bool m1 = customMedic1 && customMedic1.Exists() && customMedic1.IsAlive;
                bool m2 = customMedic2 && customMedic2.Exists() && customMedic2.IsAlive;

                // With both medics gone, the remaining patients are not marked in treatedPeds, so
                // a later call can still pick them up.
                if (!m1 && !m2)
                {
                    break;
                }

                if (!patient || !patient.Exists()) continue;

                // Skips a patient that the helper reports as already being tended, judged against
                // the scan snapshot.
                if (IsUBMedicTreating(patient, allPeds)) continue;

                // A patient is counted before treatment. If the body vanishes later, it stays in
                // the total but is neither saved nor deceased, so total can exceed saved plus
                // deceased.
                totalPatients++;

                // Making the body a persistent mission entity stops the game from removing it
                // while the crew works on it.
                NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(patient, true, true);
                patient.IsPersistent = true;

                // The patient is marked now, not at the end, so an interrupted treatment is never
                // retried by a later call.
                treatedPeds.Add(patient);

                // Clearing tasks first makes the go-to task below replace whatever the medic was
                // doing instead of queuing behind it.
                if (m1) customMedic1.Tasks.ClearImmediately();
                if (m2) customMedic2.Tasks.ClearImmediately();

                if (m1) NativeFunction.Natives.TASK_GO_TO_ENTITY(customMedic1, patient, -1, 2.0f, 2.0f, 0, 0);
                if (m2) NativeFunction.Natives.TASK_GO_TO_ENTITY(customMedic2, patient, -1, 2.0f, 2.0f, 0, 0);

                // Waits up to 20 s for the medics to arrive. When time runs out, treatment goes
                // ahead wherever the medics stand.
                uint goTimeout = Game.GameTime + 20000;
                bool inRange1, inRange2;
                while (Game.GameTime < goTimeout)
                {
                    GameFiber.Yield();
                    if (!patient || !patient.Exists()) break;

                    // A dead or missing medic counts as in range, so one surviving medic never
                    // waits on the other.
                    inRange1 = !(customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) || Vector3.Distance(customMedic1.Position, patient.Position) < 2.5f;
                    inRange2 = !(customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) || Vector3.Distance(customMedic2.Position, patient.Position) < 2.5f;

                    if (inRange1 && inRange2) break;
                }

                if (!patient || !patient.Exists()) continue;

                GameFiber.Sleep(500);

                // Posing the medics and placing the bag come before the animations, and the 2 s
                // pause gives those steps time to play out.
                AlignMedicsToPatient(patient);
                DropBagNearPatient(patient);
                GameFiber.Sleep(2000);

                if (!patient || !patient.Exists()) continue;

                NativeFunction.Natives.REQUEST_ANIM_DICT("mini@cpr@char_a@cpr_str");
                NativeFunction.Natives.REQUEST_ANIM_DICT("amb@medic@standing@tendtodead@base");
                // Both dictionaries must be loaded before either TASK_PLAY_ANIM call, or that
                // animation would fail to play.
                while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("mini@cpr@char_a@cpr_str") || !NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("amb@medic@standing@tendtodead@base"))
                {
                    GameFiber.Yield();
                }

                // The first medic does chest compressions and the second tends beside the body;
                // each plays only if that medic is still alive.
                if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)
                {
                    NativeFunction.Natives.TASK_PLAY_ANIM(customMedic1, "mini@cpr@char_a@cpr_str", "cpr_pumpchest", 8.0f, -8.0f, -1, 1, 0.0f, false, false, false);
                }
                if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive)
                {
                    NativeFunction.Natives.TASK_PLAY_ANIM(customMedic2, "amb@medic@standing@tendtodead@base", "base", 8.0f, -8.0f, -1, 1, 0.0f, false, false, false);
                }

                // CPR always lasts 15 s. The loop only checks the handle, and the Exists check
                // after the loop catches a body that was removed.
                uint cprEndTime = Game.GameTime + 15000;
                while (Game.GameTime < cprEndTime)
                {
                    GameFiber.Yield();
                    if (!patient)
                    {
                        break;
                    }
                }

                if (!patient || !patient.Exists()) continue;

                // Stops the CPR animations before the outcome, so the medics are free for the
                // gurney or shrug tasks.
                if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) customMedic1.Tasks.ClearImmediately();
                if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) customMedic2.Tasks.ClearImmediately();

                // rnd.Next(0, 100) gives 0 to 99. With npcSurvivalRate 70, rolls 0 to 69 save the
                // patient, a 70 in 100 chance; a rate of 0 never saves and 100 or more always
                // does.
                if (rnd.Next(0, 100) < npcSurvivalRate)
                {
                    savedPatients++;
                    Game.DisplayNotification("CHAR_CALL911", "CHAR_CALL911", "EMS", "~g~Code 4 - Medical", msgPatientSaved);
                    // The patient is revived at full health, with events blocked and ragdoll off,
                    // so it lies still on the gurney instead of reacting or falling off.
                    patient.Resurrect();
                    patient.Health = patient.MaxHealth;
                    patient.BlockPermanentEvents = true;
                    NativeFunction.Natives.SET_PED_CAN_RAGDOLL(patient, false);
                    patient.IsRagdoll = false;
                    patient.Tasks.ClearImmediately();

                    Model gurneyModel = new Model("strykergurney");
                    gurneyModel.Load();
                    // Waits only while the model is valid. An invalid model skips the whole gurney
                    // and transport block and leaves the revived patient where it stands.
                    while (gurneyModel.IsValid && !gurneyModel.IsLoaded) { GameFiber.Yield(); }

                    if (gurneyModel.IsValid && gurneyModel.IsLoaded)
                    {
                        Rage.Object gurney = new Rage.Object(gurneyModel, patient.Position);
                        if (gurney && gurney.Exists())
                        {
                            // Collision is turned off on both entities so the attached patient and
                            // gurney do not push against each other or the carrying medic.
                            gurney.IsCollisionEnabled = false;
                            patient.IsCollisionEnabled = false;

                            NativeFunction.Natives.REQUEST_ANIM_DICT("amb@world_human_sunbathe@male@back@base");
                            while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("amb@world_human_sunbathe@male@back@base"))
                            {
                                GameFiber.Yield();
                            }
                            // Patient-on-gurney placement comes from the pOff and pRot fields; the
                            // gurney-on-medic placement below uses the sOff and sRot fields.
                            NativeFunction.Natives.ATTACH_ENTITY_TO_ENTITY(patient, gurney, 0, pOffX, pOffY, pOffZ, pRotX, pRotY, pRotZ, false, false, false, false, 0, true);
                            NativeFunction.Natives.TASK_PLAY_ANIM(patient, "amb@world_human_sunbathe@male@back@base", "base", 8.0f, -8.0f, -1, 1, 0, false, false, false);

                            // Prefers the first medic and falls back to the second, then checks
                            // again that the chosen medic exists and is alive.
                            Ped attachMedic = (customMedic1 && customMedic1.IsAlive) ? customMedic1 : customMedic2;
                            if (attachMedic && attachMedic.Exists() && attachMedic.IsAlive)
                            {
                                NativeFunction.Natives.ATTACH_ENTITY_TO_ENTITY(gurney, attachMedic, 0, sOffX, sOffY, sOffZ, sRotX, sRotY, sRotZ, false, false, false, false, 0, true);

                                NativeFunction.Natives.REQUEST_ANIM_DICT("anim@heists@box_carry@");
                                while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("anim@heists@box_carry@"))
                                {
                                    GameFiber.Yield();
                                }
                                NativeFunction.Natives.TASK_PLAY_ANIM(attachMedic, "anim@heists@box_carry@", "idle", 8.0f, -8.0f, -1, 49, 0, false, false, false);
                            }
                        }

                        // The bag always goes to the second medic, whichever medic carries the
                        // gurney.
                        AttachBagToMedic(customMedic2);

                        // Without an ambulance the whole patient loop ends; later patients are
                        // neither treated nor counted. The gurney goes and the patient is released.
                        if (!customAmbulance || !customAmbulance.Exists())
                        {
                            if (gurney && gurney.Exists()) gurney.Delete();
                            if (patient && patient.Exists()) patient.Dismiss();
                            break;
                        }

                        // The entrance point is 4.5 m behind the ambulance's centre, and drivePos
                        // sits a further 1.5 m to the side, both in the vehicle's frame.
                        Vector3 entrance = customAmbulance.GetOffsetPosition(new Vector3(0f, -4.5f, 0f));
                        Vector3 drivePos = customAmbulance.GetOffsetPosition(new Vector3(1.5f, -4.5f, 0f));

                        if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) NativeFunction.Natives.TASK_GO_TO_COORD_ANY_MEANS(customMedic2, drivePos.X, drivePos.Y, drivePos.Z, 1.0f, 0, false, 0, 0.0f);
                        if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) NativeFunction.Natives.TASK_GO_TO_COORD_ANY_MEANS(customMedic1, entrance.X, entrance.Y, entrance.Z, 1.0f, 0, false, 0, 0.0f);

                        // Waits up to 90 s. When time runs out, the code goes on to unload even if
                        // the doors never opened.
                        bool doorsOpened = false;
                        uint waitTimeout = Game.GameTime + 90000;
                        while (Game.GameTime < waitTimeout)
                        {
                            GameFiber.Yield();
                            if (patient && patient.Exists())
                            {
                                // Replays the lying pose whenever it stops, since movement or
                                // attachment can end the looping clip.
                                if (!NativeFunction.Natives.IS_ENTITY_PLAYING_ANIM<bool>(patient, "amb@world_human_sunbathe@male@back@base", "base", 3))
                                {
                                    NativeFunction.Natives.TASK_PLAY_ANIM(patient, "amb@world_human_sunbathe@male@back@base", "base", 8.0f, -8.0f, -1, 1, 0, false, false, false);
                                }
                            }

                            // The rear doors open once, when the second medic comes within 2 m of
                            // drivePos or is no longer alive.
                            if (!doorsOpened && (!(customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) || Vector3.Distance(customMedic2.Position, drivePos) <= 2.0f))
                            {
                                if (customAmbulance && customAmbulance.Exists())
                                {
                                    NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(customAmbulance, 2, false, false);
                                    NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(customAmbulance, 3, false, false);
                                }
                                doorsOpened = true;
                            }

                            // The loop ends only after the doors are open and the first medic is
                            // within 2.5 m of the entrance or no longer alive.
                            if (doorsOpened && ((customMedic1 && customMedic1.Exists() && customMedic1.IsAlive && Vector3.Distance(customMedic1.Position, entrance) <= 2.5f) || !(customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)))
                            {
                                break;
                            }
                        }

                        if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) customMedic1.Tasks.ClearImmediately();
                        if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) customMedic2.Tasks.ClearImmediately();

                        GameFiber.Sleep(3000);

                        // Deleting the patient and gurney stands in for loading them aboard;
                        // nothing is put inside the vehicle.
                        if (gurney && gurney.Exists()) gurney.Delete();
                        if (patient && patient.Exists()) patient.Delete();

                        if (customAmbulance && customAmbulance.Exists())
                        {
                            NativeFunction.Natives.SET_VEHICLE_DOOR_SHUT(customAmbulance, 2, false);
                            NativeFunction.Natives.SET_VEHICLE_DOOR_SHUT(customAmbulance, 3, false);
                        }

                        GameFiber.Sleep(1000);
                    }
                }
                else
                {
                    // A lost patient also stays in treatedPeds, so the same body is not worked on
                    // again.
                    deceasedPatients++;
                    Game.DisplayNotification("CHAR_LESTER_DEATHWISH", "CHAR_LESTER_DEATHWISH", "EMS", "~r~Code 4 - 11-44", msgPatientDeceased);
                    // The same first-medic-then-second choice as the gurney carrier picks who
                    // shrugs; the 3 s sleep lets the clip play.
                    Ped medic = (customMedic1 && customMedic1.IsAlive) ? customMedic1 : customMedic2;
                    if (medic && medic.Exists() && medic.IsAlive)
                    {
                        NativeFunction.Natives.REQUEST_ANIM_DICT("gestures@m@standing@casual");
                        while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("gestures@m@standing@casual"))
                        {
                            GameFiber.Yield();
                        }
                        NativeFunction.Natives.TASK_PLAY_ANIM(medic, "gestures@m@standing@casual", "gesture_shrug_hard", 8.0f, -8.0f, -1, 0, 0.0f, false, false, false);
                        GameFiber.Sleep(3000);
                    }
                    AttachBagToMedic(customMedic2);

                    if (patient && patient.Exists())
                    {
                        // Releasing mission status and persistence lets the game clean up the body
                        // in its usual way.
                        NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(patient, false, false);
                        patient.IsPersistent = false;
                        patient.Dismiss();
                    }
                }
            }

            // The tally appears only when the counter is above zero, and it shows the counter's
            // current value.
            if (totalPatients > 0)
            {
                if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) customMedic1.Tasks.ClearImmediately();
                if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) customMedic2.Tasks.ClearImmediately();

                GameFiber.Sleep(15000);
                // Names the ambulance's street if the ambulance exists, else the player's, else
                // keeps the fixed fallback text.
                string loc = "Unknown Location";
                if (customAmbulance && customAmbulance.Exists()) loc = World.GetStreetName(customAmbulance.Position);
                else if (Game.LocalPlayer.Character && Game.LocalPlayer.Character.Exists()) loc = World.GetStreetName(Game.LocalPlayer.Character.Position);

                // The tilde tokens are in-game notification colour codes, and ~n~ starts a new
                // line.
                string reportText = $"~o~{loc}~n~~w~{msgTotalPatients} ~b~{totalPatients}~n~~w~{msgSavedPatients} ~g~{savedPatients}~n~~w~{msgDeceasedPatients} ~r~{deceasedPatients}";
                Game.DisplayNotification("CHAR_CALL911", "CHAR_CALL911", msgReportTitle, msgReportSubtitle, reportText);
            }

            // Without an ambulance the medics stay on foot, and cleanup still follows after the
            // final wait.
            if (customAmbulance && customAmbulance.Exists())
            {
                if (customBag && customBag.Exists()) customBag.Delete();

                // Seat -1 is the driver's seat and 0 the front passenger seat.
                if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) customMedic1.Tasks.EnterVehicle(customAmbulance, -1);
                if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) customMedic2.Tasks.EnterVehicle(customAmbulance, 0);

                // Gives the medics up to 10 s to board. A medic who is dead or gone is not waited
                // for.
                uint timeout = Game.GameTime + 10000;
                while (Game.GameTime < timeout)
                {
                    GameFiber.Yield();
                    bool inVeh1 = !(customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) || customMedic1.IsInAnyVehicle(false);
                    bool inVeh2 = !(customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) || customMedic2.IsInAnyVehicle(false);
                    if (inVeh1 && inVeh2) break;
                }
                GameFiber.Sleep(1500);
                if (customAmbulance && customAmbulance.Exists()) customAmbulance.IsSirenOn = false;
                // The first medic drives if seated, otherwise the second. This checks for any
                // vehicle, not the ambulance in particular.
                if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive && customMedic1.IsInAnyVehicle(false))
                    customMedic1.Tasks.CruiseWithVehicle(customAmbulance, 15f, (VehicleDrivingFlags)183);
                else if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive && customMedic2.IsInAnyVehicle(false))
                    customMedic2.Tasks.CruiseWithVehicle(customAmbulance, 15f, (VehicleDrivingFlags)183);
            }

            // The ambulance gets 30 s to drive away before CleanUpEMS runs.
            GameFiber.Sleep(30000);
            CleanUpEMS();
        }
    }
}
