/*
 * Runs forever on a game fiber, advancing once per frame, and drives the player through a chain of
 * injury states held in static fields shared with the rest of Main. While health sits between
 * healthThreshold and criticalHealthThreshold the player walks with an injured clipset. Dropping
 * to healthThreshold or dying sets isInjured and holds the player in a ragdolled coma with a
 * countdown and two on-screen choices. Accepting death fades out, advances the clock and calls
 * HealPlayer at the spot from GetClosestHospital. Calling EMS instead steps emsState from 1
 * through 4 until HandleEMSAftermath is started on its own fiber.
 */
using System;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        private static void ProcessLoop()
        {
            // The loop never exits; every branch, including the early continue, passes through the
            // Yield below first, so each iteration costs exactly one frame and the game keeps
            // running.
            while (true)
            {
                // Yielding at the top rather than the bottom is what keeps the continue on the
                // next line from spinning without ever handing control back to the game.
                GameFiber.Yield();
                try
                {
                    // The implicit bool on the Ped handle is false when the character is not
                    // valid, for example during a model swap, so the whole frame is skipped.
                    if (!Game.LocalPlayer.Character) continue;
                    Ped playerPed = Game.LocalPlayer.Character;
                    // --- PHASE CRITIQUE ---
                    if (enableCriticalPhase && !isInjured && playerPed.Health <= criticalHealthThreshold && playerPed.Health > healthThreshold && playerPed.IsAlive)
                    {
                        // Entry work runs only on the first frame of the critical phase; later
                        // frames only repeat the control block. Example: with
                        // criticalHealthThreshold 140 and healthThreshold 110, health 130 enters
                        // here, while health 110 goes to the injured branch instead.
                        if (!isInCriticalPhase)
                        {
                            isInCriticalPhase = true;
                            // The anim set must be loaded before SET_PED_MOVEMENT_CLIPSET can use
                            // it, so this fiber yields until it is ready, pausing the rest of the
                            // loop meanwhile.
                            NativeFunction.Natives.REQUEST_ANIM_SET("move_m@injured");
                            while (!NativeFunction.Natives.HAS_ANIM_SET_LOADED<bool>("move_m@injured")) GameFiber.Yield();
                            NativeFunction.Natives.SET_PED_MOVEMENT_CLIPSET(playerPed, "move_m@injured", 1.0f);
                        }
                        // A disabled control lasts only one frame, so it is disabled again on
                        // every frame the critical phase holds.
                        NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 21, true);
                    }
                    else if (isInCriticalPhase && (playerPed.Health > criticalHealthThreshold || isInjured))
                    {
                        // The phase ends when health climbs back above criticalHealthThreshold or
                        // when the injured state takes over, and the default movement clipset is
                        // restored.
                        isInCriticalPhase = false;
                        NativeFunction.Natives.RESET_PED_MOVEMENT_CLIPSET(playerPed, 0.0f);
                    }

                    // --- MORT / SEUIL DE SOIN ---
                    bool isDead = playerPed.IsDead || playerPed.Health <= 0;
                    // Both a health drop to the threshold and an actual death lead into the
                    // injured state, but the setup block below runs only on the frame isInjured
                    // first turns true.
                    if (playerPed.Health <= healthThreshold || isDead)
                    {
                        if (!isInjured)
                        {
                            // A dead ped is resurrected and set to healthThreshold so the coma
                            // logic starts from a living ped at the threshold rather than from
                            // zero.
                            if (isDead) { playerPed.Resurrect(); playerPed.Health = healthThreshold; }
                            isInjured = true;
                            // injuredTime is the base of the accept-death countdown computed
                            // further down.
                            injuredTime = Game.GameTime;

                            // SÉCURITÉ : Force l'arrêt du fil précédent avant d'en créer un nouveau
                            if (emsAftermathFiber != null && emsAftermathFiber.IsAlive) emsAftermathFiber.Abort();

                            // Every EMS field is reset so a new injury starts from emsState 0 with
                            // no ambulance called, whatever the previous rescue left behind.
                            CleanUpEMS();
                            ambulanceCalled = false;
                            ambulanceCallTime = 0;
                            isRecoveringOnSite = false;
                            emsState = 0;
                            totalPatients = 0;
                            savedPatients = 0;
                            deceasedPatients = 0;
                            treatedPeds.Clear();

                            // The player is made invincible and ignored by everyone and by police
                            // while down; the on-site recovery path and the catch block are where
                            // these three are turned back off.
                            playerPed.IsInvincible = true;
                            NativeFunction.Natives.SET_EVERYONE_IGNORE_PLAYER(Game.LocalPlayer, true);
                            NativeFunction.Natives.SET_POLICE_IGNORE_PLAYER(Game.LocalPlayer, true);

                            if (enableBlurEffect) NativeFunction.Natives.TRIGGER_SCREENBLUR_FADE_IN(1000f);

                            // panicButtonTriggered, read below, picks which banner the coma screen
                            // shows.
                            if (enablePanicButton) TriggerDynamicPanicButton();
                        }
                    }

                    // --- LOGIQUE DE COMA ---
                    if (isInjured && !isRecoveringOnSite)
                    {
                        // Health below 150 is pinned back to healthThreshold each frame; health at
                        // or above 150 is left alone so the heal check near the end can see it.
                        if (playerPed.Health < 150) playerPed.Health = healthThreshold;

                        DrawInjuredScreenEffect();
                        // The ragdoll is re-applied every frame with a 1500 ms duration, so it
                        // never times out while the coma lasts.
                        NativeFunction.Natives.SET_PED_TO_RAGDOLL(playerPed, 1500, 1500, 0, true, true, false);

                        // BLOCAGE MAITRISE
                        NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 24, true); NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 25, true);
                        // These disabled controls, like the one in the critical phase, have to be
                        // repeated every frame to stay disabled.
                        NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 257, true); NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 140, true);
                        NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 141, true); NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 142, true);
                        NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 37, true);
                        NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, true);

                        // The warning sound repeats every 1500 ms of game time and acts as a
                        // heartbeat.
                        if (Game.GameTime > nextHeartbeatTime)
                        {
                            NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "10_SEC_WARNING", "HUD_MINI_GAME_SOUNDSET", true);
                            nextHeartbeatTime = Game.GameTime + 1500;
                        }

                        // Example: acceptDieCooldown 60 and 45 300 ms since injuredTime gives
                        // elapsedSeconds 45 and timeLeft 15; the countdown is clamped at zero, and
                        // zero is exactly when accepting becomes allowed.
                        int elapsedSeconds = (int)((Game.GameTime - injuredTime) / 1000);
                        int timeLeft = acceptDieCooldown - elapsedSeconds;
                        if (timeLeft < 0) timeLeft = 0;
                        bool canAccept = timeLeft <= 0;

                        // UI
                        if (enablePanicButton && panicButtonTriggered)
                        {
                            // Game time modulo 1000 splits each second in two: the first 500 ms
                            // draw the panic text red (255,0,0) and the rest draw it white, making
                            // it blink once a second.
                            bool blink = Game.GameTime % 1000 < 500;
                            int alertG = blink ? 0 : 255; int alertB = blink ? 0 : 255;
                            DrawText(msgPanicButton, 0.5f, 0.20f, 0.4f, 4, 255, alertG, alertB, 255, true);
                            DrawText(msgWaitingRescue, 0.5f, 0.25f, 0.6f, 4, 255, 255, 255, 255, true);
                        }
                        else
                        {
                            DrawText(msgBleedingOut, 0.5f, 0.23f, 0.7f, 4, 255, 255, 255, 255, true);
                        }

                        // Example: timeLeft 75 gives minutes 1 and seconds 15, displayed as
                        // "01:15".
                        int minutes = timeLeft / 60; int seconds = timeLeft % 60;
                        string timeText = string.Format("{0:D2}:{1:D2}", minutes, seconds);
                        DrawText(timeText, 0.5f, 0.35f, 0.6f, 4, 200, 50, 50, 255, true);
                        DrawText(msgStatus, 0.5f, 0.45f, 0.35f, 0, 255, 255, 255, 255, true);
                        DrawText(msgCriticalInjury, 0.5f, 0.48f, 0.45f, 4, 200, 50, 50, 255, true);

                        // BOUTON ACCEPTER MORT
                        int acceptR = canAccept ? 180 : 80; int acceptG = canAccept ? 40 : 80; int acceptB = canAccept ? 40 : 80;
                        // The accept box is red (180,40,40) once the countdown reaches zero and
                        // grey (80,80,80) before that, matching the canAccept check on the key.
                        NativeFunction.Natives.DRAW_RECT(0.40f, 0.600f, 0.15f, 0.045f, acceptR, acceptG, acceptB, 200);
                        // The key enum is interpolated into the label, so the prompt shows the
                        // configured key's name.
                        DrawText($"[{acceptDieKey}] {msgAcceptDie}", 0.4f, 0.585f, 0.35f, 0, 255, 255, 255, 255, true);

                        // BOUTON AMBULANCE
                        int ambR = !ambulanceCalled ? 180 : 80; int ambG = !ambulanceCalled ? 40 : 80; int ambB = !ambulanceCalled ? 40 : 80;
                        // The ambulance box uses the same colours, red until EMS has been called
                        // and grey afterwards.
                        NativeFunction.Natives.DRAW_RECT(0.60f, 0.600f, 0.15f, 0.045f, ambR, ambG, ambB, 200);
                        DrawText($"[{transportKey}] {msgCallEmergency}", 0.6f, 0.585f, 0.35f, 0, 255, 255, 255, 255, true);

                        // --- INTERACTIONS ---
                        if (Game.IsKeyDown(transportKey) && !ambulanceCalled)
                        {
                            // Setting ambulanceCalled at once makes the key work only once per
                            // injury, because the condition above then fails on later frames.
                            ambulanceCalled = true;
                            ambulanceCallTime = Game.GameTime;
                            SpawnCustomEMS(playerPed);
                        }

                        // The whole accept-death sequence below runs inside this frame's
                        // iteration, yielding frame by frame, so nothing else in the loop runs
                        // until it finishes.
                        if (Game.IsKeyDown(acceptDieKey) && canAccept)
                        {
                            // FONDU AU NOIR (SACRIFICE)
                            for (int alpha = 0; alpha <= 255; alpha += 5)
                            {
                                // The alpha steps 0, 5, …, 255 take 52 frames, with the ragdoll
                                // and screen effect re-applied each frame so the player stays down
                                // under the fade.
                                GameFiber.Yield();
                                DrawInjuredScreenEffect();
                                NativeFunction.Natives.SET_PED_TO_RAGDOLL(playerPed, 10000, 10000, 0, true, true, false);
                                NativeFunction.Natives.DRAW_RECT(0.5f, 0.5f, 2.0f, 2.0f, 0, 0, 0, alpha);
                            }

                            // Any EMS already spawned is cleared before the jump to hospital, and
                            // emsState goes back to 0 so the approach logic below stays idle.
                            CleanUpEMS();
                            emsState = 0;

                            // The clock moves forward in hours; daysInHospital 3 advances it 72
                            // hours.
                            NativeFunction.Natives.ADD_TO_CLOCK_TIME(daysInHospital * 24, 0, 0);
                            NativeFunction.Natives.CLEAR_PED_BLOOD_DAMAGE(playerPed);
                            NativeFunction.Natives.RESET_PED_VISIBLE_DAMAGE(playerPed);
                            // The player is moved to the hospital returned for the current
                            // position while the screen is fully black, so the teleport is hidden.
                            playerPed.Position = GetClosestHospital(playerPed.Position);
                            HealPlayer(playerPed, true);

                            // SOUS-TITRE FANTÔME
                            string customDaysText = string.Format(msgDaysLater, daysInHospital);
                            // For 4.5 seconds of game time a full black rectangle and the "days
                            // later" text are redrawn each frame, since both are immediate-mode
                            // draws that vanish unless repeated.
                            uint msgWaitTime = Game.GameTime + 4500;
                            while (Game.GameTime < msgWaitTime)
                            {
                                GameFiber.Yield();
                                NativeFunction.Natives.DRAW_RECT(0.5f, 0.5f, 2.0f, 2.0f, 0, 0, 0, 255);
                                DrawText(customDaysText, 0.5f, 0.45f, 0.8f, 4, 255, 255, 255, 255, true);
                            }

                            // OUVERTURE AUTOMATIQUE DES YEUX
                            for (int alpha = 255; alpha >= 0; alpha -= 5)
                            {
                                // This fades back in over the same 52 frames as the fade out, from
                                // 255 down to 0 in steps of 5.
                                GameFiber.Yield();
                                NativeFunction.Natives.DRAW_RECT(0.5f, 0.5f, 2.0f, 2.0f, 0, 0, 0, alpha);
                            }

                            // rnd.Next(Length) returns an index from 0 to Length − 1, so any entry
                            // in supportMessages can be picked.
                            Game.DisplayNotification("CHAR_CHAT_CALL", "CHAR_CHAT_CALL", msgNewSMS, "LSPD", supportMessages[rnd.Next(supportMessages.Length)]);
                        }

                        // --- RÉCUPÉRATION EMS SUR PLACE ---
                        if (ambulanceCalled && emsState == 1 && customAmbulance && customAmbulance.Exists())
                        {
                            // State 1 is the approach: within 25 m the ambulance stops and the
                            // medics get out; beyond that, stuck detection runs.
                            float dist = playerPed.Position.DistanceTo(customAmbulance.Position);

                            if (dist <= 25.0f)
                            {
                                // The ambulance stops either once it slows below 3 or once it is
                                // within 15 m even at speed, so a fast approach still halts.
                                if (customAmbulance.Speed < 3.0f || dist <= 15.0f)
                                {
                                    // Zeroing velocity halts the vehicle at once, and
                                    // leaveVehicleTime starts the 6-second exit timeout checked in
                                    // state 2.
                                    customAmbulance.Velocity = Vector3.Zero;
                                    emsState = 2;
                                    leaveVehicleTime = Game.GameTime;

                                    if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) customMedic1.Tasks.LeaveVehicle(customAmbulance, LeaveVehicleFlags.None);
                                    if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) customMedic2.Tasks.LeaveVehicle(customAmbulance, LeaveVehicleFlags.None);
                                }
                            }
                            else
                            {
                                // ambulanceStuckTimer is refreshed every frame the ambulance moves
                                // at speed 2 or more, so the 15 000 ms test measures continuous
                                // time below speed 2.
                                if (customAmbulance.Speed < 2.0f)
                                {
                                    if (Game.GameTime - ambulanceStuckTimer > 15000)
                                    {
                                        // The ambulance is moved to the street position nearest a
                                        // random point within 40 m of the player; a zero result
                                        // means none was found, and the move is skipped.
                                        Vector3 aheadPos = World.GetNextPositionOnStreet(playerPed.Position.Around(40.0f));
                                        if (aheadPos != Vector3.Zero)
                                        {
                                            customAmbulance.Position = aheadPos;
                                            // The heading is taken from the vector pointing from
                                            // the new spot to the player, so the ambulance faces
                                            // the patient before the driving task is reissued.
                                            customAmbulance.Heading = (playerPed.Position - aheadPos).ToHeading();
                                            customAmbulance.Velocity = Vector3.Zero;
                                            if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)
                                            {
                                                customMedic1.Tasks.DriveToPosition(playerPed.Position, 20.0f, (VehicleDrivingFlags)262710);
                                            }
                                        }
                                        // The timer is reset whether or not a street position was
                                        // found, so the next attempt comes only after another 15
                                        // seconds of being stuck.
                                        ambulanceStuckTimer = Game.GameTime;
                                    }
                                }
                                else
                                {
                                    ambulanceStuckTimer = Game.GameTime;
                                }
                            }
                        }

                        // --- SÉCURITÉ ANTI-SPAWN-KILL ---
                        if (emsState == 2)
                        {
                            // State 2 waits for the medics to leave the ambulance, walk to the
                            // player and arrive within 2.5 m.
                            bool m1_inVeh = customMedic1 && customMedic1.Exists() && customMedic1.IsInAnyVehicle(false);
                            bool m2_inVeh = customMedic2 && customMedic2.Exists() && customMedic2.IsInAnyVehicle(false);

                            if (m1_inVeh || m2_inVeh)
                            {
                                // A medic still seated 6 seconds after the exit order is cleared
                                // and placed 2.5 units to one side of the ambulance, medic 1 on
                                // the negative x side and medic 2 on the positive.
                                if (Game.GameTime - leaveVehicleTime > 6000)
                                {
                                    if (m1_inVeh)
                                    {
                                        customMedic1.Tasks.ClearImmediately();
                                        customMedic1.Position = customAmbulance.GetOffsetPosition(new Vector3(-2.5f, 0f, 0f));
                                    }
                                    if (m2_inVeh)
                                    {
                                        customMedic2.Tasks.ClearImmediately();
                                        customMedic2.Position = customAmbulance.GetOffsetPosition(new Vector3(2.5f, 0f, 0f));
                                    }
                                }
                            }

                            // A medic that is missing or dead counts as already out, so a single
                            // surviving medic does not block the walk to the player.
                            bool m1_outVeh = !(customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) || !customMedic1.IsInAnyVehicle(false);
                            bool m2_outVeh = !(customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) || !customMedic2.IsInAnyVehicle(false);

                            if (m1_outVeh && m2_outVeh)
                            {
                                if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)
                                {
                                    customMedic1.BlockPermanentEvents = true;
                                    // The go-to task is issued only when no task is in progress,
                                    // so it is not restarted every frame while the medic walks.
                                    if (customMedic1.Tasks.CurrentTaskStatus != TaskStatus.InProgress)
                                    {
                                        NativeFunction.Natives.TASK_GO_TO_ENTITY(customMedic1, playerPed, -1, 2.0f, 2.0f, 0, 0);
                                    }
                                }
                                if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive)
                                {
                                    customMedic2.BlockPermanentEvents = true;
                                    if (customMedic2.Tasks.CurrentTaskStatus != TaskStatus.InProgress)
                                    {
                                        NativeFunction.Natives.TASK_GO_TO_ENTITY(customMedic2, playerPed, -1, 2.0f, 2.0f, 0, 0);
                                    }
                                }
                            }

                            // An absent or dead medic gets distance 0, and the next lines treat
                            // that medic as already close.
                            float dist1 = (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) ? playerPed.Position.DistanceTo(customMedic1.Position) : 0f;
                            float dist2 = (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) ? playerPed.Position.DistanceTo(customMedic2.Position) : 0f;

                            bool m1_close = !(customMedic1 && customMedic1.Exists() && customMedic1.IsAlive) || dist1 < 2.5f;
                            bool m2_close = !(customMedic2 && customMedic2.Exists() && customMedic2.IsAlive) || dist2 < 2.5f;

                            // At least one medic must be alive; otherwise both close flags would
                            // be true with nobody present, and state 3 would start with no one to
                            // treat the player.
                            if (m1_close && m2_close && ((customMedic1 && customMedic1.IsAlive) || (customMedic2 && customMedic2.IsAlive)))
                            {
                                isRecoveringOnSite = true;
                                emsState = 3;
                            }
                        }

                        // Example: MaxHealth 200 means health 190 or more while still injured ends
                        // the coma through HealPlayer without a hospital trip.
                        if (playerPed.Health >= playerPed.MaxHealth - 10 && isInjured && !isRecoveringOnSite)
                        {
                            HealPlayer(playerPed, false);
                        }
                    }

                    // --- SÉQUENCE RÉCUPÉRATION SUR PLACE (Voir Texte & RCP) ---
                    if (isRecoveringOnSite && emsState == 3)
                    {
                        // State 3 runs the whole on-site revival inside this one iteration, about
                        // 37.5 seconds plus anim loading, yielding frame by frame, with current
                        // tasks cleared first so the positioning calls start from idle peds.
                        playerPed.Tasks.Clear();
                        if (customMedic1 && customMedic1.Exists()) customMedic1.Tasks.ClearImmediately();
                        if (customMedic2 && customMedic2.Exists()) customMedic2.Tasks.ClearImmediately();

                        // ALIGNEMENT RADAR PARFAIT
                        AlignMedicsToPatient(playerPed);
                        // Alignment and the bag drop happen before any waiting, so the medics are
                        // in place while the ragdoll settles.
                        DropBagNearPatient(playerPed);

                        // GLOBAL RAGDOLL STABILIZE
                        uint stabilizeWaitTimer = Game.GameTime + 2000;
                        // Across these two waits the player is held in ragdoll for 2 seconds and
                        // then 0.5 seconds more, and the screen effect is redrawn each frame.
                        while (Game.GameTime < stabilizeWaitTimer)
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();
                            NativeFunction.Natives.SET_PED_TO_RAGDOLL(playerPed, 1500, 1500, 0, true, true, false);
                        }

                        uint recoveryWaitTimer = Game.GameTime + 500;
                        while (Game.GameTime < recoveryWaitTimer)
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();
                            NativeFunction.Natives.SET_PED_TO_RAGDOLL(playerPed, 1500, 1500, 0, true, true, false);
                        }

                        NativeFunction.Natives.REQUEST_ANIM_DICT("mini@cpr@char_a@cpr_str");
                        NativeFunction.Natives.REQUEST_ANIM_DICT("amb@medic@standing@tendtodead@base");
                        // Both dictionaries must be loaded before TASK_PLAY_ANIM can use them, so
                        // the fiber yields until both report loaded.
                        while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("mini@cpr@char_a@cpr_str") || !NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("amb@medic@standing@tendtodead@base"))
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();
                        }

                        // LANCEMENT DES ANIMS RCP CÔTE À CÔTE
                        if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)
                        {
                            // Each medic gets its own clip, one chest compressions and one
                            // tending, and only a living medic is tasked.
                            NativeFunction.Natives.TASK_PLAY_ANIM(customMedic1, "mini@cpr@char_a@cpr_str", "cpr_pumpchest", 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                        }
                        if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive)
                        {
                            NativeFunction.Natives.TASK_PLAY_ANIM(customMedic2, "amb@medic@standing@tendtodead@base", "base", 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                        }

                        // PHASE MASSAGE CARDIAQUE
                        uint cprStartTime = Game.GameTime;
                        uint cprEndTime = cprStartTime + 30000;

                        // The CPR phase lasts 30 000 ms and re-applies the ragdoll and control
                        // blocks each frame, as the coma branch did.
                        while (Game.GameTime < cprEndTime)
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();

                            NativeFunction.Natives.SET_PED_TO_RAGDOLL(playerPed, 1500, 1500, 0, true, true, false);

                            NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 24, true); NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 25, true);
                            NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 257, true); NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 140, true);
                            NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 141, true); NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 142, true);
                            NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 37, true);
                            NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, true);

                            uint elapsedCPR = Game.GameTime - cprStartTime;
                            // Subtitle windows are keyed to elapsed milliseconds with gaps between
                            // them; because the loop ends at 30 000, the last message shows only
                            // from 28 s to 30 s.
                            if (elapsedCPR > 1000 && elapsedCPR < 5000) Game.DisplaySubtitle(msgCPR1, 4000);
                            else if (elapsedCPR > 6000 && elapsedCPR < 11000) Game.DisplaySubtitle(msgCPR2, 4000);
                            else if (elapsedCPR > 12000 && elapsedCPR < 17000) Game.DisplaySubtitle(msgCPR3, 4000);
                            else if (elapsedCPR > 18000 && elapsedCPR < 23000) Game.DisplaySubtitle(msgCPR4, 4000);
                            else if (elapsedCPR > 24000 && elapsedCPR < 28000) Game.DisplaySubtitle(msgCPR5, 4000);
                            else if (elapsedCPR > 28000 && elapsedCPR < 32000) Game.DisplaySubtitle(msgCPR6, 4000);
                        }

                        NativeFunction.Natives.REQUEST_ANIM_DICT("amb@medic@standing@tendtodead@exit");
                        // The exit dictionary is loaded only after CPR and waited for the same way
                        // before the exit clips play.
                        while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>("amb@medic@standing@tendtodead@exit"))
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();
                        }

                        // ANIMATIONS DE FIN CÔTE À CÔTE
                        if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)
                        {
                            NativeFunction.Natives.TASK_PLAY_ANIM(customMedic1, "amb@medic@standing@tendtodead@exit", "exit", 8.0f, -8.0f, -1, 0, 0f, false, false, false);
                        }
                        if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive)
                        {
                            NativeFunction.Natives.TASK_PLAY_ANIM(customMedic2, "amb@medic@standing@tendtodead@exit", "exit", 8.0f, -8.0f, -1, 0, 0f, false, false, false);
                        }

                        // ATTENTE ANIMATION DE FIN + ATTACHE SAC
                        uint exitWaitTimer = Game.GameTime + 1500;
                        // A 1.5-second wait lets the exit clip play before the bag is attached to
                        // medic 2.
                        while (Game.GameTime < exitWaitTimer)
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();
                        }

                        AttachBagToMedic(customMedic2);

                        playerPed.Tasks.Clear();
                        // A further 3.5 seconds pass before the player is restored, with the
                        // screen effect still drawn.
                        uint revivalWaitTimer = Game.GameTime + 3500;
                        while (Game.GameTime < revivalWaitTimer)
                        {
                            GameFiber.Yield();
                            DrawInjuredScreenEffect();
                        }

                        // Health, invincibility and both ignore flags are undone here, the
                        // counterpart of the setup done on entering the injured state.
                        playerPed.Health = playerPed.MaxHealth;
                        playerPed.IsInvincible = false;
                        NativeFunction.Natives.SET_EVERYONE_IGNORE_PLAYER(Game.LocalPlayer, false);
                        NativeFunction.Natives.SET_POLICE_IGNORE_PLAYER(Game.LocalPlayer, false);

                        // Clearing isInjured stops the coma branch from running on the next frame,
                        // and clearing ambulanceCalled lets a later injury call EMS again.
                        isInjured = false; ambulanceCalled = false; panicButtonTriggered = false;
                        if (ambulanceBlip) ambulanceBlip.Delete();
                        NativeFunction.Natives.TRIGGER_SCREENBLUR_FADE_OUT(1000f);

                        Game.DisplaySubtitle(msgHealed, 4000);

                        // The patient counters are reset to zero on each new injury, so these
                        // increments count only the current rescue.
                        totalPatients++;
                        savedPatients++;
                        emsState = 4;
                        // The fiber handle is kept so a new injury can abort this aftermath before
                        // resetting the EMS state.
                        emsAftermathFiber = GameFiber.StartNew(HandleEMSAftermath);
                    }
                }
                catch (Exception ex)
                {
                    // After logging, the injured and recovery flags and emsState are cleared so
                    // the next iteration starts outside the coma and EMS states instead of failing
                    // the same way each frame.
                    Game.LogTrivial("[CustomInjuredMod] ERREUR RÉCUPÉRÉE DANS LA BOUCLE PRINCIPALE: " + ex.Message);
                    // The ped may be the invalid handle that threw; the ignore flags belong to the
                    // player and are undone either way.
                    if (Game.LocalPlayer.Character) Game.LocalPlayer.Character.IsInvincible = false;
                    NativeFunction.Natives.SET_EVERYONE_IGNORE_PLAYER(Game.LocalPlayer, false);
                    NativeFunction.Natives.SET_POLICE_IGNORE_PLAYER(Game.LocalPlayer, false);
                    isInjured = false;
                    isRecoveringOnSite = false;
                    emsState = 0;
                    // The blur fade-out matches the fade-in started on entering the injured state.
                    NativeFunction.Natives.TRIGGER_SCREENBLUR_FADE_OUT(1000f);
                }
            }
        }
    }
}
