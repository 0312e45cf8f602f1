/*
 * Pairs a timestamp with a double value, built either from a DateTime or from a millisecond count
 * converted through FromUnixMs.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using QuadaRio.API;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Model.Stats
{
  public readonly struct DataPoint
  {
    public DateTime DT { get; }
    public double Value { get; }
    public DataPoint(DateTime dt, double value)
    {
      DT = dt;
      Value = value;
    }

    public DataPoint(double unix_ms, double value)
    {
      DT = unix_ms.FromUnixMs();
      Value = value;
    }

    /// <summary>
    /// Orders, equates and hashes points by DT alone, so two points at the same time with different
    /// values count as equal, for example in a HashSet or Distinct.
    /// </summary>
    public struct DTComparer : IComparer<DataPoint>, IEqualityComparer<DataPoint>
    {
      public int Compare(DataPoint x, DataPoint y) => x.DT.CompareTo(y.DT);
      public bool Equals(DataPoint x, DataPoint y) => x.DT == y.DT;
      public int GetHashCode(DataPoint obj) => obj.DT.GetHashCode();
    }
  }
}
