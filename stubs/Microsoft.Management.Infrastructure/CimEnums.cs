// Stand-in for MMI and the CIM server: the enumerations that the helpers and the server use, with
// the numbers that CIM gives them.
namespace Microsoft.Management.Infrastructure
{
    /// <summary>
    /// The type of a CIM value; an array type is its element type plus 16.
    /// </summary>
    public enum CimType
    {
        Unknown = 0,
        Boolean = 1,
        UInt8 = 2,
        SInt8 = 3,
        UInt16 = 4,
        SInt16 = 5,
        UInt32 = 6,
        SInt32 = 7,
        UInt64 = 8,
        SInt64 = 9,
        Real32 = 10,
        Real64 = 11,
        Char16 = 12,
        DateTime = 13,
        String = 14,
        Instance = 16
    }

    [System.Flags]
    public enum CimFlags : long
    {
        None = 0,
        Key = 4096
    }

    public enum NativeErrorCode
    {
        AccessDenied = 2,
        InvalidNamespace = 3,
        NotFound = 6,
        QueryLanguageNotSupported = 14,
        InvalidQuery = 15,
        MethodNotFound = 17
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    public enum PasswordAuthenticationMechanism
    {
        Default = 0,
        Negotiate = 2
    }

    public enum CimResponseType
    {
        None = 0,
        Yes = 1
    }

    public enum CimPromptType
    {
        None = 0,
        Critical = 1
    }
}
