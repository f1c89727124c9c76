/*
 * Plain timer widget record with no behavior: display settings held as strings plus a float font
 * size, and run state held as a target date string, a running flag and two long counters.
 */
using System;

namespace dorlenex.Models
{
  public class TimerWidgetModel {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string FontFamily { get; set; }
    public float FontSize { get; set; }
    public string Color { get; set; }
    public string Format { get; set; }

    /// <summary>
    /// TargetDate stays a string and the counters stay longs, so parsing and units are left to
    /// whatever reads this record.
    /// </summary>
    public string TargetDate { get; set; }
    public bool IsRunning { get; set; }
    public long StartedAt { get; set; }
    public long AccumulatedMs { get; set; }

    public string URL { get; set; }
  }
}
