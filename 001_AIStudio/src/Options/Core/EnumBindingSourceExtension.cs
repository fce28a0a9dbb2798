/*
 * XAML markup extension that supplies every value of an enum type as a binding source. EnumType
 * accepts an enum or a nullable enum and rejects other types. ProvideValue unwraps Nullable<T> and
 * returns the values from Enum.GetValues.
 */
using System;
using System.Windows.Markup;

namespace AIStudio.Options.Core
{
    public class EnumBindingSourceExtension : MarkupExtension
    {
        private Type _enumType;

        public Type EnumType
        {
            get => _enumType;
            set
            {
                // Validation runs only when the type changes. Null is allowed, so the type can be
                // cleared.
                if (value != _enumType)
                {
                    if (null != value)
                    {
                        // A nullable enum passes the check because its underlying enum is tested,
                        // not Nullable<T> itself.
                        var enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum)
                            throw new ArgumentException("Type must be an Enum.");
                    }
                    _enumType = value;
                }
            }
        }

        public EnumBindingSourceExtension() { }

        public EnumBindingSourceExtension(Type enumType)
        {
            EnumType = enumType;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Calling ProvideValue without a type, for example through the parameterless
            // constructor with EnumType never set, fails here.
            if (null == _enumType)
                throw new InvalidOperationException("The EnumType must be specified.");

            var actualEnumType = Nullable.GetUnderlyingType(_enumType) ?? _enumType;
            return Enum.GetValues(actualEnumType);
        }
    }
}
