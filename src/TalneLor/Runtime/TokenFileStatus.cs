/*
 * Token file status codes with fixed integer values.
 */
namespace TalneLor.Runtime;

public enum TokenFileStatus
{
    /// <summary>
    /// Zero, so default-initialized statuses read as Present.
    /// </summary>
    Present = 0,
    MissingFile = 1,
    MissingToken = 2,
    InvalidJson = 3,
    Unreadable = 4,
    TooLarge = 5,
}
