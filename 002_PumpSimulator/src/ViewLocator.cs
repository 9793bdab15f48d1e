/*
 * Maps a view model to its view by replacing every "ViewModel" in its full type name with "View",
 * for example "PumpSimulator.ViewModels.MainWindowViewModel" becomes
 * "PumpSimulator.Views.MainWindowView", then creates that type or shows a "Not Found" text block.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PumpSimulator.ViewModels;
using System;

namespace PumpSimulator
{
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object? data)
        {
            if (data is null)
                return null;

            var name = data.GetType().FullName!.Replace("ViewModel", "View");
            var type = Type.GetType(name);

            if (type != null)
            {
                return (Control)Activator.CreateInstance(type)!;
            }

            return new TextBlock { Text = "Not Found: " + name };
        }

        public bool Match(object? data)
        {
            return data is ViewModelBase;
        }
    }
}
