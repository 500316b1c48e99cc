using System;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A daily window in which a repository is not polled (times of day; UTC on the server).
    /// </summary>
    public class DisabledTimeDTO : DataTransferObject
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
    }
}
