/*
 * WPF validation rule that fails any value whose text form is empty and gives a message for
 * display.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class RequiredValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      var validationResult = new ValidationResult(true, null);
      // Null is turned into empty text, so null fails validation as well.
      if (value == null)
        value = string.Empty;

      // Only length is checked, so whitespace such as " " passes.
      if (value.ToString().Length <= 0)
        validationResult = new ValidationResult(false, "Cannot be empty.");

      return validationResult;
    }
  }
}
