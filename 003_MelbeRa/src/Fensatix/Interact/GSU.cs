using System;

namespace Fensatix.Interact
{
    namespace Validation
    {
        /// <summary>
        /// EventArgs class for a status change
        /// </summary>
        public class StatusEventArgs : EventArgs
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public StatusEventArgs() : this(new StatusState(), Phase.Start, Data.ErrorCode.NoError) { }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="state">The state of the system</param>
            public StatusEventArgs(StatusState state) : this(state, Phase.Start, Data.ErrorCode.NoError) { }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="pState">A state</param>
            public StatusEventArgs(State pState) : this() { State.State = pState; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="state">The state of the system</param>
            /// <param name="phase">The current phase</param>
            public StatusEventArgs(StatusState state, Phase phase) : this(state, phase, Data.ErrorCode.NoError) { }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="state">The state of the system</param>
            /// <param name="errorCode">The error (if any) encountered</param>
            public StatusEventArgs(StatusState state, Data.ErrorCode errorCode) : this(state, Phase.Start, errorCode) { }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="state">The state of the system</param>
            /// <param name="phase">The current phase</param>
            /// <param name="errorCode">The error (if any) encountered</param>
            public StatusEventArgs(StatusState state, Phase phase, Data.ErrorCode errorCode)
            {
                // Every constructor ends here. state.Error is overwritten with errorCode, so even
                // StatusEventArgs(state) resets an existing error on state to NoError. A null
                // state throws on that assignment.
                State = state;
                Phase = phase;
                State.Error = errorCode;
            }

            /// <summary>
            /// The current state of the system
            /// </summary>
            public StatusState State { get; set; }

            /// <summary>
            /// The phase that the state is currently in
            /// </summary>
            public Phase Phase { get; set; }

            /// <summary>
            /// Error that occured
            /// </summary>
            public Data.ErrorCode Error
            {
                get
                {
                    // Error lives on State, not on the args. Replacing State changes what Error
                    // returns, and setting Error changes a StatusState the caller may share.
                    return State.Error;
                }
                set
                {
                    State.Error = value;
                }
            }
        }


        /// <summary>
        /// Class representing the state of the system
        /// </summary>
        public class StatusState
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public StatusState() : this(State.Login) { }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="state">The desired state</param>
            public StatusState(State state)
            {
                // Error always starts as NoError and Details as null. The parameterless
                // constructor uses State.Login.
                State = state;
                Error = Data.ErrorCode.NoError;
                Details = null;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="state">The desired state</param>
            /// <param name="details">The details of the state</param>
            public StatusState(State state, StateDetails details) : this(state)
            {
                // Set after the chained constructor has set Details to null.
                Details = details;
            }

            /// <summary>
            /// Error code associated with current state
            /// </summary>
            public Data.ErrorCode Error { get; set; }

            /// <summary>
            /// System state
            /// </summary>
            public virtual State State { get; set; }

            /// <summary>
            /// State details
            /// </summary>
            public StateDetails Details { get; set; }
        }


        /// <summary>
        /// Class representing the details of a state
        /// </summary>
        public class StateDetails
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public StateDetails() : this(StatusDetailType.Unknown, null) { }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="type">The type of the details</param>
            /// <param name="theDetails">The details object</param>
            public StateDetails(StatusDetailType type, object theDetails)
            {
                // The parameterless constructor gives Unknown with null Data, so readers must
                // allow for no payload.
                Type = type;
                Data = theDetails;
            }

            /// <summary>
            /// The assoctiated theDetails
            /// </summary>
            public object Data { get; set; }

            /// <summary>
            /// The type of the details
            /// </summary>
            public StatusDetailType Type { get; set; }
        }
    }
}
