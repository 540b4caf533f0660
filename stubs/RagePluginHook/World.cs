// Stand-in for RAGE Plugin Hook's World: a flat, empty world with its ground at height 0, holding
// only the entities that the plug-in or the host makes. The whole of it counts as street.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rage
{
    public static class World
    {
        internal static readonly List<Entity> Entities = new List<Entity>();

        public static Ped[] GetAllPeds() => Entities.OfType<Ped>().ToArray();

        public static Vector3 GetNextPositionOnStreet(Vector3 position) => position;

        public static string GetStreetName(Vector3 position) =>
            "Street " + Math.Round(position.X) + " " + Math.Round(position.Y);

        /// <summary>Moves the entity one frame toward the point; false once it is within the stop distance.</summary>
        internal static bool MoveToward(Entity entity, Vector3 point, float speed, float seconds, float stopDistance)
        {
            Vector3 to = new Vector3(point.X - entity.Position.X, point.Y - entity.Position.Y, 0f);
            float distance = Vector3.Distance(to, Vector3.Zero);
            if (distance <= stopDistance + 0.01f) return false;
            float step = Math.Min(speed * seconds, distance - stopDistance) / distance;
            entity.Position = new Vector3(entity.Position.X + to.X * step, entity.Position.Y + to.Y * step, entity.Position.Z);
            entity.Heading = to.ToHeading();
            entity.Velocity = new Vector3(to.X / distance * speed, to.Y / distance * speed, 0f);
            return true;
        }

        /// <summary>One frame of movement: vehicles stand still unless a driving task moves them.</summary>
        internal static void Tick(float seconds)
        {
            foreach (Entity entity in Entities.ToArray())
            {
                entity.Velocity = Vector3.Zero;
            }
            foreach (Ped ped in GetAllPeds())
            {
                if (ped.Tasks.Step != null && !ped.Tasks.Step(seconds)) ped.Tasks.Step = null;
            }
        }
    }
}
