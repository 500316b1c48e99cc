/*
 * A server property holding a Value stored under a Name within a Scope, as ICoreService looks it
 * up.
 */
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class ServerPropertyDTO : DataTransferObject
    {
        public string Name { get; set; }
        public string Scope { get; set; }
        public string Value { get; set; }
    }
}
