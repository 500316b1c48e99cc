using System;
using System.ComponentModel;
using System.Web.Mvc;
using System.Globalization;

namespace Continua.Web
{
	/// <summary>
	/// Custom Model Binder that attempts to bind enums from their integer variants.
	/// </summary>
	public class ContinuaDefaultModelBinder : DefaultModelBinder
	{
		protected override object GetPropertyValue(ControllerContext controllerContext, ModelBindingContext bindingContext, PropertyDescriptor propertyDescriptor, IModelBinder propertyBinder)
		{
			try
			{
				Type propertyType = propertyDescriptor.PropertyType;
				if (propertyType.IsEnum)
				{
					// this will be the model property value if a value was passed to the action, or the binding value if it was not passed to the action.  The Raw value could be "Daily,Specific" in this case
					object modelValue = (bindingContext.ValueProvider.GetValue(bindingContext.ModelName)).RawValue;
					if (modelValue != null)
					{
						Type modelType = modelValue.GetType();
						if (modelType == typeof(string[]))
						{
							modelType = typeof(string);
							// A multi-valued field arrives as a string array, and only its first
							// element is used; an empty array would throw here and be rewrapped
							// below.
							modelValue = ((string[])modelValue)[0];
						}

						// Maybe the value gave us an integer, we convert it to an enum
						if (!modelType.IsEnum)
						{
							int valueAsInt;
							// Only plain integers convert, so a name such as "Daily" fails parsing
							// and falls through to the default binder, which handles enum names.
							if (int.TryParse(Convert.ToString(modelValue, CultureInfo.InvariantCulture), out valueAsInt))
							{
								// Enum.ToObject does not check definition, so 7 on a three-member
								// enum yields an undefined value rather than an error.
								return Enum.ToObject(propertyType, valueAsInt);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure is rethrown with the property and model names, keeping the original
				// as the inner exception.
				throw new Exception(String.Format("An error occurred while binding the property value for property '{0}' with model '{1}': {2})", propertyDescriptor.Name, bindingContext.ModelName, ex.Message), ex);
			}

			return base.GetPropertyValue(controllerContext, bindingContext, propertyDescriptor, propertyBinder);
		}
	}
}
