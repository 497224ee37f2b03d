/*
 * Base class for the states that wait for allies or opponents. On entry it opens the lobby and
 * draws a random wait, and once RunTime reaches it, it calls the subclass's
 * TransitionToSearchState.
 */
using System;
using Carbon.Core.StateMachine;

namespace Systems.Online.Steam.MatchMaking
{
	internal abstract class WaitingForTeamBaseState : AutomatchStateBase
	{
		private static readonly Random sRandom = new Random(DateTime.UtcNow.Second);

		private const int kMinStateTimeSec = 20;
		private const int kMaxStateTimeSec = 30;

		protected System.TimeSpan mRandomWaitTime;

		internal WaitingForTeamBaseState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();
			AutomatchLobby.JoinState = Carbon.Online.MatchMaking.LobbyJoinableState.Open;
			mRandomWaitTime = System.TimeSpan.FromMilliseconds(GenerateRandomStateTimeMS());
		}

		protected override void OnTick()
		{
			base.OnTick();
			if(RunTime >= mRandomWaitTime)
			{
				TransitionToSearchState();
			}
		}

		protected abstract void TransitionToSearchState();

		private int GenerateRandomStateTimeMS()
		{
			// Next excludes its upper bound, so the +1 lets a full 30 be drawn; a draw of 24 gives
			// 24000 ms.
			return sRandom.Next(kMinStateTimeSec, kMaxStateTimeSec + 1) * 1000;
		}
	}
}
