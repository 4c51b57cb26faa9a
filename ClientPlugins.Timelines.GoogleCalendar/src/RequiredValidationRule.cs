using System.Globalization;
using System.Windows.Controls;
using ClientPlugins.Timelines.GoogleCalendar.Properties;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    /// <summary>
    /// Null counts as empty, so null and "" both fail; whitespace-only text passes because only
    /// length is checked.
    /// </summary>
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        ValidationResult result = new ValidationResult(true, null);
        object text = value ?? string.Empty;
        if (text.ToString().Length <= 0)
            result = new ValidationResult(false, Strings.Lookup(24030));
        return result;
    }
}
