using NODE.Core.Models;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// A knob or button on a profile page that a parameter can be put on.
/// </summary>
public interface IParameterViewModelBase
{
    void SetParameterMapping(IParameterMapping parameterMapping);

    void RemoveParameterMapping();

    IParameterMapping? GetParameterMapping();
}
