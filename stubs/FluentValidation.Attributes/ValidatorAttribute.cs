// Stand-in for FluentValidation.Attributes.ValidatorAttribute (FluentValidation 8 and earlier), which
// the FluentValidation versions served here no longer have. It names the validator of a class;
// Pulse.Validation reads it.
using System;

namespace FluentValidation.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Property, Inherited = false)]
    public class ValidatorAttribute : Attribute
    {
        public ValidatorAttribute(Type validatorType)
        {
            ValidatorType = validatorType;
        }

        public Type ValidatorType { get; }
    }
}
