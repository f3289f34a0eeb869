/*
 * Represents one button slot on a device view, optionally bound to a parameter mapping.
 * SetParameterMapping stores the mapping and shows the parameter's alternate name if it has one,
 * otherwise its name. It then colours the button: transparent for non-automatable parameters,
 * otherwise the on brush when the device's current value is above zero and gray when it is not.
 * RemoveParameterMapping and HideButton both blank the label and make the button transparent, but
 * only RemoveParameterMapping drops the mapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using NODE.Core.Models;

namespace NODE.Desktop.ViewModels;

public partial class GarrotiaButtonViewModel : ViewModelBase, IParameterViewModelBase
{
    #region Private Members

    IParameterMapping? _parameterMapping;

    #endregion

    #region Observable Properties

    [ObservableProperty]
    string? parameterName;

    [ObservableProperty]
    string? trueParameterName;

    [ObservableProperty]
    IBrush? buttonColor;

    #endregion

    #region Properties

    private int deviceIndex { get; set; }
    private IBrush buttonOffColor = Brushes.Gray;
    /// <summary>
    /// SetColor replaces this brush, but the change appears only on the next SetParameterMapping,
    /// because ButtonColor is not reassigned there.
    /// </summary>
    private IBrush buttonOnColor = Brushes.White;
    private IBrush transparent = Brushes.Transparent;
    #endregion

    #region Constructor

    public GarrotiaButtonViewModel(int index)
    {
        ParameterName = "Parameter Name";
        deviceIndex = index;
    }

    #endregion

    #region Public Methods

    public void SetParameterMapping(IParameterMapping parameterMapping)
    {
        _parameterMapping = parameterMapping;
        TrueParameterName = parameterMapping.Parameter.Name;
        if (string.IsNullOrEmpty(parameterMapping.Parameter.AlternateName))
        {
            ParameterName = parameterMapping.Parameter.Name;
        }
        else
        {
            ParameterName = parameterMapping.Parameter.AlternateName;
        }
        if (!_parameterMapping.Parameter.Automatable)
        {
            ButtonColor = transparent;
        }
        else
        {
            // For example, a current value of 1 picks the on brush, while 0 or a negative value
            // picks gray.
            ButtonColor = parameterMapping.DeviceValue.CurrentValue > 0 ? buttonOnColor : buttonOffColor;
        }
    }

    public void RemoveParameterMapping()
    {
        _parameterMapping = null;
        ParameterName = "";
        TrueParameterName = null;
        ButtonColor = transparent;
    }

    public void SetColor(IBrush brush)
    {
        buttonOnColor = brush;
    }

    public void HideButton()
    {
        ParameterName = "";
        ButtonColor = transparent;
    }

    public void SetNewParameter(IParameterMapping parameterMapping)
    {
        SetParameterMapping(parameterMapping);
    }

    #endregion

    #region Getters / Setters

    public int GetDeviceIndex()
    {
        return deviceIndex;
    }

    public IParameterMapping? GetParameterMapping()
    {
        return _parameterMapping;
    }

    #endregion
}
