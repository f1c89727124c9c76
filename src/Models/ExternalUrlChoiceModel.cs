/*
 * Plain data holder pairing an integer Id with one boolean flag.
 */
namespace dorlenex.Models
{
  public class ExternalUrlChoiceModel {
    public int Id { get; set; }
    public bool AlwaysOpen { get; set; }
  }
}
