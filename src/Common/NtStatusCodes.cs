using System.Diagnostics.CodeAnalysis;

namespace Torritix.Genoa.Agent.Plugin.EventLog.Common
{
    /// <summary>
    /// Represents the status of an NT (New Technology) operation, providing detailed status codes and messages for various system and I/O operations.
    /// </summary>
    /// <remarks>This class encapsulates the status codes commonly used in Windows NT-based systems, including
    /// those related to I/O, system management, and process/thread  operations. It corresponds to the values defined in
    /// the <c>NTSTATUS.H</c> header file, which is part of the Windows Driver Kit (WDK).</remarks>
    [ExcludeFromCodeCoverage]
    public partial class NtStatusCodes
    {
    }
}
