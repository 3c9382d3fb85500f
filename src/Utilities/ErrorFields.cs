/*
 * Each status entry packs three fields split on '|': a numeric code, a detail template and a
 * status message, which ResponseHelper.AppendError reads as index 0 (parsed as a long), 1 and 2.
 */
namespace Brivalin.Utilities
{
    /// <summary>
    /// The statuses the adapter answers with. Each entry is "code|detail template|status message":
    /// PopulateStatus and the response helpers fill the template's {Key} placeholders from their
    /// parameters.
    /// </summary>
    public static class ErrorFields
    {
        /// <summary>
        /// A detail template must not contain '|', or the split moves text into the wrong field;
        /// parameter values may, since placeholders are replaced only after splitting.
        /// </summary>
        public const string SUCCESS = "0|The request succeeded|Success";
        public const string NOT_IMPLEMENTED = "1|This operation is not implemented by the points bank|Not implemented";
        /// <summary>
        /// With ExternalServiceCallName=submitOrder, ErrorCode=4 and ErrorDescription=too few
        /// points, the detail reads "submitOrder processing failed with error 4: too few points"; a
        /// placeholder with no matching parameter stays in the text as written.
        /// </summary>
        public const string PROCESS_FAILURE = "2|{ExternalServiceCallName} processing failed with error {ErrorCode}: {ErrorDescription}|Process failure";
        public const string MISSING_REQUIRED_FIELD = "3|{RequiredFieldName} is required|Missing required field";
        public const string INVALID_DATA_TYPE = "4|{RequiredFieldName} has an invalid data type|Invalid data type";
        public const string INVALID_INTEGER = "5|{RequiredFieldName} must be an integer|Invalid integer";
        public const string INVALID_DECIMAL = "6|{RequiredFieldName} must be a decimal number|Invalid decimal";
        public const string TIMEOUT = "7|The banking service did not answer in time|Timeout";
        public const string SUBSYTEM_EXCEPTION = "8|The banking service call failed|Subsystem exception";
        public const string PARTICIPANT_ERROR = "9|The banking service rejected the participant|Participant error";
        public const string PAYMENT_POINTS_ERROR = "10|The participant has too few points|Payment points error";
        public const string PAYMENT_ERROR = "11|The banking service rejected the payment|Payment error";
        public const string FAILOVER_SUCCESS = "12|The request succeeded on failover|Failover success";
        public const string UNKNOWN_ERROR = "13|The banking service answered with an unknown error|Unknown error";
    }
}
