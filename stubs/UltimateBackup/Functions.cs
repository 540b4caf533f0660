// Stand-in for Ultimate Backup's API. The backup units belong to the game and aren't simulated:
// a request is logged and the player is told that panic backup is on its way to him.
using Rage;

namespace UltimateBackup.API
{
    public static class Functions
    {
        public static void callPanicButtonBackup(bool ped)
        {
            Vector3 position = Game.LocalPlayer.Character.Position;
            Game.LogTrivial("UltimateBackup: panic button backup requested at " + position);
            Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept", "~b~Ultimate Backup", "~r~Panic button", "All units: panic backup on the way to " + position);
        }
    }
}
