/*
 * Holds the result of an AlbeRo operation as a data contract: an operation ID, a status, a
 * facility-qualified error string and a description. The full constructor turns an error enum into
 * text through ErrorIdUtils.ToErrorString. The serialized form therefore holds a string such as
 * "CommonError.OperationTimedOut", which ErrorIdUtils.ToErrorId can turn back into the enum.
 */
namespace ExtensionClient
{
    using System;
    using System.Runtime.Serialization;

    using ErrorIds;

    [DataContract]
    public class AlbeRoResponse
    {
        private string _operationId;
        private AlbeRoOperationStatus _status;
        private string _errorIdStr;
        private string _errorDescription;

        /// <summary>
        /// Leaves every string null and Status at Success, the zero member of
        /// AlbeRoOperationStatus.
        /// </summary>
        public AlbeRoResponse()
        {
            return;
        }

        public AlbeRoResponse(
            string operationId,
            AlbeRoOperationStatus status,
            Enum errorId,
            string errorDescription)
        {
            _operationId = operationId;
            _status = status;
            // A null errorId makes ToErrorString throw InvalidErrorIdException, so this
            // constructor needs an error value even for a success.
            _errorIdStr = ErrorIdUtils.ToErrorString(errorId);
            _errorDescription = errorDescription;

            return;
        }

        [DataMember]
        public virtual string ID
        {
            get
            {
                return _operationId;
            }

            set
            {
                _operationId = value;
            }
        }

        [DataMember]
        public virtual AlbeRoOperationStatus Status
        {
            get
            {
                return _status;
            }

            set
            {
                _status = value;
            }
        }

        [DataMember]
        public virtual string ErrorId
        {
            get
            {
                return _errorIdStr;
            }

            set
            {
                _errorIdStr = value;
            }
        }

        [DataMember]
        public virtual string Description
        {
            get
            {
                return _errorDescription;
            }

            set
            {
                _errorDescription = value;
            }
        }

        public override string ToString()
        {
            // Example: "Timed out", Failure and CommonError.OperationTimedOut give "'Timed out';
            // Failure; error=CommonError.OperationTimedOut".
            return string.Format("'{0}'; {1}; error={2}", Description, Status, ErrorId);
        }
    }
}
