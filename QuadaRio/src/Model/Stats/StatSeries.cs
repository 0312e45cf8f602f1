/*
 * Represents one named series for an address, stored as time segments in a SortedSet ordered by
 * start. AddSegment merges a new segment with every segment it overlaps, so stored ranges stay
 * disjoint and AllPoints reads in time order. StatCollection uses YieldGaps to find uncovered
 * ranges to fetch. InterpolateValue and ComputeIntervalStats read points across segments to give a
 * value or a summary for a time range. The day, week and today properties call
 * ComputeIntervalStats with ranges ending now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.API;

namespace QuadaRio.Model.Stats {
    public class StatSeries : ModelObject {
        /// <summary>
        /// Fields left out of the constructor default to NaN. Ranges shorter than an hour come back
        /// with zeros instead.
        /// </summary>
        public readonly struct IntervalStats {
            public DateTime From { get; }
            public DateTime To { get; }
            public double Max { get; }
            public double Min { get; }
            public double Mean { get; }
            public double Delta { get; }
            public double HourlyRate { get; }

            public IntervalStats(DateTime from, DateTime to, double max = double.NaN, double min = double.NaN,
                double mean = double.NaN, double delta = double.NaN, double rate = double.NaN) {
                From = from;
                To = to;
                Max = max;
                Min = min;
                Mean = mean;
                Delta = delta;
                HourlyRate = rate;
            }
        }

        public StatCollection Collection { get; }
        public Address Address { get; }
        public string RawName { get; }
        public string Description { get; }
        public string ExtraKey { get; }
        public string Type { get; }

        public string Name { get; }

        /// <summary>
        /// global identifier for the data series.
        /// </summary>
        public string SeriesKey => ExtraKey + ":" + Description;

        /// <summary>
        /// SortedSet treats two segments with the same From as equal and ignores the second Add.
        /// Such segments overlap, so AddSegment merges them before they reach the set.
        /// </summary>
        SortedSet<DataSegment> segments = new SortedSet<DataSegment>(default(DataSegment.FromComparer));

        /// <summary>
        /// First() and Last() throw on an empty set. The constructor adds one segment, and
        /// AddSegment removes only segments it replaces with a merged one.
        /// </summary>
        public DateTime OverallFrom => segments.First().From;
        public DateTime OverallTo => segments.Last().To;

        public IEnumerable<DataSegment> Segments => segments;
        public IEnumerable<DataPoint> AllPoints => segments.SelectMany(segment => segment.Points);

        public event Action<StatSeries> DataChanged;

        public StatSeries(StatCollection collection, RawStatData rawData, DateTime? from = null, DateTime? to = null) : base(collection.Cloud) {
            Collection = collection;
            Address = collection.Address;
            RawName = rawData.Name;
            // A unit such as "m^2" becomes "m²".
            Description = rawData.Description.Replace("^2", "²");
            ExtraKey = rawData.ExtraKey;
            Type = rawData.Type;

            Name = $"{Address.Name}, {App.TranslateCode(ExtraKey, ExtraKey)} ({Description})";

            this.segments.Add(new DataSegment(rawData, from, to));
            X2Log.WriteDebugLine(
                $"New StatSeries: {Address.Name} / {Name} - {OverallFrom:yyyy-MM-dd HH:mm:ss} - {OverallTo:yyyy-MM-dd HH:mm:ss}");
        }

        /// <summary>
        /// Example: the series holds [1,3] and [5,8] and the new segment is [2,6]. It overlaps
        /// both, so they are replaced by a single [1,8]. Merging starts from a copy of the new
        /// segment, so its points win time ties. An old segment lying wholly inside the new one is
        /// skipped by MergeFrom, so only the new segment's points remain for that range.
        /// </summary>
        public void AddSegment(DataSegment new_segment) {
            // The matches are copied to an array so the set can be changed in the loop below.
            var conflicting_segments = this.segments.Where(s => s.Overlaps(new_segment)).ToArray();
            if (conflicting_segments.Length == 0) {
                X2Log.WriteDebugLine($"StatSeries {Address.Name} / {Name} - Adding segment: {new_segment.From:yyyy-MM-dd HH:mm:ss} - {new_segment.To:yyyy-MM-dd HH:mm:ss} ({new_segment.Points.Length})");
                this.segments.Add(new_segment);
                DataChanged?.Invoke(this);
                return;
            }

            X2Log.WriteDebugLine($"StatSeries {Address.Name} / {Name} - Merging {conflicting_segments.Length} overlapping segments with: {new_segment.From:yyyy-MM-dd HH:mm:ss} - {new_segment.To:yyyy-MM-dd HH:mm:ss} ({new_segment.Points.Length})");
            // there are overlapping segments, so merge them
            var merged_segment = new DataSegment(new_segment);
            foreach (var segment in conflicting_segments) {
                merged_segment.MergeFrom(segment);
                this.segments.Remove(segment);
                X2Log.WriteDebugLine($"   -  {segment.From:yyyy-MM-dd HH:mm:ss} - {segment.To:yyyy-MM-dd HH:mm:ss} -> {merged_segment.From:yyyy-MM-dd HH:mm:ss} - {merged_segment.To:yyyy-MM-dd HH:mm:ss} ({merged_segment.Points.Length})");
            }
            this.segments.Add(merged_segment);
            // Raised after a merge; adding a segment with no overlap raises it before returning.
            DataChanged?.Invoke(this);
        }

        public void AddSegment(RawStatData raw_data, DateTime? from = null, DateTime? to = null) {
            AddSegment(new DataSegment(raw_data, from, to));
        }

        /// <summary>
        /// Walks the segments in start order, with curr_from marking how far the range is covered.
        /// Example: segments [2,4] and [6,8] with a request for [1,10] give (1,2), (4,6) and, after
        /// the loop, (8,10). With no segments, the whole range is one gap.
        /// </summary>
        public IEnumerable<(DateTime, DateTime)> YieldGaps(DateTime from, DateTime to) {
            var e = this.segments.GetEnumerator();
            var hasValue = e.MoveNext();
            var curr_from = from;
            while (hasValue) {
                // Segments that end at or before the covered point add nothing, so they are
                // skipped.
                if (e.Current.To <= curr_from) {
                    hasValue = e.MoveNext();
                    continue;
                }
                if (e.Current.From >= to) {
                    // nothing after this time
                    break;
                }
                // if this segment covers the entire range we're interested in, we're done
                if (e.Current.From <= curr_from && e.Current.To >= to) {
                    yield break;
                }
                if (e.Current.From > curr_from) {
                    // there's a gap at the start of the range
                    yield return (curr_from, e.Current.From);
                }
                curr_from = e.Current.To;
                hasValue = e.MoveNext();
                if (curr_from >= to) {
                    yield break;
                }
            }
            // This is the tail gap from the last covered end to the requested end. It is also
            // reached after the break above.
            yield return (curr_from, to);
            e.Dispose();
        }

        /// <summary>
        /// given a time between the first and last sample, return the value by linear interpolation
        /// guaranteed to return a valid number if there are at least 2 items in the collection.
        /// </summary>
        public double InterpolateValue(DateTime dt) {
            if (this.segments.Count == 0) {
                return double.NaN;
            }
            // Times at or before the first point, within a one-second margin, take its value.
            // Times at or after the last point take the last value.
            var first = this.segments.First().Points.First();
            if (dt <= first.DT.AddSeconds(1)) {
                return first.Value;
            }
            var last = this.segments.Last().Points.Last();
            if (dt > last.DT.AddSeconds(-1)) {
                return last.Value;
            }
            using var e = AllPoints.GetEnumerator();
            if (!e.MoveNext()) {
                // empty collection
                return double.NaN;
            }
            var last_dp = e.Current;

            // Walks consecutive points, including the last point of one segment and the first of
            // the next. Times in a gap between segments are therefore interpolated across it. If
            // no pair brackets dt, the method returns NaN.
            while (e.MoveNext()) {
                var dp = e.Current;
                // 1 second error bars
                if (Math.Abs((dt - dp.DT).TotalSeconds) <= 1) return dp.Value;
                if (last_dp.DT < dt && dp.DT > dt) {
                    // our dt falls between these two points
                    var dt_delta = (dt - last_dp.DT).TotalDays;
                    var dt_range = (dp.DT - last_dp.DT).TotalDays;
                    var dt_scale = dt_delta / dt_range;
                    var dt_val_start = last_dp.Value;
                    var dt_val_end = dp.Value;
                    return dt_val_start + (dt_val_end - dt_val_start) * dt_scale;
                }
                last_dp = dp;
            }
            return double.NaN;
        }
        /// <summary>
        /// computes statistics for the given interval, in units per hour. works really well for 24h intervals. does not work well for intervals less than 1 hour.
        /// </summary>
        public IntervalStats ComputeIntervalStats(DateTime from, DateTime to) {
            // let's not try to divide by 0 or a small number
            if ((to - from).TotalHours < 1.0) {
                return new IntervalStats(from, to, 0, 0, 0, 0, 0);
            }
            // SkipWhile and TakeWhile keep only the points in [from,to]. They depend on AllPoints
            // being in time order.
            var points = AllPoints.SkipWhile(pt => pt.DT < from).TakeWhile(pt => pt.DT <= to).ToList();
            double firstVal = InterpolateValue(from), lastVal = InterpolateValue(to);
            // Interpolated endpoints make the trapezoids cover exactly from to to, even where no
            // sample falls on the bounds.
            points.Insert(0, new DataPoint(from, firstVal));
            points.Add(new DataPoint(to, lastVal));
            // The mean is a trapezoid sum. Example: points (0h,2), (12h,4), (24h,4) give 3×0.5 +
            // 4×0.5 = 3.5, divided by 1 day, so the mean is 3.5. The delta is 2, and the hourly
            // rate is 2/24, about 0.083.
            double max = points[0].Value, min = points[0].Value, weightedTotalSum = 0;
            for (int i = 1; i < points.Count; i++) {
                var pt = points[i - 1];
                var nextPt = points[i];
                var ptAvg = (pt.Value + nextPt.Value) / 2.0; // average from pt -> nextPt
                // The mean divides by days too, so the units cancel and give a time-weighted
                // average.
                var deltaDays = (nextPt.DT - pt.DT).TotalDays;
                weightedTotalSum += ptAvg * deltaDays;
                // The NaN checks let a NaN seed from interpolation be replaced by the first real
                // value.
                if (double.IsNaN(max) || nextPt.Value > max) max = nextPt.Value;
                if (double.IsNaN(min) || nextPt.Value < min) min = nextPt.Value;
            }
            var mean = weightedTotalSum / (to - from).TotalDays;
            var delta = lastVal - firstVal;
            var hourlyDelta = delta / (to - from).TotalHours;
            return new IntervalStats(from, to, max, min, mean, delta, hourlyDelta);
        }

        /// <summary>
        /// Yields seven whole-day intervals, one per day from six days ago through today. The last
        /// one ends at tomorrow's midnight, so it reaches past the present moment.
        /// </summary>
        public IEnumerable<IntervalStats> WeekDayStats {
            get {
                var start = DateTime.Today.AddDays(-6);
                for (int d = 0; d < 7; d++) {
                    var nextDay = start.AddDays(1);
                    yield return ComputeIntervalStats(start, nextDay);
                    start = nextDay;
                }
            }
        }

        public IntervalStats SevenDayStats => ComputeIntervalStats(DateTime.Now.AddDays(-7), DateTime.Now);
        public IntervalStats TwentyFourHourStats => ComputeIntervalStats(DateTime.Now.AddHours(-24), DateTime.Now);
        /// <summary>
        /// Before 01:00 the range is under an hour, so this returns all zeros.
        /// </summary>
        public IntervalStats TodayStats => ComputeIntervalStats(DateTime.Today, DateTime.Now);
    }
}
