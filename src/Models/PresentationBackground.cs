using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

/// <summary>
/// A channel or stage background image with its placement, under the names the presentation
/// editor sends.
/// </summary>
[DataContract]
public sealed class PresentationBackground
{
    [DataMember(Name = "id")] public int Id { get; set; }
    [DataMember(Name = "image_url")] public string? ImageUrl { get; set; }
    [DataMember(Name = "fit_mode")] public string? FitMode { get; set; }
    [DataMember(Name = "zoom_percent")] public int ZoomPercent { get; set; }
    [DataMember(Name = "focus_x")] public int FocusX { get; set; }
    [DataMember(Name = "focus_y")] public int FocusY { get; set; }
    [DataMember(Name = "dim_percent")] public int DimPercent { get; set; }
    [DataMember(Name = "opacity_percent")] public int OpacityPercent { get; set; }
}
