// Stand-in for the platform's CRUD.Validation attributes (missing framework): the rules a generated executor puts on
// the properties of its result and input records (Validation.Required, Validation.LengthMinimum, Validation.Minimum),
// as DataAnnotations rules, so that System.ComponentModel.DataAnnotations.Validator checks them where it is asked to.
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Validation
{
    /// <summary>The property must have a value (a string may be empty when AllowEmptyStrings is set).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute
    {
    }

    /// <summary>A string or a collection must have at least this many characters or items.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class LengthMinimumAttribute : ValidationAttribute
    {
        public LengthMinimumAttribute(int length) => Length = length;

        public int Length { get; }

        public override bool IsValid(object? value) => value switch
        {
            null => true,
            string s => s.Length >= Length,
            ICollection c => c.Count >= Length,
            IEnumerable e => e.Cast<object>().Count() >= Length,
            _ => true
        };
    }

    /// <summary>A number must be at least this value.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class MinimumAttribute : ValidationAttribute
    {
        public MinimumAttribute(int minimum) => Minimum = minimum;

        public int Minimum { get; }

        public override bool IsValid(object? value) => value == null || Convert.ToDecimal(value) >= Minimum;
    }
}
