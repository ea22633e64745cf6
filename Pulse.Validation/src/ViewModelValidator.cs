using System;
using System.Linq;
using System.Reflection;
using FluentValidation;
using FluentValidation.Attributes;

namespace Pulse.Validation
{
    /// <summary>
    /// Validates an object with the validator its [Validator] attribute names, and hands each
    /// failure to the ValidatableProperty of the same name.
    /// </summary>
    public static class ViewModelValidator
    {
        /// <summary>
        /// True when the object is valid, or names no validator.
        /// </summary>
        public static bool Validate(object target)
        {
            var attribute = target.GetType().GetCustomAttribute<ValidatorAttribute>();
            if (attribute == null)
                return true;

            // The validator is often a private nested class, so a non-public constructor is allowed.
            var validator = (IValidator)Activator.CreateInstance(attribute.ValidatorType, true);
            var result = validator.Validate(new ValidationContext<object>(target));

            foreach (var property in target.GetType().GetProperties())
            {
                if (property.GetValue(target) is IValidatableProperty validatable)
                {
                    validatable.SetErrors(result.Errors
                        .Where(e => e.PropertyName == property.Name)
                        .Select(e => e.ErrorMessage));
                }
            }
            return result.IsValid;
        }
    }
}
