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
        /// <summary>
        /// Returns the NTSTATUS.H name for a status code, or null when the code has no case below.
        /// </summary>
        internal static string GetErrorString(uint error)
        {
            switch (error)
            {
                case 0x00000000:
                    return "STATUS_SUCCESS";
                case 0x00000102:
                    return "STATUS_TIMEOUT";
                case 0x00000103:
                    return "STATUS_PENDING";
                case 0x80000001:
                    return "STATUS_GUARD_PAGE_VIOLATION";
                case 0x80000002:
                    return "STATUS_DATATYPE_MISALIGNMENT";
                case 0x80000003:
                    return "STATUS_BREAKPOINT";
                case 0x80000004:
                    return "STATUS_SINGLE_STEP";
                case 0x80000005:
                    return "STATUS_BUFFER_OVERFLOW";
                case 0xC0000001:
                    return "STATUS_UNSUCCESSFUL";
                case 0xC0000002:
                    return "STATUS_NOT_IMPLEMENTED";
                case 0xC0000005:
                    return "STATUS_ACCESS_VIOLATION";
                case 0xC0000006:
                    return "STATUS_IN_PAGE_ERROR";
                case 0xC0000008:
                    return "STATUS_INVALID_HANDLE";
                case 0xC000000D:
                    return "STATUS_INVALID_PARAMETER";
                case 0xC000000E:
                    return "STATUS_NO_SUCH_DEVICE";
                case 0xC000000F:
                    return "STATUS_NO_SUCH_FILE";
                case 0xC0000010:
                    return "STATUS_INVALID_DEVICE_REQUEST";
                case 0xC0000017:
                    return "STATUS_NO_MEMORY";
                case 0xC000001D:
                    return "STATUS_ILLEGAL_INSTRUCTION";
                case 0xC0000022:
                    return "STATUS_ACCESS_DENIED";
                case 0xC0000023:
                    return "STATUS_BUFFER_TOO_SMALL";
                case 0xC0000025:
                    return "STATUS_NONCONTINUABLE_EXCEPTION";
                case 0xC0000026:
                    return "STATUS_INVALID_DISPOSITION";
                case 0xC0000034:
                    return "STATUS_OBJECT_NAME_NOT_FOUND";
                case 0xC000008C:
                    return "STATUS_ARRAY_BOUNDS_EXCEEDED";
                case 0xC000008D:
                    return "STATUS_FLOAT_DENORMAL_OPERAND";
                case 0xC000008E:
                    return "STATUS_FLOAT_DIVIDE_BY_ZERO";
                case 0xC000008F:
                    return "STATUS_FLOAT_INEXACT_RESULT";
                case 0xC0000090:
                    return "STATUS_FLOAT_INVALID_OPERATION";
                case 0xC0000091:
                    return "STATUS_FLOAT_OVERFLOW";
                case 0xC0000092:
                    return "STATUS_FLOAT_STACK_CHECK";
                case 0xC0000093:
                    return "STATUS_FLOAT_UNDERFLOW";
                case 0xC0000094:
                    return "STATUS_INTEGER_DIVIDE_BY_ZERO";
                case 0xC0000095:
                    return "STATUS_INTEGER_OVERFLOW";
                case 0xC0000096:
                    return "STATUS_PRIVILEGED_INSTRUCTION";
                case 0xC0000098:
                    return "STATUS_FILE_INVALID";
                case 0xC000009A:
                    return "STATUS_INSUFFICIENT_RESOURCES";
                case 0xC000009C:
                    return "STATUS_DEVICE_DATA_ERROR";
                case 0xC00000BB:
                    return "STATUS_NOT_SUPPORTED";
                case 0xC00000E9:
                    return "STATUS_UNEXPECTED_IO_ERROR";
                case 0xC00000FD:
                    return "STATUS_STACK_OVERFLOW";
                case 0xC0000102:
                    return "STATUS_FILE_CORRUPT_ERROR";
                case 0xC0000135:
                    return "STATUS_DLL_NOT_FOUND";
                case 0xC0000138:
                    return "STATUS_ORDINAL_NOT_FOUND";
                case 0xC0000139:
                    return "STATUS_ENTRYPOINT_NOT_FOUND";
                case 0xC000013A:
                    return "STATUS_CONTROL_C_EXIT";
                case 0xC0000142:
                    return "STATUS_DLL_INIT_FAILED";
                case 0xC000014C:
                    return "STATUS_REGISTRY_CORRUPT";
                case 0xC0000185:
                    return "STATUS_IO_DEVICE_ERROR";
                case 0xC0000194:
                    return "STATUS_POSSIBLE_DEADLOCK";
                case 0xC0000218:
                    return "STATUS_CANNOT_LOAD_REGISTRY_FILE";
                case 0xC000021A:
                    return "STATUS_SYSTEM_PROCESS_TERMINATED";
                case 0xC0000221:
                    return "STATUS_IMAGE_CHECKSUM_MISMATCH";
                case 0xC00002B4:
                    return "STATUS_FLOAT_MULTIPLE_FAULTS";
                case 0xC00002B5:
                    return "STATUS_FLOAT_MULTIPLE_TRAPS";
                case 0xC00002C5:
                    return "STATUS_DATATYPE_MISALIGNMENT_ERROR";
                case 0xC0000374:
                    return "STATUS_HEAP_CORRUPTION";
                case 0xC0000409:
                    return "STATUS_STACK_BUFFER_OVERRUN";
                case 0xC0000417:
                    return "STATUS_INVALID_CRUNTIME_PARAMETER";
                case 0xC000041D:
                    return "STATUS_FATAL_USER_CALLBACK_EXCEPTION";
                case 0xC0000420:
                    return "STATUS_ASSERTION_FAILURE";
                case 0xC0000428:
                    return "STATUS_INVALID_IMAGE_HASH";
                case 0xC0000602:
                    return "STATUS_FAIL_FAST_EXCEPTION";
                default:
                    return null;
            }
        }
    }
}
