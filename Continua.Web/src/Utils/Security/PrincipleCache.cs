using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Utils.Security
{
    /// <summary>
    /// The server-wide permissions of each signed-in user, kept for a few minutes so that pages do
    /// not ask the server on every check. Clear it when permissions change.
    /// </summary>
    public class PrincipleCache
    {
        private static readonly PrincipleCache _default = new PrincipleCache();
        private MemoryCache _cache = new MemoryCache("PrincipleCache");

        public static PrincipleCache Default
        {
            get { return _default; }
        }

        public IEnumerable<PermissionDTO> GetPermissions(string userName, Func<IEnumerable<PermissionDTO>> load)
        {
            var key = userName ?? string.Empty;
            var permissions = _cache.Get(key) as IEnumerable<PermissionDTO>;
            if (permissions == null)
            {
                permissions = load();
                _cache.Set(key, permissions, DateTimeOffset.UtcNow.AddMinutes(5));
            }
            return permissions;
        }

        public void Clear()
        {
            var old = _cache;
            _cache = new MemoryCache("PrincipleCache");
            old.Dispose();
        }
    }
}
