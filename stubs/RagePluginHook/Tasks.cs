// Stand-in for RAGE Plugin Hook's ped tasks: a task moves its ped (or the ped's vehicle) a little on
// every frame, in straight lines over the flat world, until it is done or cleared.
using System;

namespace Rage
{
    public class TaskInvoker
    {
        /// <summary>Walking pace of the peds, in m/s.</summary>
        internal const float WalkSpeed = 2f;

        private readonly Ped ped;

        /// <summary>One frame of the running task, given the frame's seconds; false once it is done.</summary>
        internal Func<float, bool> Step;

        internal TaskInvoker(Ped ped)
        {
            this.ped = ped;
        }

        public TaskStatus CurrentTaskStatus => Step != null ? TaskStatus.InProgress : TaskStatus.NoTask;

        /// <summary>Drives the ped's vehicle straight toward the point and stops about 10 m short.</summary>
        public void DriveToPosition(Vector3 position, float speed, VehicleDrivingFlags flags)
        {
            Step = seconds => ped.CurrentVehicle && World.MoveToward(ped.CurrentVehicle, position, speed, seconds, 10f);
        }

        /// <summary>Drives the ped's vehicle on along its heading.</summary>
        public void CruiseWithVehicle(Vehicle vehicle, float speed, VehicleDrivingFlags flags)
        {
            Step = seconds =>
            {
                Vehicle v = ped.CurrentVehicle;
                if (!v) return false;
                World.MoveToward(v, v.GetOffsetPosition(new Vector3(0f, 100f, 0f)), speed, seconds, 0f);
                return true;
            };
        }

        /// <summary>Puts the ped beside its vehicle, on the side of its seat.</summary>
        public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags)
        {
            Step = null;
            if (ped.CurrentVehicle) ped.Position = ped.CurrentVehicle.GetOffsetPosition(new Vector3(ped.Seat == -1 ? -1.5f : 1.5f, 0f, 0f));
        }

        /// <summary>Walks the ped to the vehicle and seats it.</summary>
        public void EnterVehicle(Vehicle vehicle, int seat)
        {
            Step = seconds =>
            {
                if (!vehicle) return false;
                if (World.MoveToward(ped, vehicle.Position, WalkSpeed, seconds, 2f)) return true;
                ped.WarpIntoVehicle(vehicle, seat);
                return false;
            };
        }

        /// <summary>Walks the ped until it is within the distance of the entity, following it.</summary>
        internal void GoTo(Entity target, float distance)
        {
            Step = seconds => target && World.MoveToward(ped, target.Position, WalkSpeed, seconds, distance);
        }

        internal void GoTo(Vector3 point)
        {
            Step = seconds => World.MoveToward(ped, point, WalkSpeed, seconds, 0f);
        }

        public void Clear()
        {
            Step = null;
            ped.AnimDictionary = ped.AnimName = null;
        }

        /// <summary>Ends the task at once, also taking the ped out of its vehicle.</summary>
        public void ClearImmediately()
        {
            Clear();
            if (ped.CurrentVehicle) ped.Position = ped.Position;
        }
    }
}
