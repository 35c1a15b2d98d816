namespace ElsaRix.Logger;

/// <summary>
/// Defines the severity of the log message
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// General debug messages.
    /// </summary>
    Debug,

    /// <summary>
    /// Provide a tracking log message
    /// <para>
    ///  These messages can be used to help trace or track the flow of the program.
    /// </para>
    /// </summary>
    Info,

    /// <summary>
    /// Applicable to operations that completed successfully.
    /// <para>
    /// Definition - The log represents the successful completion of an operation.
    /// </para>
    /// <para>
    /// Examples - A 200 (OK) response code, a password that is successfully changed, a login that succeeds.
    /// </para>
    /// </summary>
    Success,

    /// <summary>
    /// Warning messages.
    /// </summary>
    Warning,

    /// <summary>
    /// Error messages. These are exceptions that the app may be able to recover from.
    /// <para>
    /// Definition - A log entry representing an error condition that should be addressed early to avoid a failure in the software.
    /// </para>
    /// <para>
    /// Examples - A 404 (File Not Found) or 400 (Bad Request) response code, a validation error.
    /// </para>
    /// </summary>
    Error,

    /// <summary>
    /// Audit logs. These are used for logging audit events.
    /// <para>
    ///  Definition - Audit logs track a system's operational events, so they can be analyzed later.
    ///  Auditing allows you to trace events that have occurred within a software system.
    /// </para>
    /// </summary>
    Audit
}
