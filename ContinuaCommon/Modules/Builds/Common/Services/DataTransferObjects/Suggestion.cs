namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// One completion of the text a user is typing in a query box.
    /// </summary>
    public class Suggestion
    {
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
