using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Maps a user name found in a repository's changesets to that repository.
    /// </summary>
    public class RepositoryUserMapDTO : DataTransferObject
    {
        public string Username { get; set; }
        public EntityDTO Repository { get; set; }
    }
}
