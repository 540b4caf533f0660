/*
 * Checks the rules behind the jobs. It covers reading an existing settings file without changing
 * it, and one loop for repeated on-duty events. It also covers the critical-phase and effect
 * switches, and holding death and health in the downed state. Further tests cover recovery from a
 * stuck ambulance or a lost player ped, skipping patients already being treated, and a new injury
 * cancelling the aftermath. The last shows hospital transport keeping the uniform when the outfit
 * is off. Each test drives a fresh Session just as the job tests do.
 */
using System.IO;
using System.Windows.Forms;
using LSPD_First_Response;
using Rage;
using Rage.Native;
using Xunit;

namespace CustomInjuredMod.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The file is left exactly as written. "fr" selects French text, while "DE" falls back to
        /// English. TransportKey sets the emergency-call key and AcceptDieKey sets the hospital
        /// key. "f5" is read as F5 whatever its case, and an unparseable value falls back to E or
        /// X.
        /// </summary>
        [Theory]
        [InlineData("Language=fr\nHealthThreshold=50\nCriticalHealthThreshold=60\nTransportKey=Bogus\nAcceptDieKey=f5", "activé avec succès", "[E] APPELER LES SECOURS", "[F5] TRANSPORT HÔPITAL")]
        [InlineData("Language=DE\nHealthThreshold=50\nCriticalHealthThreshold=60\nTransportKey=F6\nAcceptDieKey=Bogus", "loaded successfully", "[F6] CALL EMERGENCY", "[X] HOSPITAL TRANSPORT")]
        public void Load_KeepsAnExistingFileAndReadsItsValues(string settings, string startup, string emsButton, string hospitalButton)
        {
            using (var game = new Session(settings))
            {
                Assert.Equal("[Settings]\n" + settings, File.ReadAllText(game.IniPath));
                Assert.True(game.Shown(startup));
                // 55 lies between the thresholds of 50 and 60, so the player is only critical; at
                // 50 the player is downed, so the threshold itself counts.
                game.GoDown(55);
                Assert.False(game.Player.IsInvincible);
                game.GoDown(50);
                Assert.True(game.Player.IsInvincible);
                Assert.True(game.OnScreen(emsButton));
                Assert.True(game.OnScreen(hospitalButton));
            }
        }

        /// <summary>
        /// A second on-duty event must not start a second loop; the disable count stays at the
        /// figure for a single loop rather than doubling.
        /// </summary>
        [Fact]
        public void OnDuty_RepeatedEventsStartOneLoop()
        {
            using (var game = new Session())
            {
                PluginHost.GoOnDuty(true);
                game.Wait(0.1);
                game.Player.Health = 140;
                game.Wait(0.2);
                Assert.Equal(10, game.Calls("DISABLE_CONTROL_ACTION", 0, 21, true));
            }
        }

        [Fact]
        public void CriticalPhase_IsOffWhenDisabled()
        {
            using (var game = new Session("EnableCriticalPhase=False"))
            {
                // Health 140 would make the player limp under the defaults; with the phase off,
                // neither the clipset nor the control disable is applied.
                game.GoDown(140);
                Assert.Equal(0, game.Calls("SET_PED_MOVEMENT_CLIPSET"));
                Assert.Equal(0, game.Calls("DISABLE_CONTROL_ACTION", 0, 21, true));
            }
        }

        [Fact]
        public void Downed_DeathBecomesTheDownedStateAndHealthIsHeldThere()
        {
            using (var game = new Session())
            {
                // Health below zero is caught before death: the player stays alive at 115, and a
                // later drop to 20 is also held at 115.
                game.GoDown(-20);
                Assert.True(game.Player.IsAlive);
                Assert.Equal(115, game.Player.Health);
                Assert.True(game.Player.IsInvincible);
                game.GoDown(20);
                Assert.Equal(115, game.Player.Health);
            }
        }

        [Fact]
        public void Downed_RedScreenAndBlurFollowTheirSwitches()
        {
            using (var game = new Session("EnableVisualEffects=False\nEnableBlurEffect=False"))
            {
                // With both switches off, the downed banner still shows, but there is no red
                // overlay and no blur.
                game.GoDown();
                Assert.True(game.OnScreen("CRITICAL INJURY"));
                Assert.False(game.OnScreen("rgba 150,0,0,80"));
                Assert.Equal(0, game.Calls("TRIGGER_SCREENBLUR_FADE_IN"));
            }
        }

        [Fact]
        public void CallEms_AStuckAmbulanceIsMovedNearThePlayer()
        {
            using (var game = new Session())
            {
                game.GoDown();
                game.Press(Keys.E);
                // The player is moved to (700, -1013, 29), away from where the ambulance was sent,
                // yet the crew still starts the revival within 60 seconds.
                game.Player.Position = new Vector3(700f, -1013f, 29f);
                game.Wait(60);
                Assert.True(game.Shown("Paramedic 1: ~w~Officer down! No pulse"));
            }
        }

        [Fact]
        public void CallEms_APlayerPedLostMidSequenceLeavesTheLoopRunning()
        {
            using (var game = new Session())
            {
                game.GoDown();
                game.Press(Keys.E);
                game.Wait(45);
                // Deleting the player 45 seconds in makes the sequence fail. The loop reports the
                // caught error, resets the police-ignore flag and keeps running, so a new player
                // ped at 115 is downed and offered the emergency button again.
                game.Player.Delete();
                game.Wait(10);
                Assert.True(game.Shown("ERREUR RÉCUPÉRÉE DANS LA BOUCLE PRINCIPALE"));
                Assert.Equal(new object[] { Game.LocalPlayer, false }, game.LastCall("SET_POLICE_IGNORE_PLAYER"));
                GameHost.NewPlayerPed("mp_m_freemode_01", new Vector3(409f, -1013f, 29f)).Health = 115;
                game.Wait(0.1);
                Assert.True(game.OnScreen("[E] CALL EMERGENCY"));
            }
        }

        [Fact]
        public void Aftermath_SkipsAPatientThatAnotherMedicTreats()
        {
            using (var game = new Session())
            {
                new Ped(new Model("a_m_y_business_01"), new Vector3(414f, -1008f, 29f), 0f).Health = 0;
                var medic = new Ped(new Model("s_m_y_fireman_01"), new Vector3(415f, -1008f, 29f), 0f);
                // A ped in the MEDIC relationship group next to the body makes the plug-in leave
                // that patient alone: only the player is counted and no Code 4 outcome is shown.
                NativeFunction.Natives.SET_PED_RELATIONSHIP_GROUP_HASH(medic, Game.GetHashKey("MEDIC"));
                game.GoDown();
                game.Press(Keys.E);
                game.Wait(200);
                Assert.True(game.Shown("Total patients: ~b~1~n~~w~Saved patients: ~g~1~n~~w~Deceased patients: ~r~0"));
                Assert.False(game.Shown("Code 4"));
            }
        }

        [Fact]
        public void NewInjury_EndsTheAftermathAndClearsTheScene()
        {
            using (var game = new Session())
            {
                game.GoDown();
                game.Press(Keys.E);
                game.Wait(60);
                Assert.Equal(2, game.Paramedics);
                // Going down again while the crew is on scene deletes the paramedics, and no
                // incident report follows.
                game.GoDown();
                Assert.Equal(0, game.Paramedics);
                game.Wait(100);
                Assert.False(game.Shown("EMS INCIDENT REPORT"));
            }
        }

        [Fact]
        public void HospitalTransport_KeepsTheUniformWhenTheOutfitIsOff()
        {
            using (var game = new Session("AcceptRespawnCooldown=0\nEnableHospitalOutfit=False"))
            {
                // With no cooldown, X works at once. From the starting point the player wakes at
                // the hospital at (359.99, -585.13, 28.82), and no clothing component is changed.
                game.GoDown();
                game.Press(Keys.X);
                game.Wait(8);
                Assert.Equal(new Vector3(359.99f, -585.13f, 28.82f), game.Player.Position);
                Assert.Equal(0, game.Calls("SET_PED_COMPONENT_VARIATION"));
            }
        }
    }
}
