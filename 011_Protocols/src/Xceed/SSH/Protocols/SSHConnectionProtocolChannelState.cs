/*
 * Enumerates channel states with explicit int values, so renumbering changes any stored values.
 */
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
    public enum SSHConnectionProtocolChannelState : int
    {
        Closed = 0,
        Eof = 1,
        Opened = 2
    }
}
