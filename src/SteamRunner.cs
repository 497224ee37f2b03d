/*
 * Runs Steam requests as queued tasks. EnqueueTask adds to a locked request queue and starts
 * Steam. UpdateNetwork activates at most one queued task per call while fewer than ten are active,
 * pumps Steam callbacks, then ticks every active task. A task whose timer has passed its
 * TaskTimeout is marked ResultTimeout before its tick, and a tick returning true moves it to the
 * locked result queue marked Complete. Update drains that queue in one batch, marking each task
 * FinalizeState.
 */
namespace Systems.Online.Steam
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Carbon.Core;
	using Steamworks;
	using UnityEngine;
	using Steam.UGC;

	internal class SteamRunner
	{
		/// <summary>
		/// Cap on concurrently active tasks; further requests wait in mRequestList, and with 10
		/// active none are dequeued.
		/// </summary>
		const int kMaxActiveTasks = 10;
		private readonly Queue<SteamTask> mRequestList = new Queue<SteamTask>();
		private readonly Queue<SteamTask> mResultList = new Queue<SteamTask>();
		private bool mIsInitialized = false;
		/// <summary>
		/// Active tasks paired with the stopwatch started at activation; only InternalUpdate
		/// touches this list, and it does so without a lock.
		/// </summary>
		private readonly List<KeyValuePair<SteamTask, Stopwatch>> mActiveTasks = new List<KeyValuePair<SteamTask, Stopwatch>>(kMaxActiveTasks);

		public ConfigSettings Config { get; private set; }
		public bool IsAlive { get; private set; } = false;

		public SteamRunner(ConfigSettings config)
		{
			this.Config = config;
			this.IsAlive = false;
			this.mIsInitialized = false;
		}

		public void Start()
		{
			if (this.IsAlive)
				return;

			// IsAlive follows the Init result, so a failed init leaves the runner stopped and the
			// next Start retries.
			this.IsAlive = this.InternalStartup();
		}

		public void Stop()
		{
			if (!this.IsAlive)
				return;

			this.InternalShutdown();
		}

		public void Update()
		{
			this.RunPendingResults();
		}

		public void UpdateNetwork()
		{
			this.InternalUpdate();
		}

		#region Steam stuff

		public bool IsOnline()
		{
			// True only after a successful init and while the Steam user is logged on.
			return (this.mIsInitialized && SteamUser.BLoggedOn());
		}

		#endregion

		#region Steam Task Queue

		private bool InternalStartup()
		{
			// Init runs once per start; Stop clears mIsInitialized, so a restart runs SteamAPI.Init
			// again.
			if (!this.mIsInitialized)
				this.mIsInitialized = SteamAPI.Init();

			return this.mIsInitialized;
		}

		private void InternalShutdown()
		{
			if (this.mIsInitialized)
				SteamAPI.Shutdown();

			this.mIsInitialized = false;
			this.IsAlive = false;
		}

		private void InternalUpdate()
		{
            if (this.mActiveTasks.Count < kMaxActiveTasks && this.mRequestList.Count > 0)
            {
                SteamTask Task;

                lock (this.mRequestList)
                    Task = this.mRequestList.Dequeue();

                Stopwatch Timer = new Stopwatch();
                this.mActiveTasks.Add(new KeyValuePair<SteamTask, Stopwatch>(Task, Timer));
                Timer.Restart();
                Task.SteamState = SteamTask.eSteamState.Activate;
            }

            SteamAPI.RunCallbacks();

			// Walks backwards so that removing a finished task does not skip the one after it.
			for (var Idx = this.mActiveTasks.Count - 1; Idx >= 0; Idx--)
			{
				var Task = this.mActiveTasks[Idx];
				// The timeout state is set before Tick, so that same tick already runs with
				// ResultTimeout.
				if (Task.Value.Elapsed >= Task.Key.TaskTimeout)
				{
					Task.Key.SteamState = SteamTask.eSteamState.ResultTimeout;
				}

				if (Task.Key.Tick())
				{
					this.mActiveTasks.Remove(Task);
					this.FinishTask(Task.Key);
				}
			}
		}

		public void EnqueueTask(SteamTask task)
		{
			lock (this.mRequestList)
				this.mRequestList.Enqueue(task);

			// Enqueuing also starts Steam; this does nothing when the runner is already alive.
			this.Start();
		}

		private void FinishTask(SteamTask task)
		{
			task.SteamState = SteamTask.eSteamState.Complete;

			lock (this.mResultList)
			{
				this.mResultList.Enqueue(task);
			}
		}

		private void RunPendingResults()
		{
			List<SteamTask> Pending = null;
			// Copies and clears under the lock so the state changes below run outside it.
			lock (this.mResultList)
			{
				if (this.mResultList.Count > 0)
				{
					Pending = new List<SteamTask>(this.mResultList.Count);
					Pending.AddRange(this.mResultList);
					this.mResultList.Clear();
				}
			}

			if (Pending != null)
				foreach (var Result in Pending)
				{
					Result.SteamState = SteamTask.eSteamState.FinalizeState;
				}
		}

		#endregion
	}
}
