/*
 * Runs each of the plug-in's main jobs end to end inside a Session: loading its settings, naming
 * the backup companion found on duty, the limping critical phase, the downed state with its
 * countdown and buttons, the panic-button request, the emergency-call revival, the aftermath
 * report, hospital transport, healing out of the downed state, and unloading. Each test builds a
 * fresh Session. It then sets the player's health, presses keys or lets game time pass. Last, it
 * checks the text, drawn items and native calls that GameHost recorded. Disposing the Session
 * unloads the plug-in and deletes its folder, so one test's state does not reach the next.
 */
using System.IO;
using System.Windows.Forms;
using LSPD_First_Response;
using Rage;
using Xunit;

namespace CustomInjuredMod.Tests
{
    /// <summary>One short test a job, through the plug-in as LSPDFR and RPH join it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The Session writes no file here, so the plug-in has to create one with its defaults,
        /// including the 115 health threshold that the other tests go down to.
        /// </summary>
        [Fact]
        public void Load_WritesTheDefaultSettingsWhenAbsent()
        {
            using (var game = new Session())
            {
                Assert.Contains("HealthThreshold=115", File.ReadAllText(game.IniPath));
                Assert.True(game.Shown("CustomInjuredState loaded successfully!"));
            }
        }

        /// <summary>
        /// The first row loads both companions and expects Ultimate Backup to be named, so it wins
        /// over Policing Redefined; the last row loads none.
        /// </summary>
        [Theory]
        [InlineData("Ultimate Backup loaded successfully", "UltimateBackup", "PolicingRedefined")]
        [InlineData("Policing Redefined loaded successfully", "PolicingRedefined")]
        [InlineData("No backup mod (UB/PR) detected")]
        public void OnDuty_NamesTheCompanionFound(string expected, params string[] companions)
        {
            using (var game = new Session(null, companions))
            {
                Assert.True(game.Shown("Notification: CustomInjuredState | ~g~v2.1 ~w~by ~o~Fenrevex | CustomInjuredState loaded successfully!~n~"));
                Assert.True(game.Shown(expected));
            }
        }

        /// <summary>
        /// Health 140 lies below the critical threshold but above the 115 downed threshold, so the
        /// player gets the injured clipset and control 21 of group 0 is disabled on each frame
        /// checked.
        /// </summary>
        [Fact]
        public void CriticalPhase_LimpsBetweenTheThresholdsAndWalksAgainAbove()
        {
            using (var game = new Session())
            {
                game.Player.Health = 140;
                game.Wait(0.2);
                Assert.Equal(new object[] { game.Player, "move_m@injured", 1f }, game.LastCall("SET_PED_MOVEMENT_CLIPSET"));
                Assert.Equal(9, game.Calls("DISABLE_CONTROL_ACTION", 0, 21, true));
                // At 180 the clipset is reset once and the disable count stays at 9, so no further
                // frames disable the control.
                game.Player.Health = 180;
                game.Wait(0.2);
                Assert.Equal(1, game.Calls("RESET_PED_MOVEMENT_CLIPSET"));
                Assert.Equal(9, game.Calls("DISABLE_CONTROL_ACTION", 0, 21, true));
            }
        }

        [Fact]
        public void Downed_KeepsThePlayerDownProtectedWithTheCountdownAndButtons()
        {
            using (var game = new Session())
            {
                // Damage of 85 leaves the player at 115, exactly the default threshold, which
                // shows that the threshold itself counts as downed.
                GameHost.Damage(game.Player, 85);
                game.Wait(0.1);
                Assert.True(game.Player.IsInvincible);
                Assert.Equal(115, game.Player.Health);
                Assert.Equal(1, game.Calls("SET_EVERYONE_IGNORE_PLAYER", Game.LocalPlayer, true));
                Assert.Equal(1, game.Calls("SET_POLICE_IGNORE_PLAYER", Game.LocalPlayer, true));
                Assert.Equal(1, game.Calls("TRIGGER_SCREENBLUR_FADE_IN"));
                Assert.True(game.OnScreen("rgba 150,0,0,80"));
                // The countdown starts at 02:00 and reads 01:59 one second later.
                Assert.True(game.OnScreen("02:00"));
                Assert.True(game.OnScreen("[X] HOSPITAL TRANSPORT"));
                Assert.True(game.OnScreen("[E] CALL EMERGENCY"));
                game.Wait(1);
                Assert.True(game.OnScreen("01:59"));
            }
        }

        /// <summary>
        /// The Ultimate Backup API logs "UltimateBackup: panic button backup requested" and shows
        /// its Panic button notice. With both companions that is the one asked. With no companion,
        /// or with the button switched off, nothing is logged and the bleeding-out text replaces
        /// the activation banner.
        /// </summary>
        [Theory]
        [InlineData("", "Ultimate Backup | ~r~Panic button", "UltimateBackup", "PolicingRedefined")]
        [InlineData("", "Policing Redefined | ~r~Panic backup", "PolicingRedefined")]
        [InlineData("", null)]
        [InlineData("PanicButtonEnabled=False", null, "UltimateBackup")]
        public void PanicButton_AsksTheCompanionOrShowsTheBleedingOut(string settings, string request, params string[] companions)
        {
            using (var game = new Session(settings, companions))
            {
                game.GoDown();
                Assert.Equal(request != null, game.Shown("Log: UltimateBackup: panic") || game.Shown("Log: PolicingRedefined: panic"));
                if (request != null) Assert.True(game.Shown(request));
                Assert.Equal(request != null, game.OnScreen("PANIC BUTTON ACTIVATED"));
                Assert.Equal(request == null, game.OnScreen("CRITICAL HEMORRHAGE"));
            }
        }

        [Fact]
        public void CallEms_BringsOneAmbulanceWhoseCrewRevivesThePlayer()
        {
            using (var game = new Session())
            {
                game.GoDown();
                // A second E press must not call another ambulance: the paramedic count stays at
                // two and the EMS button at 0.60,0.60 is drawn grey.
                game.Press(Keys.E);
                Assert.Equal(2, game.Paramedics);
                game.Press(Keys.E);
                Assert.Equal(2, game.Paramedics);
                Assert.True(game.OnScreen("rect at 0.60,0.60 size 0.15x0.05 rgba 80,80,80,200"));
                // Sixty seconds lets the ambulance arrive and the crew play the revival lines.
                // After that, health is 200, invincibility is off and both ignore flags are
                // cleared.
                game.Wait(60);
                Assert.True(game.Shown("Paramedic 1: ~w~Officer down! No pulse"));
                Assert.True(game.Shown("Paramedic 2: ~w~Wait... I've got a pulse!"));
                Assert.True(game.Shown("Subtitle: You have been treated."));
                Assert.Equal(200, game.Player.Health);
                Assert.False(game.Player.IsInvincible);
                Assert.Equal(new object[] { Game.LocalPlayer, false }, game.LastCall("SET_EVERYONE_IGNORE_PLAYER"));
                Assert.Equal(new object[] { Game.LocalPlayer, false }, game.LastCall("SET_POLICE_IGNORE_PLAYER"));
            }
        }

        /// <summary>
        /// At 100 percent survival the dead pedestrian is saved: two saved patients, and only the
        /// player's ped is left. At 0 the pedestrian dies, giving the 11-44 outcome and one death,
        /// and the body stays beside the player, so two peds are left. In both rows the player
        /// counts as one saved patient.
        /// </summary>
        [Theory]
        [InlineData(100, "~g~Code 4 - Medical", "Saved patients: ~g~2~n~~w~Deceased patients: ~r~0", 1)]
        [InlineData(0, "~r~Code 4 - 11-44", "Saved patients: ~g~1~n~~w~Deceased patients: ~r~1", 2)]
        public void Aftermath_TreatsTheDeadNearbyReportsAndLeaves(int survivalRate, string outcome, string report, int pedsLeft)
        {
            using (var game = new Session("NPCSurvivalRate=" + survivalRate))
            {
                new Ped(new Model("a_m_y_business_01"), new Vector3(414f, -1008f, 29f), 0f).Health = 0;
                game.GoDown();
                game.Press(Keys.E);
                game.Wait(200);
                Assert.True(game.Shown(outcome));
                Assert.True(game.Shown("EMS INCIDENT REPORT | ~y~Intervention Complete | ~o~Street"));
                Assert.True(game.Shown("Total patients: ~b~2~n~~w~" + report));
                // After 200 seconds the crew has left, so no paramedic remains.
                Assert.Equal(0, game.Paramedics);
                Assert.Equal(pedsLeft, World.GetAllPeds().Length);
            }
        }

        /// <summary>
        /// With a cooldown of 5, pressing X early does nothing: after 1 s the player is still
        /// invincible. By 5 s the hospital button at 0.40,0.60 turns red and can be pressed.
        /// </summary>
        [Fact]
        public void HospitalTransport_WaitsForTheCooldownThenWakesThePlayerAtTheNearestHospital()
        {
            using (var game = new Session("AcceptRespawnCooldown=5\nDaysInHospital=2"))
            {
                // From (-200, 6300, 31) the nearest hospital is the one at (-247.91, 6332.70,
                // 32.43), where the player wakes.
                game.Player.Position = new Vector3(-200f, 6300f, 31f);
                game.GoDown();
                game.Press(Keys.E);
                game.Press(Keys.X);
                game.Wait(1);
                Assert.True(game.Player.IsInvincible);
                game.Wait(4);
                Assert.True(game.OnScreen("rect at 0.40,0.60 size 0.15x0.05 rgba 180,40,40,200"));
                game.Press(Keys.X);
                game.Wait(3);
                Assert.True(game.OnScreen("2 days later..."));
                game.Wait(5);
                Assert.Equal(new Vector3(-247.91f, 6332.70f, 32.43f), game.Player.Position);
                Assert.Equal(200, game.Player.Health);
                Assert.False(game.Player.IsInvincible);
                Assert.Equal(0, game.Paramedics);
                // Two days in hospital advance the clock by 2 × 24 = 48 hours.
                Assert.Equal(new object[] { 48, 0, 0 }, game.LastCall("ADD_TO_CLOCK_TIME"));
                // Component 11 is set to drawable 2 for the hospital outfit, and the ambulance
                // crew called earlier has been removed.
                Assert.Equal(1, game.Calls("SET_PED_COMPONENT_VARIATION", game.Player, 11, 2));
                Assert.True(game.Shown("Notification: ~y~New SMS Received~w~ | LSPD | "));
            }
        }

        [Fact]
        public void HealedWhileDowned_EndsTheDownedState()
        {
            using (var game = new Session())
            {
                game.GoDown();
                // Raising health to 195 while downed counts as being treated: invincibility drops
                // and the downed banner goes away.
                game.Player.Health = 195;
                game.Wait(0.1);
                Assert.False(game.Player.IsInvincible);
                Assert.True(game.Shown("Subtitle: You have been treated."));
                Assert.False(game.OnScreen("CRITICAL INJURY"));
            }
        }

        [Fact]
        public void Unload_StopsTheFibersAndUndoesTheScene()
        {
            using (var game = new Session())
            {
                game.GoDown();
                game.Press(Keys.E);
                // Unloading during the call removes the paramedics, clears invincibility and both
                // ignore flags, and fades the blur out over 1000 ms.
                PluginHost.Unload();
                Assert.Equal(0, game.Paramedics);
                Assert.False(game.Player.IsInvincible);
                Assert.Equal(new object[] { Game.LocalPlayer, false }, game.LastCall("SET_EVERYONE_IGNORE_PLAYER"));
                Assert.Equal(new object[] { Game.LocalPlayer, false }, game.LastCall("SET_POLICE_IGNORE_PLAYER"));
                Assert.Equal(new object[] { 1000f }, game.LastCall("TRIGGER_SCREENBLUR_FADE_OUT"));
                // No new native calls during the following second shows that no plug-in fiber is
                // still running.
                int calls = GameHost.NativeCalls.Count;
                game.Wait(1);
                Assert.Equal(calls, GameHost.NativeCalls.Count);
            }
        }
    }
}
