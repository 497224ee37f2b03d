namespace Carbon.Core.StateMachine
{
    /// <summary>
    /// A state of a state machine over shared data of type TData, as reported in transitions.
    /// </summary>
    public interface IState<TData>
    {
    }

    /// <summary>
    /// Raised after a state machine has entered a state; from is null for the initial state.
    /// </summary>
    public delegate void StateTransitionHandler<TData>(IState<TData> from, IState<TData> to);
}
