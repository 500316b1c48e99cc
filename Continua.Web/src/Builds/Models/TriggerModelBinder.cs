using System.Web.Mvc;
using Newtonsoft.Json;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// Binds the trigger grid's userData, which the grid posts as one JSON text field.
    /// </summary>
    public class TriggerModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            var json = value == null ? null : value.AttemptedValue;
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<TriggerUserDataModel>(json);
        }
    }
}
