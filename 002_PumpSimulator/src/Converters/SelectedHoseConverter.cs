/*
 * Maps an integer hose number to each radio button's checked state and back, with the button's
 * name passed as the converter parameter.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace PumpSimulator.Converters;

/// <summary>
/// Converts SelectedHose (1 or 2) to IsChecked boolean for RadioButton binding.
/// </summary>
public class SelectedHoseConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than an int value and a string parameter, including null, leaves the
        // button unchecked.
        if (value is int hose && parameter is string param)
        {
            return param switch
            {
                "Hose1" => hose == 1,
                "Hose2" => hose == 2,
                _ => false
            };
        }
        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool isChecked && isChecked && parameter is string param)
        {
            return param switch
            {
                "Hose1" => 1,
                "Hose2" => 2,
                _ => 1
            };
        }
        // Unchecking a button pushes nothing back, so only the newly checked sibling sets the hose
        // number.
        return Avalonia.Data.BindingOperations.DoNothing;
    }
}
