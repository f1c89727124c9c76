/*
 * Plain data holder pairing an integer Id with one boolean flag.
 */
namespace dorlenex.Models
{
  public class MinimizeToTrayChoiceModel {
    public int Id { get; set; }
    public bool MinimizeToTray { get; set; }
  }
}
