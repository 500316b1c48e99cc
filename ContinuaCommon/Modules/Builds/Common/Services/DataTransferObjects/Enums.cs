/*
 * Enums naming a summary fetch kind, a level of scope change and the lists a query suggestion
 * completes.
 */
namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public enum SummaryFetchType
    {
        All
    }

    public enum ScopeChangeType
    {
        Global,
        Project,
        Configuration
    }

    public enum QuerySuggestionFor
    {
        Configurations,
        Triggers,
        Repositories
    }
}
