/*
 * Removes the player ped's armor and props and dresses it in a fixed outfit through component
 * variation natives. Slots 5, 7, 9 and 10 are zeroed for any model, while slots 3, 4, 6, 8 and 11
 * are set only for the two freemode models, so any other model keeps its own values there.
 */
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        private static void ApplyHospitalOutfit(Ped player)
        {
            player.Armor = 0; // Remove vest

            // Props are cleared first so no prop from the previous look remains with the new
            // outfit.
            NativeFunction.Natives.CLEAR_ALL_PED_PROPS(player);

            NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 5, 0, 0, 0);
            NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 7, 0, 0, 0);
            NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 9, 0, 0, 0);
            NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 10, 0, 0, 0);

            // The hash is read once and compared against the hashes of the two model names; a
            // model matching neither skips both branches.
            uint model = player.Model.Hash;

            if (model == Game.GetHashKey("mp_m_freemode_01"))
            {
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 3, 0, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 4, 5, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 6, 1, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 8, 15, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 11, 2, 0, 0);
            }
            else if (model == Game.GetHashKey("mp_f_freemode_01"))
            {
                // Drawable indices for slots 3, 4 and 8 differ from the male branch, while slots 6
                // and 11 use the same values.
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 3, 14, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 4, 3, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 6, 1, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 8, 14, 0, 0);
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(player, 11, 2, 0, 0);
            }
        }
    }
}
