namespace Continua.Web.Models
{
    /// <summary>
    /// The JSON reply of an ajax call that failed.
    /// </summary>
    public class AjaxError
    {
        public AjaxError(string message)
        {
            Message = message;
        }

        public bool Error
        {
            get { return true; }
        }

        public string Message { get; private set; }
    }
}
