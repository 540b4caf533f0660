// The host side of the RAGE Plugin Hook stand-in, for the example and the tests: starts a new game
// with the player's ped, runs frames, presses keys, hurts the player, and keeps what was shown on
// screen and which natives were called.
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Rage.Native;

namespace Rage
{
    public static class GameHost
    {
        public const int FrameMilliseconds = 20;

        private static HashSet<Keys> pressed = new HashSet<Keys>();
        private static List<string> drawing = new List<string>();
        internal static HashSet<Keys> KeysDown = new HashSet<Keys>();

        /// <summary>Every notification, subtitle change and log line, each headed by the game time.</summary>
        public static List<string> Output { get; } = new List<string>();

        /// <summary>Every native called, in order.</summary>
        public static List<NativeCall> NativeCalls { get; } = new List<NativeCall>();

        /// <summary>The texts and rectangles drawn on the last frame.</summary>
        public static List<string> Screen { get; private set; } = new List<string>();

        /// <summary>Ends what is left of an earlier game and makes the player's ped in an empty world.</summary>
        public static Ped NewGame(string model, Vector3 position)
        {
            foreach (GameFiber fiber in GameFiber.All.ToArray()) fiber.Abort();
            GameFiber.All.Clear();
            World.Entities.Clear();
            Output.Clear();
            NativeCalls.Clear();
            Screen.Clear();
            pressed.Clear();
            Game.Reset();
            return NewPlayerPed(model, position);
        }

        /// <summary>The player gets a new ped there, as after a model change or a load.</summary>
        public static Ped NewPlayerPed(string model, Vector3 position) =>
            Game.LocalPlayer.Character = new Ped(new Model(model), position, 0f);

        /// <summary>The key is down during the next frame only.</summary>
        public static void PressKey(Keys key) => pressed.Add(key);

        /// <summary>The ped loses health, unless invincible; at 0 or less it is dead.</summary>
        public static void Damage(Ped ped, int amount)
        {
            if (!ped.IsInvincible) ped.Health -= amount;
        }

        /// <summary>One frame: the clock moves on, then what moves, then every live fiber until it yields.</summary>
        public static void RunFrame()
        {
            Game.GameTime += FrameMilliseconds;
            KeysDown = pressed;
            pressed = new HashSet<Keys>();
            drawing = new List<string>();
            World.Tick(FrameMilliseconds / 1000f);
            for (int i = 0; i < GameFiber.All.Count; i++)
            {
                GameFiber fiber = GameFiber.All[i];
                if (fiber.IsAlive && Game.GameTime >= fiber.WakeTime) fiber.Run();
            }
            GameFiber.All.RemoveAll(fiber => !fiber.IsAlive);
            KeysDown = new HashSet<Keys>();
            Screen = drawing;
        }

        public static void Run(int milliseconds)
        {
            for (int time = 0; time < milliseconds; time += FrameMilliseconds) RunFrame();
        }

        internal static void Draw(string item) => drawing.Add(item);

        internal static void Print(string line) =>
            Output.Add(string.Format(CultureInfo.InvariantCulture, "[{0,8:0.00}s] {1}", Game.GameTime / 1000.0, line));
    }
}
