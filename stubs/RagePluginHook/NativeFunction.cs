// Stand-in for RAGE Plugin Hook's NativeFunction: takes any native by name and records the call for
// the host. It answers the natives the plug-in reads, acts on its walking tasks and animations, and
// turns its text and rectangle natives into the frame's screen; any other native is only recorded.
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

namespace Rage.Native
{
    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeInvoker();

        private sealed class NativeInvoker : DynamicObject
        {
            private readonly HashSet<string> requested = new HashSet<string>();
            private string text;

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = null;
                GameHost.NativeCalls.Add(new NativeCall(binder.Name, (object[])args.Clone()));
                Ped ped = args.Length > 0 ? args[0] as Ped : null;
                switch (binder.Name)
                {
                    case "REQUEST_ANIM_DICT":
                    case "REQUEST_ANIM_SET":
                        requested.Add((string)args[0]);
                        break;
                    // A dictionary counts as loaded as soon as it has been requested, with none of
                    // the frames of waiting the game may need.
                    case "HAS_ANIM_DICT_LOADED":
                    case "HAS_ANIM_SET_LOADED":
                        result = requested.Contains((string)args[0]);
                        break;
                    case "TASK_PLAY_ANIM":
                        ped.AnimDictionary = (string)args[1];
                        ped.AnimName = (string)args[2];
                        break;
                    // An animation here plays until the ped's tasks are cleared; it never ends on
                    // its own as a game animation may.
                    case "IS_ENTITY_PLAYING_ANIM":
                        result = ped.AnimDictionary == (string)args[1] && ped.AnimName == (string)args[2];
                        break;
                    case "SET_PED_RELATIONSHIP_GROUP_HASH":
                        ped.RelationshipGroupHash = (uint)args[1];
                        break;
                    case "GET_PED_RELATIONSHIP_GROUP_HASH":
                        result = ped.RelationshipGroupHash;
                        break;
                    case "GET_GROUND_Z_FOR_3D_COORD":
                        // Answers ground height 0 for any point, where the game gives the
                        // terrain's height.
                        args[3] = 0f;
                        result = true;
                        break;
                    case "TASK_GO_TO_ENTITY":
                        ped.Tasks.GoTo((Entity)args[1], (float)args[3]);
                        break;
                    case "TASK_GO_TO_COORD_ANY_MEANS":
                        ped.Tasks.GoTo(new Vector3((float)args[1], (float)args[2], (float)args[3]));
                        break;
                    case "BEGIN_TEXT_COMMAND_DISPLAY_TEXT":
                    case "BEGIN_TEXT_COMMAND_PRINT":
                        text = "";
                        break;
                    case "ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME":
                        text += (string)args[0];
                        break;
                    case "END_TEXT_COMMAND_DISPLAY_TEXT":
                        GameHost.Draw(string.Format(CultureInfo.InvariantCulture, "text at {0:0.00},{1:0.00}: {2}", args[0], args[1], text));
                        break;
                    case "END_TEXT_COMMAND_PRINT":
                        Game.DisplaySubtitle(text, (int)args[0]);
                        break;
                    case "DRAW_RECT":
                        GameHost.Draw(string.Format(CultureInfo.InvariantCulture, "rect at {0:0.00},{1:0.00} size {2:0.00}x{3:0.00} rgba {4},{5},{6},{7}", args));
                        break;
                }
                return true;
            }
        }
    }

    /// <summary>One call of a native, as the host reads it.</summary>
    public sealed class NativeCall
    {
        public NativeCall(string name, object[] arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; }
        public object[] Arguments { get; }

        public override string ToString() => Name + "(" + string.Join(", ", Arguments) + ")";
    }
}
