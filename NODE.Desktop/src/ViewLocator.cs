using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using NODE.Desktop.ViewModels;

namespace NODE.Desktop;

/// <summary>
/// Finds the view for a view model by name: NODE.Desktop.ViewModels.XViewModel is shown by
/// NODE.Desktop.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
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
