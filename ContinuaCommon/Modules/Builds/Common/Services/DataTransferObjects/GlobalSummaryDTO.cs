/*
 * Empty data transfer object that adds no members to DataTransferObject.
 */
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class GlobalSummaryDTO : DataTransferObject
    {
    }
}
