using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

using Example;

using Steamworks;

namespace Tests
{
    /// <summary>
    /// One player: its own thread, logged in as its stand-in user, with its own host that is
    /// pumped every frame. Work is handed to the thread and waited for.
    /// </summary>
    public sealed class Player : IDisposable
    {
        private readonly BlockingCollection<Action> mWork = new BlockingCollection<Action>();
        private readonly Thread mThread;
        private volatile bool mRunning = true;
        public Host Host { get; private set; }

        public Player(CSteamID user, int rating = 1200)
        {
            mThread = new Thread(() =>
            {
                SteamStandIn.LogInAs(user);
                Host = new Host(rating);
                while (mRunning)
                {
                    Action work;
                    while (mWork.TryTake(out work))
                        work();
                    Host.Frame();
                    Thread.Sleep(5);
                }
                Host.Provider.Shutdown();
            });
            mThread.IsBackground = true;
            mThread.Start();
            Do(h => { });
        }

        /// <summary>
        /// Runs f on the player's thread between two frames and returns its result.
        /// </summary>
        public T Do<T>(Func<Host, T> f)
        {
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                mWork.Add(() =>
                {
                    try { result = f(Host); }
                    catch (Exception e) { error = e; }
                    done.Set();
                });
                while (Host == null && mThread.IsAlive) Thread.Sleep(1);
                done.Wait();
            }
            if (error != null)
                throw new Exception("player work failed", error);
            return result;
        }

        public void Do(Action<Host> a)
        {
            Do(h => { a(h); return 0; });
        }

        /// <summary>
        /// Waits, frame after frame, until the condition holds on the player's thread.
        /// </summary>
        public bool WaitUntil(Func<Host, bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!Do(condition))
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            mRunning = false;
            mThread.Join(5000);
        }
    }
}
