/*
 * Saves each address's statistics for one site to gzip-compressed binary files under the local
 * application data folder, and loads them back. WriteCache writes one file per address. ReadCache
 * loads every file with the site's prefix, checks the header, rebuilds segments and hands them to
 * the address's StatCollection, where overlapping ranges merge. The format is positional: a
 * header, the series count, then for each series its three strings, its segments with bounds and
 * points, and an end marker. SerializeAddress and ReadCache(string) must change together, and
 * CacheVersion lets old files be skipped.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using QuadaRio.API;
using QuadaRio.Utils.Extensions;
using static System.Environment;

namespace QuadaRio.Model.Stats {
    public class StatCache {
        public const int CacheVersion = 1;

        public Site Site { get; }
        public string DataFolder { get; }

        public StatCache(Site site) {
            this.Site = site;
            this.DataFolder = Path.Combine(Environment.GetFolderPath(SpecialFolder.LocalApplicationData), "QuadaRio");
        }

        public void WriteCache() {
            Directory.CreateDirectory(DataFolder);
            foreach (var address in this.Site.Addresses) {
                // For site 7 and address "A1" this is "7-A1.stats.gz", which ReadCache's
                // "7-*.stats.gz" pattern matches.
                var path = Path.Combine(DataFolder, $"{this.Site.ID}-{address.ID}.stats.gz");
                var data = SerializeAddress(address);
                File.WriteAllBytes(path, data);
                X2Log.WriteLine($"Wrote {data.Length} bytes of cache data to {path}");
            }
        }

        byte[] SerializeAddress(Address address) {
            var stream = new MemoryStream();
            var gzip = new GZipStream(stream, CompressionLevel.Fastest);
            var bw = new BinaryWriter(gzip);
            // Header order is version, site ID, address ID, and the reader reads it back in that
            // order.
            bw.Write(CacheVersion);
            bw.Write(address.Site.ID);
            bw.Write(address.ID);
            var series_list = address.Stats.ToArray();
            bw.Write(series_list.Length);
            foreach (var series in series_list) {
                bw.Write(series.RawName);
                bw.Write(series.Description);
                bw.Write(series.ExtraKey);
                // Series and segments are snapshotted into arrays so each written count equals the
                // number of entries that follow.
                var segments = series.Segments.ToArray();
                bw.Write(segments.Length);
                foreach (var segment in segments) {
                    bw.Write(segment.From.ToUnixMs());
                    bw.Write(segment.To.ToUnixMs());
                    bw.Write(segment.Points.Length);
                    foreach (var pt in segment.Points) {
                        bw.Write(pt.DT.ToUnixMs());
                        bw.Write(pt.Value);
                    }
                }
                // The reader checks this marker after each series to tell whether it stayed
                // aligned with the data.
                bw.Write("Series End");
            }
            // ToArray returns only the bytes written, unlike GetBuffer's whole backing array.
            bw.Dispose();
            return stream.ToArray();
        }

        public void ReadCache() {
            // With no cache folder, nothing is loaded and the collections stay as they are.
            if (!Directory.Exists(DataFolder)) return;
            foreach (var file in Directory.EnumerateFiles(DataFolder, $"{this.Site.ID}-*.stats.gz")) {
                ReadCache(file);
            }
        }

        /// <summary>
        /// A version, site or unknown address mismatch returns before any data is added. A wrong
        /// marker returns too, but series read before it have already been merged into the address.
        /// </summary>
        void ReadCache(string path) {
            var data = File.ReadAllBytes(path);
            var ms = new MemoryStream(data);
            var gzip = new GZipStream(ms, CompressionMode.Decompress);
            var br = new BinaryReader(gzip);

            // read header
            var version = br.ReadInt32();
            if(version != CacheVersion) return;
            var site_id = br.ReadInt32();
            if(site_id != Site.ID) return;
            var address_id = br.ReadString();
            var address = Site.FindAddress(address_id);
            if(address == null) return;

            //read data
            var series_count = br.ReadInt32();
            for (int i = 0; i < series_count; i++) {
                var raw_name = br.ReadString();
                var description = br.ReadString();
                var extra_key = br.ReadString();
                var segment_count = br.ReadInt32();
                var segments = new DataSegment[segment_count];
                for (int j = 0; j < segment_count; j++) {
                    // Segment bounds are converted with FromUnixMs, while each point's time goes
                    // to DataPoint as the stored double, as in the raw-data DataSegment
                    // constructor.
                    var from = br.ReadDouble().FromUnixMs();
                    var to = br.ReadDouble().FromUnixMs();
                    var pts_count = br.ReadInt32();
                    var pts = new DataPoint[pts_count];
                    for (int k = 0; k < pts_count; k++) {
                        var pt_dt = br.ReadDouble();
                        var pt_val = br.ReadDouble();
                        pts[k] = new DataPoint(pt_dt, pt_val);
                    }
                    segments[j] = new DataSegment(from, to, pts);
                }
                var signalStr = br.ReadString();
                if (signalStr != "Series End") {
                    return;
                }
                // The first segment makes the series when the address has none under this key (the
                // file holds no type, so it is empty); each segment then merges into it.
                var key = extra_key + ":" + description;
                if (segment_count > 0 && address.Stats[key] == null)
                    address.Stats.UpdateFrom(new RawStatData { Name = raw_name, Type = "", Description = description, ExtraKey = extra_key, Data = new double[0, 2] },
                        segments[0].From, segments[0].To);
                // The indexer falls back to a series whose ExtraKey equals the key. If neither
                // matches, the null-conditional skips the segment. A series just created here
                // holds an empty segment spanning segments[0]'s bounds; it overlaps segments[0],
                // so adding segments[0] merges it away.
                foreach (var segment in segments)
                    address.Stats[key]?.AddSegment(segment);
            }
        }
    }
}
