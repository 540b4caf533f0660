/*
 * Positions up to two medic peds beside a patient on the ground, carries a bag prop in a medic's
 * right hand, and sets it down next to the patient. The methods share static state: customMedic1,
 * customMedic2, customBag and the bag offset and rotation fields. AttachBagToMedic unfreezes the
 * bag, which DropBagNearPatient freezes again after grounding it.
 */
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        // -------------------------------------------------------------
        //  NaN-Proof Setup: Z-Koordinaten aktiv an den Boden zerren
        // -------------------------------------------------------------
        private static void AlignMedicsToPatient(Ped patient)
        {
            // Each medic is placed independently, so a missing or dead medic1 does not stop medic2
            // from being placed.
            if (customMedic1 && customMedic1.Exists() && customMedic1.IsAlive)
            {
                Vector3 target = patient.GetOffsetPosition(new Vector3(0.6f, 0.1f, 0.0f));
                float groundZ;
                // The probe starts 2 m above the target so ground just above the offset point can
                // still be found.
                NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD(target.X, target.Y, target.Z + 2.0f, out groundZ, false);
                // A result of exactly 0 counts as "no ground found", so the medic takes the
                // patient's height instead, e.g. 30.5 rather than 0.
                target.Z = (groundZ != 0f) ? groundZ : patient.Position.Z;
                
                customMedic1.Position = target;
                // With a patient heading of 10, medic1 gets 100; the sum is not wrapped to 0–360.
                customMedic1.Heading  = patient.Heading + 90f;
            }

            if (customMedic2 && customMedic2.Exists() && customMedic2.IsAlive)
            {
                Vector3 target = patient.GetOffsetPosition(new Vector3(0.0f, 0.9f, 0.0f));
                float groundZ;
                NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD(target.X, target.Y, target.Z + 2.0f, out groundZ, false);
                target.Z = (groundZ != 0f) ? groundZ : patient.Position.Z;
                
                customMedic2.Position = target;
                // With a patient heading of 90, medic2 gets -90.
                customMedic2.Heading  = patient.Heading - 180f;
            }
        }

        // -------------------------------------------------------------
        //  Bindung der Tasche an die rechte Hand
        // -------------------------------------------------------------
        private static void AttachBagToMedic(Ped medic)
        {
            if (medic && medic.Exists() && medic.IsAlive && customBag && customBag.Exists())
            {
                // Unfreezes the bag, which stays frozen after a previous drop, and turns off
                // collision while it is carried.
                NativeFunction.Natives.FREEZE_ENTITY_POSITION(customBag, false);
                customBag.IsCollisionEnabled = false;

                NativeFunction.Natives.ATTACH_ENTITY_TO_ENTITY(
                    customBag, medic, medic.GetBoneIndex(PedBoneId.RightHand),
                    bagOffX, bagOffY, bagOffZ, bagRotX, bagRotY, bagRotZ,
                    false, false, false, false, 2, true);
            }
        }

        // -------------------------------------------------------------
        //  Ablage der Tasche direkt am Patienten
        // -------------------------------------------------------------
        private static void DropBagNearPatient(Ped patient)
        {
            if (customBag && customBag.Exists() && patient && patient.Exists())
            {
                // Detaches the bag first so the new position is not overridden by the hand
                // attachment.
                NativeFunction.Natives.DETACH_ENTITY(customBag, true, true);
                Vector3 dropPos = patient.GetOffsetPosition(new Vector3(1.0f, 0.5f, 0.0f));
                customBag.Position           = dropPos;
                customBag.Heading            = patient.Heading;
                customBag.IsCollisionEnabled  = false;

                NativeFunction.Natives.PLACE_OBJECT_ON_GROUND_PROPERLY(customBag);
                // Snaps the bag to the ground first, then freezes it so it stays where it was set.
                NativeFunction.Natives.FREEZE_ENTITY_POSITION(customBag, true);

                if (customMedic2 && customMedic2.Exists())
                    customMedic2.Tasks.ClearImmediately();
            }
        }
    }
}
