/*
 * Defines the request object behind Steam operations. Each task pairs a game-facing RequestStatus,
 * exposed through IRequest, with an internal Steam state machine. Assigning SteamState runs
 * OnStateTransition on a real change, and the generic task routes that to the handler its creator
 * supplied. Tick lets a poller re-invoke that handler while a result is pending. UnimplementedTask
 * finishes with a feature-unavailable error as soon as it is executed.
 */
using System;

using Carbon.Online;

using Steamworks;

namespace Systems.Online.Steam
{
    internal abstract class SteamTask
    {
        public enum eSteamState
        {
            Inactive,
            Enqueue,
            Activate,
            PendingResult,
            ResultTimeout,
            ResultSuccess,
            ResultError,
            Complete,
            FinalizeState
        }
        private eSteamState mStatus;

        protected float mTaskTimeout;
        public float TaskTimeout => mTaskTimeout;

        public object ApplicationData; // Holder for any object the application may want to associate with the task

        public eSteamState SteamState
        {
            get { return mStatus; }
            // Assigning the current state again is ignored, so this path never passes equal from
            // and to states; only Tick does that.
            set
            {
                if(mStatus != value)
                {
                    eSteamState oldstate = mStatus;
                    mStatus = value;
                    OnStateTransition(oldstate, mStatus);
                }
            }
        }
        protected abstract void OnStateTransition(eSteamState from, eSteamState to);

        protected SteamTask()
            : base()
        { }

        /// <summary>
        /// Returns true when the task needs no further ticking.
        /// </summary>
        public abstract bool Tick();
    }

    internal class SteamTask<TGameResp> : SteamTask, IRequest<TGameResp>
    {
        private const float kDefaultTaskTimeout = 90; // Default Timeout of 90s.
        /// <summary>
        /// Receives every Steam state change, plus repeated (PendingResult, PendingResult) calls
        /// from Tick while a result is outstanding.
        /// </summary>
        protected Action<SteamTask<TGameResp>, eSteamState, eSteamState> mSteamStateHandler;

        protected TGameResp mTaskResult;
        protected RequestStatus mTaskState;
        protected IRequestError mTaskError;

        public TGameResp Result { get { return mTaskResult; } set { mTaskResult = value; } }
        /// <summary>
        /// Raises StateChanged only when the value actually changes.
        /// </summary>
        public RequestStatus Status
        {
            get { return mTaskState; }
            set
            {
                if(value != mTaskState)
                {
                    mTaskState = value;
                    if(mStatusChanged != null)
                    {
                        mStatusChanged(this, mTaskState);
                    }
                }
            }
        }

        public IRequestError Error { get { return mTaskError; } set { mTaskError = value; } }
        protected event RequestStatusChanged mStatusChanged;

        /// <summary>
        /// Implemented explicitly, so subscribers attach through IRequest; each subscriber receives
        /// the new RequestStatus.
        /// </summary>
        event RequestStatusChanged IRequest.StateChanged
        {
            add { mStatusChanged += value; }
            remove { mStatusChanged -= value; }
        }

        public SteamTask(Action<SteamTask<TGameResp>, eSteamState, eSteamState> stateHandler)
            : base()
        {
            mSteamStateHandler = stateHandler;
            mTaskState = RequestStatus.Pending;
            mTaskTimeout = kDefaultTaskTimeout;
        }

        /// <summary>
        /// Runs only from Pending: it moves the task to Executing, then to Enqueue, which calls the
        /// state handler. A second call returns false.
        /// </summary>
        public virtual bool Execute()
        {
            if(mTaskState != RequestStatus.Pending)
            {
                return false;
            }
            Status = RequestStatus.Executing;
            SteamState = eSteamState.Enqueue; // causes state change.
            return true;
        }

        /// <summary>
        /// Returns false for a task that is already cancelled or complete; otherwise it records the
        /// cancellation error and marks the task Cancelled.
        /// </summary>
        public virtual bool Terminate()
        {
            if(mTaskState == RequestStatus.Cancelled || mTaskState == RequestStatus.Complete)
            {
                return false; // cant cancel a completed or already cancelled
            }
            mTaskError = SteamError.CancelledErr;
            mTaskState = RequestStatus.Cancelled;
            return true;
        }

        protected override void OnStateTransition(eSteamState from, eSteamState to)
        {
            // A timeout keeps any error already recorded; only a task with no error gets the
            // timeout error.
            if(to == eSteamState.ResultTimeout && mTaskError == null)
            {
                mTaskError = SteamError.TimeOutErr;
            }

            if (from != to && mTaskError != null)
            {
                String debug = mTaskError.Reason.ToString();
            }

            mSteamStateHandler(this, from, to);
        }

        /// <summary>
        /// Polling entry point. Outside PendingResult the task reports itself done; inside it, the
        /// handler is called with equal from and to states, bypassing OnStateTransition.
        /// </summary>
        override public bool Tick()
        {
            if(SteamState != eSteamState.PendingResult)
            {
                return true; // Not pending, so done
            }
            mSteamStateHandler(this, SteamState, SteamState);
            return false; // Not done, so tick again later
        }

        /// <summary>
        /// k_EResultNone means no error and is ignored. Any other result keeps its numeric code,
        /// and the move to ResultError reaches the handler through OnStateTransition. If the task
        /// is already in ResultError, only the stored error is replaced.
        /// </summary>
        public void OnError(EResult errorCode)
        {
            if(errorCode == EResult.k_EResultNone)
            {
                return; // no error
            }

            mTaskError = new SteamError()
            {
                ErrorCode = (int)errorCode,
                Message = String.Format("Steam Error: {0}", errorCode, errorCode.ToString())
            };
            SteamState = eSteamState.ResultError;
        }
    }

    internal class UnimplementedTask<TGameResp> : SteamTask<TGameResp>
    {
        /// <summary>
        /// There is no state handler. Execute below never changes SteamState, and Tick returns true
        /// while the state stays Inactive, so neither path reaches the null handler.
        /// </summary>
        public UnimplementedTask() : base(null)
        {
        }

        public override bool Execute()
        {
            if(mTaskState != RequestStatus.Pending)
            {
                return false;
            }
            // Set through Status, so StateChanged subscribers learn of the cancellation
            // immediately.
            mTaskError = SteamError.FeatureUnvailableErr;
            Status = RequestStatus.Cancelled;
            return true;
        }
    }
}
