/*
 * Binds a request value to an array of path segments by splitting its raw string on slashes.
 */
using System;
using System.Web.Mvc;
using System.Web;

namespace Continua.Web
{
	public class WildcardModelBinder : IModelBinder
	{
		public object BindModel(ControllerContext controllerContext,
								ModelBindingContext bindingContext)
		{
			var result = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
			if (result != null)
			{
				var stringValue = result.RawValue as string;
				if (stringValue != null)
				{
					return stringValue.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				}
			}
			// Missing or non-string values bind to an empty array, never null.
			return new string[0];
		}
	}
}
