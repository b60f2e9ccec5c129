//Implements the result base class for the web service return values
namespace Fensatix.Interact.Data
{
    using Fensatix.Interact.Validation;

    /// <summary>
    /// Generic Return result class for services
    /// </summary>
    public class Results
    {
        /// <summary>
        /// Backing field for ErrorCode property
        /// </summary>
        private ErrorCode m_Code;

        /// <summary>
        /// Backing field for Details property
        /// </summary>
        private StateDetails m_details;

        /// <summary>
        /// Instantiate a new result (initialize to non-error)
        /// </summary>
        public Results()
        {
            // A new result reports success, because Success is true exactly when the stored code
            // equals ErrorCode.NoError.
            ErrorCode = ErrorCode.NoError;
            // Neither constructor fills in Details, so they stay null and callers must check for
            // null before reading them.
            Details = null;
        }

        /// <summary>
        /// Instantiate a new result setting the error result
        /// </summary>
        /// <param name="code">The result code to set</param>
        public Results(ErrorCode code)
            : this()
        {
            // The chained this() has already cleared Details and set NoError, so only the code is
            // overwritten here. Passing NoError still yields a successful result.
            ErrorCode = code;
        }

        /// <summary>
        /// Gets or sets the state details.
        /// </summary>
        /// <value>The state details.</value>
        public StateDetails Details
        {
            get
            {
                return m_details;
            }
            set
            {
                m_details = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="Results"/> is success.
        /// </summary>
        /// <value><c>true</c> if success; otherwise, <c>false</c>.</value>
        public bool Success
        {
            get 
            { 
                // Success is worked out on every read rather than stored, so it always matches the
                // code last assigned through a constructor or the ErrorCode setter.
                return m_Code == ErrorCode.NoError;
            }
        }

        /// <summary>
        /// Gets or sets the specific codes indicating if the operation was successful 
        /// or assisting in error evaluation.
        /// </summary>
        /// <value>The error code for the session.</value>
        public ErrorCode ErrorCode
        {
            get
            {
                return m_Code;
            }
            set
            {
                // The code is assigned without checks, and changing it after construction flips
                // Success at once.
                m_Code = value;
            }
        }
    }
}
