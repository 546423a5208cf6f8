/*
 * Status contract requiring both a display string and a log string.
 */
namespace CalValLib;

public interface IStatus
{
    string ToString();
    string ToLogString();
}
