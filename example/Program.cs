// The start: does LSPDFR's part for the plug-in through the stand-ins. It makes the player, loads
// every assembly in Plugins/LSPDFR as an LSPDFR plug-in, goes on duty, then runs the game's frames
// as told by the commands it reads from standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response;
using Rage;

internal static class Program
{
    /// <summary>
    /// Counts of Output lines and native calls already printed. Print and the natives command start
    /// from them, so each line is shown only once.
    /// </summary>
    private static int printed, nativesPrinted;

    private static void Main()
    {
        Ped player = GameHost.NewGame("mp_m_freemode_01", new Vector3(409f, -1013f, 29f));
        // Plug-ins are loaded before going on duty, so handlers they subscribe in Initialize
        // receive this first on-duty event.
        PluginHost.LoadPlugins("Plugins/LSPDFR");
        PluginHost.GoOnDuty(true);
        Print();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "unload")
        {
            // Splitting on null means splitting on any whitespace. With empty entries dropped, a
            // blank line gives the empty case.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (a.Length > 0 ? a[0] : "")
                {
                    case "": break;
                    // Seconds become milliseconds, and Run steps 20 ms frames until it reaches
                    // them: wait 1.5 runs 75 frames, and wait 0.01 still runs one.
                    case "wait": GameHost.Run((int)(Number(a[1]) * 1000)); break;
                    // Key names match case-insensitively, so press f5 gives Keys.F5. The key is
                    // down only during the next frame.
                    case "press": GameHost.PressKey((Keys)Enum.Parse(typeof(Keys), a[1], true)); break;
                    case "damage": GameHost.Damage(player, int.Parse(a[1])); break;
                    case "health": player.Health = int.Parse(a[1]); break;
                    case "goto": player.Position = new Vector3(Number(a[1]), Number(a[2]), Number(a[3])); break;
                    case "deadped":
                        Vector3 p = player.Position;
                        new Ped(new Model("a_m_y_business_01"), new Vector3(p.X + Number(a[1]), p.Y + Number(a[2]), p.Z), 0f).Health = 0;
                        break;
                    case "screen": GameHost.Screen.ForEach(Console.WriteLine); break;
                    case "natives":
                        // Shows only the calls since the last natives command, grouped by name in
                        // first-seen order, each with its count and its last arguments.
                        foreach (var calls in GameHost.NativeCalls.Skip(nativesPrinted).GroupBy(c => c.Name))
                            Console.WriteLine(calls.Count() + " x " + calls.Last());
                        nativesPrinted = GameHost.NativeCalls.Count;
                        break;
                    case "status":
                        Console.WriteLine($"health {player.Health}/{player.MaxHealth}, position {player.Position}, invincible {player.IsInvincible}, in a vehicle {player.IsInAnyVehicle(false)}");
                        break;
                    case "duty": PluginHost.GoOnDuty(a[1] == "on"); break;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                // A missing argument, an unparsable number or an unknown key name is reported and
                // the loop goes on. Other exceptions are not caught.
                Console.WriteLine("bad command: " + line + " (" + ex.Message + ")");
            }
            Print();
        }
        PluginHost.Unload();
        Print();
    }

    /// <summary>
    /// Uses the invariant culture, so 1.5 reads as one and a half whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Prints what the game showed or logged since the last call.</summary>
    private static void Print()
    {
        while (printed < GameHost.Output.Count) Console.WriteLine(GameHost.Output[printed++]);
    }
}
