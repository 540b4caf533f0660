// Stand-in for RAGE Plugin Hook's entities: peds, vehicles, objects and blips of the flat world.
// Each converts to false when null or deleted; a deleted entity's position, health and
// invincibility throw, as an invalid handle does in the game.
using System;

namespace Rage
{
    public abstract class Entity
    {
        private static int lastHandle;
        private readonly int handle = ++lastHandle;
        private bool deleted;
        private Vector3 position;

        protected Entity(Model model, Vector3 position, float heading)
        {
            Model = model;
            Position = position;
            Heading = heading;
            World.Entities.Add(this);
        }

        public Model Model { get; }
        public virtual Vector3 Position { get => Valid(position); set => position = Valid(value); }
        public float Heading { get; set; }
        public Vector3 Velocity { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsCollisionEnabled { get; set; } = true;

        public bool Exists() => !deleted;

        protected T Valid<T>(T value) => deleted ? throw new InvalidOperationException(this + " is no longer valid.") : value;

        public static implicit operator bool(Entity entity) => entity != null && entity.Exists();

        public void Delete()
        {
            deleted = true;
            World.Entities.Remove(this);
        }

        /// <summary>Hands the entity back to the game, which may then clean it up.</summary>
        public void Dismiss() => IsPersistent = false;

        /// <summary>The offset turned by the heading: X to the right, Y ahead, Z up.</summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            double h = Heading * Math.PI / 180.0;
            float sin = (float)Math.Sin(h), cos = (float)Math.Cos(h);
            Vector3 p = Position;
            return new Vector3(p.X + offset.X * cos - offset.Y * sin, p.Y + offset.X * sin + offset.Y * cos, p.Z + offset.Z);
        }

        public override string ToString() => GetType().Name + "#" + handle + "(" + Model.Name + ")";
    }

    public class Ped : Entity
    {
        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Tasks = new TaskInvoker(this);
        }

        private int health = 200;
        private bool isInvincible;

        public int Health { get => Valid(health); set => health = Valid(value); }
        public int MaxHealth { get; set; } = 200;
        public bool IsDead => Health <= 0;
        public bool IsAlive => !IsDead;
        public bool IsInvincible { get => Valid(isInvincible); set => isInvincible = Valid(value); }
        public int Armor { get; set; }
        public bool IsRagdoll { get; set; }
        public bool BlockPermanentEvents { get; set; }
        public TaskInvoker Tasks { get; }
        public Vehicle CurrentVehicle { get; private set; }
        internal int Seat;
        internal string AnimDictionary, AnimName;
        internal uint RelationshipGroupHash;

        /// <summary>A seated ped rides with its vehicle; setting the position takes it out.</summary>
        public override Vector3 Position
        {
            get => CurrentVehicle ? CurrentVehicle.Position : base.Position;
            set { CurrentVehicle = null; base.Position = value; }
        }

        public void Resurrect() => Health = MaxHealth;

        public void WarpIntoVehicle(Vehicle vehicle, int seat)
        {
            CurrentVehicle = vehicle;
            Seat = seat;
        }

        public bool IsInAnyVehicle(bool atGetIn) => CurrentVehicle;

        public int GetBoneIndex(PedBoneId bone) => (int)bone;
    }

    public class Vehicle : Entity
    {
        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading) { }

        /// <summary>Current speed in m/s; only a driving task moves a vehicle.</summary>
        public float Speed => Vector3.Distance(Velocity, Vector3.Zero);
        public bool IsSirenOn { get; set; }
        public bool IsSirenSilent { get; set; }

        public Blip AttachBlip() => new Blip();
    }

    public class Object : Entity
    {
        public Object(Model model, Vector3 position) : base(model, position, 0f) { }
    }

    /// <summary>A map marker; it only exists until deleted.</summary>
    public class Blip
    {
        private bool deleted;

        public bool Exists() => !deleted;

        public void Delete() => deleted = true;

        public static implicit operator bool(Blip blip) => blip != null && blip.Exists();
    }
}
