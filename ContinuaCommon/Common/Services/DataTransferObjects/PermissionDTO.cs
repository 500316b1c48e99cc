/*
 * A permission with a Name, a DisplayName to show, and a Category.
 */
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class PermissionDTO : DataTransferObject
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
    }
}
