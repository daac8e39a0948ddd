/*
 * A WPF validation rule that fails on null or empty input and returns a message taken from
 * resource strings.
 */
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value,
        System.Globalization.CultureInfo cultureInfo)
    {
        var result = new ValidationResult(true, null);
        // Replacing null first keeps the ToString call below from throwing.
        value ??= string.Empty;
        if (value.ToString().Length <= 0)
        {
            result = new ValidationResult(false, ResourceStrings.GetString(19627));
        }

        return result;
    }
}
