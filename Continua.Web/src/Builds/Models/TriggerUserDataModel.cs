namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The trigger grid's own state posted with each page request: "enabled", "disabled" or "all".
    /// </summary>
    public class TriggerUserDataModel
    {
        public string EnabledFilter { get; set; }
    }
}
