/*
 * Plain data holder pairing an integer Id with a Token string.
 */
namespace dorlenex.Models
{
  public class AppAuthTokenModel {
    public int Id { get; set; }
    public string Token { get; set; }
  }
}
