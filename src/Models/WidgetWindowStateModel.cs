/*
 * Plain record of a window's integer position and size, a double opacity and a click-through flag,
 * keyed by a string Id.
 */
namespace dorlenex.Models
{
  public class WidgetWindowStateModel {
    public string Id { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double Opacity { get; set; }
    public bool ClickThrough { get; set; }
  }
}
