// Stand-in for RAGE Plugin Hook's SDK (namespace Rage): the game's clock, keys, player and
// on-screen messages, in a flat, empty world that the host runs one frame at a time.
using System.Windows.Forms;

namespace Rage
{
    public static class Game
    {
        private static string lastSubtitle;

        public static Player LocalPlayer { get; } = new Player();

        /// <summary>Milliseconds of game time since the game started; each frame adds GameHost.FrameMilliseconds.</summary>
        public static uint GameTime { get; internal set; }

        public static bool IsKeyDown(Keys key) => GameHost.KeysDown.Contains(key);

        public static void DisplayNotification(string textureDictionaryName, string textureName, string title, string subtitle, string text)
        {
            GameHost.Print("Notification: " + title + " | " + subtitle + " | " + text);
        }

        /// <summary>Shown on screen for the given time; the host prints it only when the text changes.</summary>
        public static void DisplaySubtitle(string text, int duration)
        {
            if (text == lastSubtitle) return;
            lastSubtitle = text;
            GameHost.Print("Subtitle: " + text);
        }

        public static void LogTrivial(string text) => GameHost.Print("Log: " + text);

        /// <summary>GTA's one-at-a-time hash of the lower-cased name.</summary>
        public static uint GetHashKey(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }

        internal static void Reset() => lastSubtitle = null;
    }

    public sealed class Player
    {
        internal Player() { }

        /// <summary>The player's ped, made by the host.</summary>
        public Ped Character { get; internal set; }

        public override string ToString() => "LocalPlayer";
    }
}
