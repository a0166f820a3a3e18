/*
 * Validates WPF input as required: null is treated as an empty string, and an empty result fails
 * with a looked-up message, while anything else passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var result = new ValidationResult(true, null);

        if (value == null)
            value = string.Empty;

        if (value.ToString()?.Length <= 0)
            result = new ValidationResult(false, StringTable.Lookup(38903));

        return result;
    }
}
