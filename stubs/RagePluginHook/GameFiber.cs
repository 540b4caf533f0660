// Stand-in for RAGE Plugin Hook's GameFiber: each fiber runs on a thread of its own, but only one
// runs at a time, from the frame loop of GameHost, until it yields, sleeps or ends.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Rage
{
    public sealed class GameFiber
    {
        internal static readonly List<GameFiber> All = new List<GameFiber>();
        [ThreadStatic] private static GameFiber current;

        private readonly SemaphoreSlim resume = new SemaphoreSlim(0);
        private readonly SemaphoreSlim handBack = new SemaphoreSlim(0);
        private bool abortRequested;
        internal uint WakeTime;

        private GameFiber(ThreadStart method)
        {
            var thread = new Thread(() =>
            {
                current = this;
                resume.Wait();
                try
                {
                    if (!abortRequested) method();
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("Unhandled exception in a GameFiber: " + ex);
                }
                finally
                {
                    IsAlive = false;
                    handBack.Release();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public bool IsAlive { get; private set; } = true;

        /// <summary>Runs the method on a new fiber, from the next turn of the frame loop.</summary>
        public static GameFiber StartNew(ThreadStart method)
        {
            var fiber = new GameFiber(method);
            All.Add(fiber);
            return fiber;
        }

        /// <summary>Hands back the rest of this frame; the fiber goes on in the next one.</summary>
        public static void Yield() => Sleep(0);

        /// <summary>Goes on in the first frame at or after the given number of milliseconds.</summary>
        public static void Sleep(int milliseconds)
        {
            GameFiber fiber = current;
            fiber.WakeTime = Game.GameTime + (uint)Math.Max(milliseconds, 1);
            fiber.handBack.Release();
            fiber.resume.Wait();
            if (fiber.abortRequested) Thread.CurrentThread.Abort();
        }

        /// <summary>Ends the fiber with a ThreadAbortException thrown where it waits, as RPH does.</summary>
        public void Abort()
        {
            if (!IsAlive) return;
            abortRequested = true;
            if (current == this) Thread.CurrentThread.Abort();
            Run();
        }

        /// <summary>Lets the fiber run until it yields, sleeps or ends.</summary>
        internal void Run()
        {
            resume.Release();
            handBack.Wait();
        }
    }
}
