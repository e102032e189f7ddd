/*
 * STAND-IN for the host framework's Fendavel.MSystemHlp.OS namespace: the Win32 codes that the IP
 * Helper imports answer.
 */
namespace Fendavel.MSystemHlp.OS
{
    public enum SystemErrorCodes
    {
        ERROR_SUCCESS = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_NO_DATA = 232,
        ERROR_NOT_FOUND = 1168
    }
}
