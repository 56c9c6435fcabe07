namespace Seagull.Data.DataBuilder.SqlServer
{
    /// <summary>
    /// The enumeration that indicates the error, if any.
    /// </summary>
    public enum LocalDbConnectError
    {
        /// <summary>
        /// Unexpected problem occured.
        /// </summary>
        Unknown,

        /// <summary>
        /// Representative of ACTUAL_LOCALDB_HR_SUCESS, Equivalent to: SUCCEEDED(result), ACTUAL_LOCALDB_SUPPORTED.
        /// </summary>
        Success,

        /// <summary>
        /// Representative of ACTUAL_LOCALDB_HR_NO_INTERFACE, Equivalent to: result == E_NOINTERFACE, ACTUAL_LOCALDB_NOT_SUPPORTED.
        /// </summary>
        NoInterface,

        /// <summary>
        /// Representative of ACTUAL_LOCALDB_HR_CANNOT_CREATE_INSTANCE, Equivalent to: result == CLASS_E_NOAGGREGATION, ERROR_LOCALDB_NOT_INSTALLED.
        /// </summary>
        CannotCreateInstance
    }

}
