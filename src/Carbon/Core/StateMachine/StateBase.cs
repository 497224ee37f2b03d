using System;

namespace Carbon.Core.StateMachine
{
    /// <summary>
    /// Base of a state: the machine binds it before OnEnter, then ticks it until it is exited.
    /// </summary>
    public abstract class StateBase<TData> : IState<TData>
    {
        private TData mCommonData;
        private Action<StateBase<TData>> mRequestTransition;
        private long mEnterTimestamp;

        protected StateBase()
        {
        }

        /// <summary>
        /// The data shared by every state of the machine.
        /// </summary>
        protected TData CommonData
        {
            get { return mCommonData; }
        }

        /// <summary>
        /// Time since this state's OnEnter began.
        /// </summary>
        protected TimeSpan RunTime
        {
            get { return System.Diagnostics.Stopwatch.GetElapsedTime(mEnterTimestamp); }
        }

        protected virtual void OnEnter()
        {
        }

        protected virtual void OnTick()
        {
        }

        protected virtual void OnExit()
        {
        }

        /// <summary>
        /// Asks the machine to move to nextState at its next Tick; until then the first request
        /// stands and later ones are dropped. Ignored once this state has exited.
        /// </summary>
        protected void TransitionTo(StateBase<TData> nextState)
        {
            mRequestTransition?.Invoke(nextState);
        }

        internal void Enter(TData commonData, Action<StateBase<TData>> requestTransition)
        {
            mCommonData = commonData;
            mRequestTransition = requestTransition;
            mEnterTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            OnEnter();
        }

        internal void Tick()
        {
            OnTick();
        }

        /// <summary>
        /// After OnExit the state can no longer request transitions of the machine.
        /// </summary>
        internal void Exit()
        {
            OnExit();
            mRequestTransition = null;
        }
    }
}
