/*
 * Holds a keyed, named list of time intervals for the activity chart, where each entry's Duration
 * is computed as To minus From.
 */
using System;
using System.Collections.Generic;

using QuadaRio.Plots;

namespace QuadaRio.Model.Stats
{
  public class ActivitySeries
  {
    public string Key { get; set; }
    public string Name { get; set; }
    public List<Entry> Entries { get; set; } = new List<Entry>();

    public struct Entry : ActivityChart.IItem
    {
      public DateTime From { get; set; }
      public DateTime To { get; set; }
      public TimeSpan Duration => To - From;
    }
  }
}
