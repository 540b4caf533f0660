// Stand-in for RAGE Plugin Hook's value types and enums, with the members the plug-in uses.
using System;

namespace Rage
{
    public struct Vector3 : IEquatable<Vector3>
    {
        private static readonly Random random = new Random();

        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public float DistanceTo(Vector3 other) => Distance(this, other);

        /// <summary>A random point at that distance, at the same height.</summary>
        public Vector3 Around(float distance)
        {
            double angle = random.NextDouble() * 2 * Math.PI;
            return new Vector3(X + distance * (float)Math.Cos(angle), Y + distance * (float)Math.Sin(angle), Z);
        }

        /// <summary>GTA's heading of the direction: degrees, 0 toward +Y, counter-clockwise.</summary>
        public float ToHeading()
        {
            double heading = Math.Atan2(-X, Y) * 180.0 / Math.PI;
            return (float)(heading < 0 ? heading + 360.0 : heading);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({X:0.##}, {Y:0.##}, {Z:0.##})");
    }

    public struct Model
    {
        public Model(string name)
        {
            Name = name;
            IsLoaded = false;
        }

        public string Name { get; }
        public uint Hash => Game.GetHashKey(Name);
        public bool IsValid => !string.IsNullOrEmpty(Name);
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Any non-empty name counts as loaded at once, and LoadAndWait returns without a frame
        /// passing. The game loads models over time and never loads a name that isn't a model.
        /// </summary>
        public void Load() => IsLoaded = IsValid;

        public void LoadAndWait() => Load();
    }

    public enum PedBoneId
    {
        RightHand = 57005,
    }

    public enum TaskStatus
    {
        NoTask,
        InProgress,
    }

    public enum LeaveVehicleFlags
    {
        None = 0,
    }

    [Flags]
    public enum VehicleDrivingFlags
    {
        None = 0,
        DriveAroundVehicles = 2,
        YieldToCrossingPedestrians = 4,
        DriveAroundPeds = 16,
        DriveAroundObjects = 32,
        AllowWrongWay = 512,
        AllowMedianCrossing = 262144,
    }
}
