/*
 * Represents one knob slot on a device view: label, value text, bar fill percentage, bar colour
 * and visibility, optionally backed by a parameter mapping. SetParameterMapping copies the display
 * name (the alternate name if non-empty, else the name), the device value's string and percentage,
 * and shows the knob only for automatable parameters. RemoveParameterMapping clears the text and
 * hides the knob but leaves the bar percentage and colour as they were. The single-value setters
 * update one property without touching the mapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using NODE.Core.Models;

namespace NODE.Desktop.ViewModels;

public partial class GarrotiaKnobViewModel : ViewModelBase, IParameterViewModelBase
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
    string? parameterValue;

    [ObservableProperty]
    int barDrawnPercentage;

    [ObservableProperty]
    bool isVisible;

    [ObservableProperty]
    IBrush? barColor;

    #endregion

    #region Properties
    int deviceIndex;
    #endregion

    #region Constructor

    public GarrotiaKnobViewModel(int index, bool selectable = false)
    {
        ParameterName = "";
        ParameterValue = "";
        // The bar starts half-filled until a mapping supplies the device value's percentage.
        BarDrawnPercentage = 50;
        BarColor = Brushes.DimGray;
        // Assigns the backing field directly, so no change notification is raised for visibility
        // during construction.
        isVisible = true;

        this.deviceIndex = index;
    }

    #endregion

    #region Public Methods

    public void SetParameterName(string name)
    {
        ParameterName = name;
    }

    public void SetParameterValue(string value)
    {
        ParameterValue = value;
    }

    public void SetBarDrawnPercentage(int percentage)
    {
        BarDrawnPercentage = percentage;
    }

    public void SetParameterMapping(IParameterMapping parameterMapping)
    {
        _parameterMapping = parameterMapping;
        TrueParameterName = parameterMapping.Parameter.Name;
        // The real name is always kept in TrueParameterName, so it stays available even when an
        // alternate name is displayed.
        if (string.IsNullOrEmpty(parameterMapping.Parameter.AlternateName))
        {
            ParameterName = parameterMapping.Parameter.Name;
        }
        else
        {
            ParameterName = parameterMapping.Parameter.AlternateName;
        }
        ParameterValue = parameterMapping.DeviceValue.ValueString;
        BarDrawnPercentage = parameterMapping.DeviceValue.GetPercentage();
        IsVisible = parameterMapping.Parameter.Automatable;
    }

    public void RemoveParameterMapping()
    {
        _parameterMapping = null;
        ParameterName = "";
        ParameterValue = "";
        TrueParameterName = null;
        IsVisible = false;
    }

    public void SetColor(IBrush brush)
    {
        BarColor = brush;
    }

    public void HideKnob()
    {
        IsVisible = false;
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
