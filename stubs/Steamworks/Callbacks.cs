// Stand-in for Steamworks' Callback<T> and CallResult<T>: registrations that the stand-in's
// SteamAPI.RunCallbacks dispatches to, for the user of the thread that made them.
namespace Steamworks
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A registration for callbacks of type T, delivered in its user's SteamAPI.RunCallbacks.
	/// </summary>
	public sealed class Callback<T> : IDisposable
	{
		public delegate void DispatchDelegate(T param);

		private readonly DispatchDelegate mFunc;
		private readonly CSteamID mOwner;
		private readonly bool mGameServer;

		public Callback(DispatchDelegate func) : this(func, false)
		{
		}

		private Callback(DispatchDelegate func, bool gameServer)
		{
			mFunc = func;
			mGameServer = gameServer;
			lock (SteamStandIn.Sync)
			{
				mOwner = SteamStandIn.CurrentUser;
				SteamStandIn.Registrations.Add(this);
			}
		}

		public static Callback<T> Create(DispatchDelegate func)
		{
			return new Callback<T>(func, false);
		}

		/// <summary>
		/// A game-server registration; only a game-server pump would run it, and the client never does.
		/// </summary>
		public static Callback<T> CreateGameServer(DispatchDelegate func)
		{
			return new Callback<T>(func, true);
		}

		public void Dispose()
		{
			lock (SteamStandIn.Sync)
				SteamStandIn.Registrations.Remove(this);
		}

		/// <summary>
		/// Gives data to every client registration of the user that is alive when its turn comes.
		/// </summary>
		internal static void Dispatch(CSteamID user, T data)
		{
			var targets = new List<Callback<T>>();
			lock (SteamStandIn.Sync)
			{
				foreach (var registration in SteamStandIn.Registrations)
				{
					var callback = registration as Callback<T>;
					if (callback != null && callback.mOwner == user && !callback.mGameServer)
						targets.Add(callback);
				}
			}

			foreach (var callback in targets)
			{
				bool alive;
				lock (SteamStandIn.Sync)
					alive = SteamStandIn.Registrations.Contains(callback);

				if (alive)
					SteamStandIn.RunHandler(() => callback.mFunc(data));
			}
		}
	}

	/// <summary>
	/// A handler for the result of one asynchronous call, armed with Set.
	/// </summary>
	public sealed class CallResult<T> : IDisposable
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		private APIDispatchDelegate mFunc;
		private SteamAPICall_t mCall = SteamAPICall_t.Invalid;

		private CallResult(APIDispatchDelegate func)
		{
			mFunc = func;
		}

		public static CallResult<T> Create(APIDispatchDelegate func)
		{
			return new CallResult<T>(func);
		}

		/// <summary>
		/// Arms the handler for a call, replacing the call it waited for; func, if given, replaces the handler.
		/// </summary>
		public void Set(SteamAPICall_t call, APIDispatchDelegate func = null)
		{
			lock (SteamStandIn.Sync)
			{
				if (func != null)
					mFunc = func;

				mCall = call;
				if (!SteamStandIn.Registrations.Contains(this))
					SteamStandIn.Registrations.Add(this);
			}
		}

		public void Dispose()
		{
			lock (SteamStandIn.Sync)
			{
				mCall = SteamAPICall_t.Invalid;
				SteamStandIn.Registrations.Remove(this);
			}
		}

		/// <summary>
		/// Gives the result to the handlers armed for the call; each is disarmed before it runs.
		/// </summary>
		internal static void Dispatch(SteamAPICall_t call, T data, bool ioFailure)
		{
			var targets = new List<APIDispatchDelegate>();
			lock (SteamStandIn.Sync)
			{
				foreach (var registration in SteamStandIn.Registrations.ToArray())
				{
					var result = registration as CallResult<T>;
					if (result != null && result.mCall == call)
					{
						result.mCall = SteamAPICall_t.Invalid;
						SteamStandIn.Registrations.Remove(result);
						targets.Add(result.mFunc);
					}
				}
			}

			foreach (var func in targets)
				SteamStandIn.RunHandler(() => func(data, ioFailure));
		}
	}
}
