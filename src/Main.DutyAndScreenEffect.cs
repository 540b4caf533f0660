using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        private static void DrawInjuredScreenEffect()
        {
            if (!enableVisualEffects) return;

            // Each rectangle is 2.0 wide and tall around the screen centre, so it covers the whole
            // screen. The dark layer goes first and the red tint blends over it.
            NativeFunction.Natives.DRAW_RECT(0.5f, 0.5f, 2.0f, 2.0f, 0, 0, 0, 150);
            NativeFunction.Natives.DRAW_RECT(0.5f, 0.5f, 2.0f, 2.0f, 150, 0, 0, 80);
        }

        private static void OnOnDutyStateChangedHandler(bool onDuty)
        {

            if (onDuty)
            {
                string integrationStatus = msgIntegrationNone;
                // If both integrations are detected, the UB message wins.
                if (isUBInstalled) integrationStatus = msgIntegrationUB;
                else if (isPRInstalled) integrationStatus = msgIntegrationPR;

                Game.DisplayNotification("CustomInjuredMod", "logo", msgStartupTitle, msgStartupSubtitle, msgStartupText + "~n~" + integrationStatus);

                // A new loop starts only when none is running, so going on duty again does not
                // start a second loop.
                if (processLoopFiber == null || !processLoopFiber.IsAlive)
                {
                    processLoopFiber = GameFiber.StartNew(ProcessLoop);
                }
            }
        }
    }
}
