/*
 * Carries a settable text message with a raised stability event.
 */
namespace CalValLib;

public class StableEventArgs(string msg) : EventArgs
{
    public string? Msg { get; set; } = msg;
}
