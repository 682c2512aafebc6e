/*
 * Declares six named states, with explicit integer values zero through five.
 */
namespace Solrevik.Core;

public enum NbState
{
    /// <summary>
    /// Missing is zero, so it is the default value of any unassigned NbState.
    /// </summary>
    Missing = 0,
    Off = 1,
    Connecting = 2,
    Connected = 3,
    NeedsLogin = 4,
    Error = 5,
}
