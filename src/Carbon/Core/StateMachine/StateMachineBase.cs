using System;

namespace Carbon.Core.StateMachine
{
    /// <summary>
    /// A state machine over shared data. Transitions that states request are applied at the start
    /// of the next Tick: old state's OnExit, new state's OnEnter, then OnPostStateTransition.
    /// </summary>
    public abstract class StateMachineBase<TMachine, TData> where TMachine : StateMachineBase<TMachine, TData>
    {
        /// <summary>
        /// 0: no logging; above 0 every transition is written to standard error.
        /// </summary>
        public const int kDefaultDebugLogLevel = 0;

        private readonly TData mData;
        private readonly int mDebugLogLevel;
        private StateBase<TData> mCurrentState;
        private StateBase<TData> mPendingState;
        private bool mRunning;

        public event StateTransitionHandler<TData> OnPostStateTransition;

        protected StateMachineBase(TData data, int debugLogLevel)
        {
            mData = data;
            mDebugLogLevel = debugLogLevel;
        }

        public IState<TData> CurrentState
        {
            get { return mCurrentState; }
        }

        /// <summary>
        /// Enters initialState and raises OnPostStateTransition(null, initialState).
        /// </summary>
        public void StartFSM(StateBase<TData> initialState)
        {
            mRunning = true;
            mPendingState = null;
            mCurrentState = null;
            EnterState(initialState);
        }

        /// <summary>
        /// Applies a pending transition, then ticks the current state. Does nothing once stopped.
        /// </summary>
        public void Tick()
        {
            if (!mRunning)
            {
                return;
            }

            if (mPendingState != null)
            {
                StateBase<TData> next = mPendingState;
                mPendingState = null;
                mCurrentState.Exit();
                EnterState(next);
            }

            if (mRunning)
            {
                mCurrentState.Tick();
            }
        }

        /// <summary>
        /// Exits the current state and stops ticking; a pending transition is dropped.
        /// </summary>
        public void StopFSM()
        {
            if (!mRunning)
            {
                return;
            }

            mRunning = false;
            mPendingState = null;
            mCurrentState.Exit();
        }

        private void EnterState(StateBase<TData> next)
        {
            StateBase<TData> previous = mCurrentState;
            mCurrentState = next;
            next.Enter(mData, RequestTransition);

            if (mDebugLogLevel > 0)
            {
                Console.Error.WriteLine("[{0}] {1} -> {2}", GetType().Name, previous?.GetType().Name ?? "(none)", next.GetType().Name);
            }

            OnPostStateTransition?.Invoke(previous, next);
        }

        private void RequestTransition(StateBase<TData> next)
        {
            if (mRunning && mPendingState == null)
            {
                mPendingState = next;
            }
        }
    }
}
