/*
 * Build states; BuildDTO.SummaryState is each name lower-cased, e.g. Queued gives "queued".
 */
namespace Continua.Modules.Builds.Enums
{
    public enum BuildState
    {
        Queued,
        Stopped
    }
}
