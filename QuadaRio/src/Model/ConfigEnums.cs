/*
 * Holds the option sets of the enum-typed settings, one enum per setting. Most members set their
 * numbers explicitly. SyncHour's hours and all of MLTMachineType take their numbers from
 * declaration order, so moving a member there changes the number it stands for.
 */
namespace QuadaRio.Model
{
    // Options of the enum settings in ConfigTemplates. The server stores the number (the names of
    // MLTMachineType without their prefix); every name is also the option's translation key.

    /// <summary>
    /// Members 0 to 23 are the hour of day; sync_hour_off turns syncing off.
    /// </summary>
    public enum SyncHour
    {
        /// <summary>
        /// Implicit numbering makes each member's value its hour: sync_hour_0 is 0 and sync_hour_23
        /// is 23.
        /// </summary>
        sync_hour_0, sync_hour_1, sync_hour_2, sync_hour_3, sync_hour_4, sync_hour_5,
        sync_hour_6, sync_hour_7, sync_hour_8, sync_hour_9, sync_hour_10, sync_hour_11,
        sync_hour_12, sync_hour_13, sync_hour_14, sync_hour_15, sync_hour_16, sync_hour_17,
        sync_hour_18, sync_hour_19, sync_hour_20, sync_hour_21, sync_hour_22, sync_hour_23,
        /// <summary>
        /// 255 lies outside 0 to 23, so no hour collides with off.
        /// </summary>
        sync_hour_off = 255,
    }

    public enum DisableEnable
    {
        config_disable = 0,
        config_enable = 1,
    }

    public enum AreaType
    {
        area_none = 0,
        area_fire = 1,
        area_burglary = 2,
    }

    public enum InputAlarmType
    {
        config_input_alarm_none = 0,
        config_input_alarm_fire = 1,
        config_input_alarm_burglary = 2,
        config_input_alarm_assault = 3,
        config_input_alarm_operational = 4,
        config_input_alarm_water = 5,
    }

    public enum BurglaryType
    {
        config_burglary_instant = 0,
        config_burglary_delayed = 1,
    }

    public enum MLTMachineType
    {
        /// <summary>
        /// With no explicit values, motor is 0, pump 1, fan 2, compressor 3 and other 4.
        /// </summary>
        config_mlt_machine_motor,
        config_mlt_machine_pump,
        config_mlt_machine_fan,
        config_mlt_machine_compressor,
        config_mlt_machine_other,
    }

    public enum OutdoorUnit
    {
        config_outdoor_no = 0,
        config_outdoor_yes = 1,
    }

    public enum IncludeExclude
    {
        /// <summary>
        /// Unlike DisableEnable, 0 here is the inclusive choice and 1 the exclusive one.
        /// </summary>
        config_include = 0,
        config_exclude = 1,
    }

    /// <summary>
    /// LoRa spreading factors.
    /// </summary>
    public enum SpreadFactor
    {
        /// <summary>
        /// Each member's value is its factor, so SF9 is stored as 9, not as an index counted from
        /// 0.
        /// </summary>
        SF7 = 7, SF8 = 8, SF9 = 9, SF10 = 10, SF11 = 11, SF12 = 12,
    }

    public enum SmokeNTC
    {
        config_ntc_none = 0,
        config_ntc_internal = 1,
        config_ntc_external = 2,
    }

    public enum Nano2Type
    {
        config_nano2_motion = 0,
        config_nano2_door = 1,
        config_nano2_climate = 2,
        config_nano2_input = 3,
    }

    public enum NanoSenseType
    {
        config_sense_none = 0,
        config_sense_temperature = 1,
        config_sense_humidity = 2,
    }

    public enum InputDetectorType
    {
        config_input_digital = 0,
        config_input_analog = 1,
        config_input_pulse = 2,
    }

    public enum SmokeSirenMode
    {
        config_siren_off = 0,
        config_siren_on = 1,
    }

    public enum SmokeHeatMode
    {
        config_heat_mode_smoke_heat = 0,
        config_heat_mode_heat = 1,
    }

    public enum MLTVelocityFilterTypes
    {
        config_mlt_filter_off = 0,
        config_mlt_filter_on = 1,
    }

    public enum MLTAccelerationFilterTypes
    {
        /// <summary>
        /// This has the same names and numbers as MLTVelocityFilterTypes but is a separate type, so
        /// the two settings cannot take each other's values without a cast.
        /// </summary>
        config_mlt_filter_off = 0,
        config_mlt_filter_on = 1,
    }

    public enum Axis
    {
        config_mlt_axis_x = 0,
        config_mlt_axis_y = 1,
        config_mlt_axis_z = 2,
    }

    public enum MLTResamplingTypes
    {
        /// <summary>
        /// The numbers run opposite to the names: 0 is the 12khz member and 2 the 3khz one.
        /// </summary>
        config_mlt_resampling_12khz = 0,
        config_mlt_resampling_6khz = 1,
        config_mlt_resampling_3khz = 2,
    }
}
