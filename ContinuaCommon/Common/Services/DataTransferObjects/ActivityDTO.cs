/*
 * An activity record that declares no members of its own beyond what DataTransferObject gives.
 */
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class ActivityDTO : DataTransferObject
    {
    }
}
