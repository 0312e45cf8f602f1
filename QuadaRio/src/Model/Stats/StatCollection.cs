/*
 * Keeps an address's series in a dictionary and fetches missing data through the cloud API.
 * UpdateFrom sends raw data to an existing series as a new segment, or creates a series.
 * GetOrExpandSeries fetches the whole range when no series matches the key, and otherwise fetches
 * only the gaps the series reports. Failures inside GetSeries are logged and tracked, not thrown
 * to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadaRio.API;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Model.Stats {
    public class StatCollection : ModelObject, IEnumerable<StatSeries> {
        readonly Dictionary<string, StatSeries> allSeries = new Dictionary<string, StatSeries>();

        public Address Address { get; }

        /// <summary>
        /// Tries the exact dictionary key first, then the first series whose ExtraKey equals the
        /// key. It returns null if neither matches.
        /// </summary>
        public StatSeries this[string key] {
            get {
                if (!allSeries.TryGetValue(key, out var series)) {
                    return allSeries.Values.FirstOrDefault(s => s.ExtraKey == key);
                }
                return series;
            }
        }

        public StatCollection(Address address) : base(address.Cloud) {
            this.Address = address;
        }

        /// <summary>
        /// from and to become the new segment's bounds when given. Otherwise the segment spans its
        /// first to last point.
        /// </summary>
        internal void UpdateFrom(RawStatData rawData, DateTime? from = default, DateTime? to = default) {
            if (allSeries.TryGetValue(rawData.SeriesKey, out var series)) {
                series.AddSegment(rawData, from, to);
            } else {
                var newSeries = new StatSeries(this, rawData, from, to);
                allSeries[rawData.SeriesKey] = newSeries;
            }
        }

        public Task GetOrExpandSeries(string key, DateTime from, DateTime to) {
            var series = this[key];
            if (series == null) {
                return GetSeries(key, from, to);
            } else {
                return ExpandSeries(series, from, to);
            }
        }

        /// <summary>
        /// Every returned entry gets the same from and to, so an entry with no points still marks
        /// the whole range as covered. YieldGaps then does not report that range again.
        /// </summary>
        async Task GetSeries(string key, DateTime from, DateTime to) {
            if(to > DateTime.Now) to = DateTime.Now;
            try {
                var values = await this.Cloud.GetAddressStats(this.Address.Site.ID, this.Address.ID, key, from, to);
                foreach (var value in values) {
                    UpdateFrom(value, from, to);
                }
            } catch (Exception ex) {
                X2Log.WriteLine("GetSeries failed");
                X2Log.TrackError(ex, new Dictionary<string, string> {
                    {"Category", "GetSeries"},
                    {"Key", key},
                    {"From", from.ToInvariantString()},
                    {"To", to.ToInvariantString()}
                });
            }
        }

        async Task ExpandSeries(StatSeries series, DateTime from, DateTime to) {
            if (to > DateTime.Now) to = DateTime.Now;
            // The gaps are collected first because GetSeries adds segments to the SortedSet that
            // YieldGaps enumerates, and changing a SortedSet during enumeration throws.
            var gaps = series.YieldGaps(from, to).ToArray();
            foreach (var (start, end) in gaps) {
                // get data with a bit of padding around the edges
                await GetSeries(series.ExtraKey, start.AddSeconds(-1), end.AddSeconds(1));
            }
        }


        public IEnumerator<StatSeries> GetEnumerator() {
            return allSeries.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return allSeries.Values.GetEnumerator();
        }
    }
}
