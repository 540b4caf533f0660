// Stand-in for Policing Redefined's backup API. The backup units belong to the game and aren't
// simulated: a request is logged and the player is told that panic backup is on its way to him.
using Rage;

namespace PolicingRedefined.API
{
    public static class BackupDispatchAPI
    {
        public static void RequestPanicBackup()
        {
            Vector3 position = Game.LocalPlayer.Character.Position;
            Game.LogTrivial("PolicingRedefined: panic backup requested at " + position);
            Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept", "~b~Policing Redefined", "~r~Panic backup", "All units: panic backup on the way to " + position);
        }
    }
}
