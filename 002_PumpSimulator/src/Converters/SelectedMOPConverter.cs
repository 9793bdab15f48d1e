/*
 * Maps an integer MOP selection from 1 to 6 to each radio button's checked state and back, keyed
 * by the button's string parameter.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PumpSimulator.Converters;

/// <summary>
/// Converts SelectedMOP (1-6) to IsChecked boolean for RadioButton binding.
/// </summary>
public class SelectedMOPConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int mop && parameter is string param)
        {
            // For example, value 3 with MOP3 gives true and with MOP4 gives false; an unrecognised
            // parameter is always false.
            return param switch
            {
                "MOP1" => mop == 1,
                "MOP2" => mop == 2,
                "MOP3" => mop == 3,
                "MOP4" => mop == 4,
                "MOP5" => mop == 5,
                "MOP6" => mop == 6,
                _ => false
            };
        }
        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool isChecked && isChecked && parameter is string param)
        {
            // A checked button with an unrecognised parameter still writes 1 rather than being
            // ignored.
            return param switch
            {
                "MOP1" => 1,
                "MOP2" => 2,
                "MOP3" => 3,
                "MOP4" => 4,
                "MOP5" => 5,
                "MOP6" => 6,
                _ => 1
            };
        }
        // Unchecked or non-bool input returns DoNothing, so the bound selection keeps its current
        // value.
        return Avalonia.Data.BindingOperations.DoNothing;
    }
}
