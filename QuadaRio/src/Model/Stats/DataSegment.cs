/*
 * Holds one time range of a series as points ordered by time, plus From and To bounds that may be
 * wider than the points. Segments are built from raw two-column data, copied, or given directly.
 * MergeFrom combines two ranges into one. FromComparer orders segments by start time for the
 * sorted set that holds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.API;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Model.Stats {
    public class DataSegment {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public DataPoint[] Points { get; set; }

        /// <summary>
        /// Column 0 of each row is the point's time and column 1 its value. The bounds default to
        /// the first and last point times, so empty raw data without from and to throws in First().
        /// </summary>
        public DataSegment(RawStatData raw, DateTime? from = null, DateTime? to = null) {
            int len = raw.Data.GetLength(0);
            Points = new DataPoint[len];
            for (int i = 0; i < len; i++) {
                Points[i] = new DataPoint(raw.Data[i, 0], raw.Data[i, 1]);
            }
            // The sort only runs when some point is earlier than its predecessor.
            bool is_sorted = true;
            for (int i = 1; i < Points.Length; i++) {
                if (Points[i].DT < Points[i - 1].DT) {
                    is_sorted = false;
                    break;
                }
            }
            if (!is_sorted) {
                Points = Points.OrderBy(pt => pt.DT).ToArray();
            }
            From = from ?? Points.First().DT;
            To = to ?? Points.Last().DT;
        }

        /// <summary>
        /// Points is assigned, not cloned, so both segments share one array until MergeFrom
        /// replaces it with a new one.
        /// </summary>
        public DataSegment(DataSegment other) {
            From = other.From;
            To = other.To;
            Points = other.Points;
        }

        public DataSegment(DateTime from, DateTime to, DataPoint[] points) {
            From = from;
            To = to;
            Points = points;
        }

        public bool Contains(DateTime dt) {
            return dt >= From && dt <= To;
        }

        /// <summary>
        /// Both bounds are inclusive, so [1,3] and [3,5] overlap because they touch at 3.
        /// </summary>
        public bool Overlaps(DataSegment other) {
            return !(other.From > To || From > other.To);
        }

        public void MergeFrom(DataSegment other) {
            // it's fully contained, so we can skip it
            if (other.From >= From && other.To <= To) {
                return;
            }
            // Union keeps this segment's point when DTComparer finds an equal one in the other,
            // since this segment's points come first. Example: this segment is 10–20 and the other
            // is 15–25, so the bounds become 10–25.
            Points = Points.Union(other.Points, new DataPoint.DTComparer()).OrderBy(pt => pt.DT).ToArray();
            if (other.From < From) {
                From = other.From;
            }
            if (other.To > To) {
                To = other.To;
            }
        }

        public struct FromComparer : IComparer<DataSegment> {
            public int Compare(DataSegment x, DataSegment y) {
                return x.From.CompareTo(y.From);
            }
        }
    }
}
