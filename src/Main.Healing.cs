/*
 * Handles recovery from the injured state: checking whether another ped is already treating an
 * injured target, picking the nearest of a fixed hospital list, and restoring the player.
 * HealPlayer clears the shared injury flags and the AI ignore settings, and on teleport also
 * resets the player's tasks, weapon and optionally outfit.
 */
using System.Linq;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        /// <summary>
        /// Returns true at the first ped within 3 units of the target that is not one of the two
        /// custom medics or the player and is either playing the CPR chest-compression animation or
        /// in the MEDIC or FIREMAN relationship group. Returns false when no ped matches, including
        /// for an empty array.
        /// </summary>
        private static bool IsUBMedicTreating(Ped target, Ped[] currentWorldPeds)
        {
            foreach (Ped p in currentWorldPeds)
            {
                if (p != null && p.Exists() && p.IsAlive && p != customMedic1 && p != customMedic2 && p != Game.LocalPlayer.Character)
                {
                    if (Vector3.Distance(p.Position, target.Position) < 3.0f)
                    {
                        if (NativeFunction.Natives.IS_ENTITY_PLAYING_ANIM<bool>(p, "mini@cpr@char_a@cpr_str", "cpr_pumpchest", 3))
                            return true;

                        uint hash = NativeFunction.Natives.GET_PED_RELATIONSHIP_GROUP_HASH<uint>(p);
                        if (hash == Game.GetHashKey("MEDIC") || hash == Game.GetHashKey("FIREMAN"))
                            return true;
                    }
                }
            }
            return false;
        }

        // GTA V's hospitals: Pillbox Hill, Central Los Santos, Mount Zonah, Sandy Shores, Paleto Bay.
        private static readonly Vector3[] hospitals =
        {
            new Vector3(359.99f, -585.13f, 28.82f),
            new Vector3(295.42f, -1447.42f, 29.97f),
            new Vector3(-497.55f, -335.84f, 34.51f),
            new Vector3(1839.26f, 3672.99f, 34.28f),
            new Vector3(-247.91f, 6332.70f, 32.43f),
        };

        /// <summary>
        /// The nearest hospital to the position, where the hospital transport wakes the player.
        /// </summary>
        private static Vector3 GetClosestHospital(Vector3 position)
        {
            // The array is never empty, so First cannot throw; equal distances keep array order
            // because OrderBy is stable.
            return hospitals.OrderBy(h => Vector3.Distance(h, position)).First();
        }

        private static void HealPlayer(Ped player, bool isTeleporting)
        {
            // Clearing these three flags ends the injured state.
            isInjured = false;
            ambulanceCalled = false;
            panicButtonTriggered = false;

            player.IsInvincible = false;
            player.Health = player.MaxHealth;

            NativeFunction.Natives.TRIGGER_SCREENBLUR_FADE_OUT(1000f);
            // Turns the ignore flags back off so civilians and police react to the player again.
            NativeFunction.Natives.SET_EVERYONE_IGNORE_PLAYER(Game.LocalPlayer, false);
            NativeFunction.Natives.SET_POLICE_IGNORE_PLAYER(Game.LocalPlayer, false);

            if (isTeleporting)
            {
                // Only on teleport are tasks cleared and the player unarmed, so the wake-up starts
                // from a neutral pose.
                player.Tasks.ClearImmediately();
                NativeFunction.Natives.SET_CURRENT_PED_WEAPON(player, Game.GetHashKey("WEAPON_UNARMED"), true);

                if (enableHospitalOutfit)
                {
                    ApplyHospitalOutfit(player);
                }
            }

            // Prints msgHealed as a subtitle for 3000 ms.
            NativeFunction.Natives.BEGIN_TEXT_COMMAND_PRINT("STRING");
            NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(msgHealed);
            NativeFunction.Natives.END_TEXT_COMMAND_PRINT(3000, 1);
        }
    }
}
