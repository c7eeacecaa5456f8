namespace Cyvitec.Windows.Models;

/// <summary>
/// Which signal a level meter shows.
/// </summary>
public enum AudioMeterSource
{
    None,
    Input,
    Output
}
