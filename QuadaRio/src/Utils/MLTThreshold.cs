/*
 * Packs three thresholds (pre-warning, warning and alarm) into one BitVector32 and writes it as a
 * hex config string. MLTAxisThreshold groups three such sets (RMS velocity, RMS acceleration and
 * zero-peak acceleration) and joins their strings. Values are held as integer tenths, and each
 * setter clamps to its field's maximum. Edits can be staged in the Buffer properties, where -1
 * means unset, then committed with ApplyBuffer. The copy constructors let a caller stage edits on
 * a clone.
 */
using System;
using System.Collections.Specialized;

namespace QuadaRio.Utils
{
    public class MLTThresholdLevels
    {
        private BitVector32 _bv;

        private readonly bool _isVelocity;
        private readonly BitVector32.Section _alarm;
        private readonly BitVector32.Section _warn;
        private readonly BitVector32.Section _preWarn;

        /// <summary>
        /// Each maximum is the largest raw field value in tenths: acceleration pre-warning 1023
        /// gives 102.3, warning and alarm 2047 give 204.7, and every velocity field 255 gives 25.5.
        /// </summary>
        public decimal PreWarnMax => (decimal)(_isVelocity ? 255 : 1023) / 10M;
        public decimal WarnMax    => (decimal)(_isVelocity ? 255 : 2047) / 10M;
        public decimal AlarmMax   => (decimal)(_isVelocity ? 255 : 2047) / 10M;

        private static int ToInternal(decimal value, decimal max)
        {
            // The value is clamped, scaled and truncated toward zero: 12.34 becomes 123.4 and is
            // stored as 123 (12.3), and a negative value is stored as 0.
            return decimal.ToInt32(MathUtils.Clamp(value, 0, max) * 10);
        }
        private static decimal FromInternal(decimal value)
        {
            return value / 10;
        }

        public decimal PreWarn
        {
            get => FromInternal(_bv[_preWarn]);
            set => _bv[_preWarn] = ToInternal(value, PreWarnMax);
        }
        private decimal _preWarnBuffer = -1;
        public decimal PreWarnBuffer
        {
            get => _preWarnBuffer;
            // Only the upper bound is capped here; ApplyBuffer ignores values of -1 or below, and
            // a value between -1 and 0 is committed as 0.
            set => _preWarnBuffer = Math.Min(value, PreWarnMax);
        }

        public decimal Warn
        {
            get => FromInternal(_bv[_warn]);
            set => _bv[_warn] = ToInternal(value, WarnMax);
        }
        private decimal _warnBuffer = -1;
        public decimal WarnBuffer
        {
            get => _warnBuffer;
            set => _warnBuffer = Math.Min(value, WarnMax);
        }

        public decimal Alarm
        {
            get => FromInternal(_bv[_alarm]);
            set => _bv[_alarm] = ToInternal(value, AlarmMax);
        }
        private decimal _alarmBuffer = -1;
        public decimal AlarmBuffer
        {
            get => _alarmBuffer;
            set => _alarmBuffer = Math.Min(value, AlarmMax);
        }

        /// <summary>
        /// Velocity uses three 8-bit fields, 24 bits with alarm lowest; acceleration uses 10, 11
        /// and 11 bits, all 32 bits with pre-warning lowest, so the field order differs between the
        /// two modes.
        /// </summary>
        public MLTThresholdLevels(BitVector32 bv, bool isVelocity = false)
        {
            this._isVelocity = isVelocity;
            this._bv = bv;

            if (isVelocity)
            {
                //Velocity
                _alarm  = BitVector32.CreateSection(255);
                _warn   = BitVector32.CreateSection(255, _alarm);
                _preWarn = BitVector32.CreateSection(255, _warn);
            }
            else
            {
                //Acceleration
                _preWarn = BitVector32.CreateSection(1023);
                _warn  = BitVector32.CreateSection(2047, _preWarn);
                _alarm = BitVector32.CreateSection(2047, _warn);
            }
        }

        /// <summary>
        /// Copies the packed values and the staged buffers into a separate object, so edits to the
        /// copy leave the other unchanged.
        /// </summary>
        public MLTThresholdLevels(MLTThresholdLevels other) : this(new BitVector32(other._bv), other._isVelocity)
        {
            PreWarnBuffer = other.PreWarnBuffer;
            WarnBuffer = other.WarnBuffer;
            AlarmBuffer = other.AlarmBuffer;
        }

        public MLTThresholdLevels ApplyBuffer()
        {
            if (PreWarnBuffer > -1)
                PreWarn = PreWarnBuffer;
            if (WarnBuffer > -1)
                Warn = WarnBuffer;
            if (AlarmBuffer > -1)
                Alarm = AlarmBuffer;
            // All staging is cleared after the commit, so a second ApplyBuffer changes nothing.
            WarnBuffer = AlarmBuffer = PreWarnBuffer = -1;
            return this;
        }

        public string ToConfigString()
        {
            // Uppercase hex padded to 6 digits for velocity and 8 for acceleration; for example,
            // velocity with only an alarm of 1.0 (raw 10) gives "00000A".
            return _bv.Data.ToString("X").PadLeft(_isVelocity ? 6 : 8, '0');
        }
    }

    public class MLTAxisThreshold
    {
        public MLTThresholdLevels RMSVelocity { get; set; }
        public MLTThresholdLevels RMSAcceleration { get; set; }
        public MLTThresholdLevels ZeroPeakAcceleration { get; set; }

        public MLTAxisThreshold()
        {
            // Every threshold starts at 0, with no buffers staged.
            RMSVelocity = new MLTThresholdLevels(default, true);
            RMSAcceleration = new MLTThresholdLevels(default, false);
            ZeroPeakAcceleration = new MLTThresholdLevels(default, false);
        }

        public MLTAxisThreshold(
            MLTThresholdLevels rmsVel, MLTThresholdLevels rmsAcc, MLTThresholdLevels zeroPeak)
        {
            RMSVelocity = rmsVel;
            RMSAcceleration = rmsAcc;
            ZeroPeakAcceleration = zeroPeak;
        }

        public MLTAxisThreshold(MLTAxisThreshold other) : this(
            new MLTThresholdLevels(other.RMSVelocity),
            new MLTThresholdLevels(other.RMSAcceleration),
            new MLTThresholdLevels(other.ZeroPeakAcceleration))
        { }

        public MLTAxisThreshold ApplyBuffer()
        {
            RMSVelocity.ApplyBuffer();
            RMSAcceleration.ApplyBuffer();
            ZeroPeakAcceleration.ApplyBuffer();
            return this;
        }

        /// <summary>
        /// Fixed order of velocity, RMS acceleration and zero-peak acceleration, 6 + 8 + 8 = 22 hex
        /// characters.
        /// </summary>
        public string ToConfigString() => RMSVelocity.ToConfigString() + RMSAcceleration.ToConfigString() +
                                          ZeroPeakAcceleration.ToConfigString();
    }
}
