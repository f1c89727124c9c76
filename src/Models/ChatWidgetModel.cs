/*
 * Plain settings record with no behavior of its own: a string Id and Name, four per-platform
 * booleans, a skin name, several display flags, two list fields each held as a single string, a
 * font family with float font size and message gap, custom CSS text and a URL.
 */
namespace dorlenex.Models
{
  public class ChatWidgetModel {
    public string Id { get; set; }
    public string Name { get; set; }

    public bool Twitch { get; set; }
    public bool VkVideo { get; set; }
    public bool YouTube { get; set; }
    public bool Kick { get; set; }

    public string Skin { get; set; }

    public bool ShowSystemMessages { get; set; }
    public bool ShowTime { get; set; }
    public bool ShowServices { get; set; }
    public bool ShowBadges { get; set; }
    public bool ThirdpartyEmotes { get; set; }
    public bool ShowThirdpartyEmotesVKVideo { get; set; }

    public string HighlightsList { get; set; }
    public string Blacklist { get; set; }

    public string FontFamily { get; set; }
    public float FontSize { get; set; }
    public float MessageGapSize { get; set; }

    public string CustomCSS { get; set; }

    public string URL { get; set; }
  }
}
