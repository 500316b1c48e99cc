/*
 * Flags, so values combine; for example, Online | Authorized is 1 + 4 = 5.
 */
using System;

namespace Continua.Modules.Builds.Common.Agents
{
    [Flags]
    public enum AgentStatus
    {
        Online = 1,
        Offline = 2,
        Authorized = 4,
        UnAuthorized = 8,
        Faulted = 16
    }
}
