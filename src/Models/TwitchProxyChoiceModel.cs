/*
 * Plain data holder pairing an integer Id with one boolean flag.
 */
namespace dorlenex.Models
{
  public class TwitchProxyChoiceModel {
    public int Id { get; set; }
    public bool DisableTwitchWSProxy { get; set; }
  }
}
