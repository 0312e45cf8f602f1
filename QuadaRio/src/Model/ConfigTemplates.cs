using System;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace QuadaRio.Model {

	/// <summary>
	/// Static tables that set, per setting key, which cloud right is needed to edit it, which icon
	/// and editor are shown, and its default. The first constructor argument is true for every
	/// entry of SensorConfigs and false for every entry of CloudConfigs and UserInfo. Each name
	/// string is a key matched by the server and the device, so renaming one breaks the link to
	/// stored values, while moving entries changes only the order of the list.
	/// </summary>
	public static class ConfigTemplates {

		/// <summary>
		/// Settings kept in the cloud for each device. Entries with a default predicate appear only for
		/// devices that pass it, so the GWP type gets description and coordinates, while outdoor
		/// unit and both exclusion flags are hidden from it. Meter id and meter offset appear only
		/// for the energy flow, water flow and water alarm types. Name and the building, district,
		/// area and water tank fields need only the USER right; the rest need TECH_STAFF. Defaults
		/// are given either as a string or as a typed object, for example "0" for floor
		/// and the include value for the analyze and report flags. The pulse factors use four
		/// decimals and the meter offset three, so "{0:F3}" renders an offset of 12.5 as "12.500".
		/// Timeout is formatted with a localized minutes string, so its unit text follows the app
		/// language.
		/// </summary>
		public static readonly ConfigEntry[] CloudConfigs = new[]{
			new ConfigEntry(false, API.Right.USER, "name", "\uF031", new StringConfig(){}, new LocalizedString(() => Resources.I18n.Name), defaultValue: ""), // Name
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_description", "?", new StringConfig(){}, defaultValue: "", defaultPredicate: (addr) => addr.IsType(API.DeviceType.GWP)), // Description                  
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_location", "\uF59F", new StringConfig(){}, defaultValue: ""), // Site                         
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_coordinates", "\uF3C5", new LatLngConfig(){}, defaultValue: default(Position), defaultPredicate: (addr) => addr.IsType(API.DeviceType.GWP)), // Coordinates               
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_floor", "\uF5FD", new NumericConfig(){ StringFormat = "{0}" }, defaultValue: "0"), // Floor                        
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_area_type", "\uF66F", new EnumConfig<AreaType>(){}, defaultValue: AreaType.area_none), // Area type                    
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_input_alarm_type_in1", "\uF0F3", new EnumConfig<InputAlarmType>(){}), // Bell Detector on IN-1        
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_input_alarm_type_in2", "\uF0F3", new EnumConfig<InputAlarmType>(){}), // Bell Detector on IN-2
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_burglary_type", "\uF0F3", new EnumConfig<BurglaryType>(){}), // Burglary Alarm Type
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_anonymous_name", "\uF5B7", new StringConfig(){}), // Anonymous Name
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_input_pulse_factor_in1", "\uF83E", new NumericConfig(){ StringFormat = "{0:F4}", Integer = false, Decimals = 4 }), // Pulse Factor on IN-1
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_input_pulse_factor_in2", "\uF83E", new NumericConfig(){ StringFormat = "{0:F4}", Integer = false, Decimals = 4 }), // Pulse Factor on IN-2
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_mlt_machine_type", "\uF275", new EnumStringConfig<MLTMachineType>("config_mlt_machine_"){}, defaultValue: MLTMachineType.config_mlt_machine_other, defaultPredicate: address => address.IsMLT), // Machine type                 
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_outdoor_unit", "\uF1BB", new EnumConfig<OutdoorUnit>(){}, defaultValue: OutdoorUnit.config_outdoor_no, defaultPredicate: (addr) => !addr.IsType(API.DeviceType.GWP)), // Outdoor unit                 
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_exclude_analyze", "\uF05E", new EnumConfig<IncludeExclude>(){}, defaultValue: IncludeExclude.config_include, defaultPredicate: (addr) => !addr.IsType(API.DeviceType.GWP)), // Analyze service              
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_exclude_reports", "\uF05E", new EnumConfig<IncludeExclude>(){}, defaultValue: IncludeExclude.config_include, defaultPredicate: (addr) => !addr.IsType(API.DeviceType.GWP)), // Service reports              
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_meter_id", "\uF2C2", new StringConfig(){}, defaultValue: "", defaultPredicate: (addr) => addr.IsType(API.DeviceType.X2_EnergyFlow,API.DeviceType.X2_WaterFlow,API.DeviceType.X2_WaterAlarm)), // Meter id                     
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_meter_offset", "+", new NumericConfig(){ Integer=false, StringFormat="{0:F3}", Decimals=3 }, defaultValue: "0", defaultPredicate: (addr) => addr.IsType(API.DeviceType.X2_EnergyFlow,API.DeviceType.X2_WaterFlow,API.DeviceType.X2_WaterAlarm)), // Meter offset
			new ConfigEntry(false, API.Right.USER, "config_buildingnr", "\uF1AD", new StringConfig(){}), // Building number
			new ConfigEntry(false, API.Right.USER, "config_buildingname", "\uF1AD", new StringConfig(){}), // Building name
			new ConfigEntry(false, API.Right.USER, "config_district", "\uF279", new StringConfig(){}), // District 
			new ConfigEntry(false, API.Right.USER, "config_area1", "\uF24D", new StringConfig(){}), // Area 1
			new ConfigEntry(false, API.Right.USER, "config_area2", "\uF24D", new StringConfig(){}), // Area 2
			new ConfigEntry(false, API.Right.USER, "config_water_tank_height", "\uF30C", new NumericConfig(){ StringFormat = "{0} cm" }), // Tank height
			new ConfigEntry(false, API.Right.USER, "config_water_tank_diameter", "\uF362", new NumericConfig(){ StringFormat = "{0} cm" }), // Tank diameter
			new ConfigEntry(false, API.Right.USER, "config_water_tank_distance", "\uF362", new NumericConfig(){ StringFormat = "{0} cm" }), // Tank distance 
			new ConfigEntry(false, API.Right.USER, "config_min_water_percent", "\uF532", new PercentConfig(){}), // Minimum level
			new ConfigEntry(false, API.Right.USER, "config_max_water_percent", "\uF537", new PercentConfig(){}), // Maximum level
			new ConfigEntry(false, API.Right.USER, "config_min_water_temp", "\uF2CB", new TemperatureConfig(){}), // Minimum temperature
			new ConfigEntry(false, API.Right.USER, "config_max_water_temp", "\uF2C7", new TemperatureConfig(){}), // Max temperature
			new ConfigEntry(false, API.Right.TECH_STAFF, "config_timeout", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes }), // Time out
		};

		/// <summary>
		/// Settings written to the sensor itself. Radio, battery, poll and sensor type settings
		/// need ADMIN, most input, output, motion, aftertouch and machine settings need TECH_STAFF,
		/// and only limits, siren, heat mode, motion LED and accelerometer beep are open to USER.
		/// Where Factor is set, the stored value is divided by it for display and multiplied back
		/// on save. For example, a fallback frequency of 868100000 with Factor 1000000 shows as
		/// "868.100 MHz". A temperature offset of 50 with Factor 100 shows as "0.5 °C", and a
		/// pressure of 2500 with Factor 1000 shows as 2.50 Bar. Min and Max bound the edited value,
		/// such as poll times of at least 30, a multicast address within 0 to 65535 and an MLT
		/// alarm duration of 500 to 5000 ms.
		/// </summary>
		public static readonly ConfigEntry[] SensorConfigs = new[]{
			new ConfigEntry(true, API.Right.ADMIN, "config_tx_power", "\uF7C0", new NumericConfig(){StringFormat = "{0} dBm"}), // Tx Power                     
			new ConfigEntry(true, API.Right.ADMIN, "config_adr", "\uF7C0", new BoolConfig(){}), // ADR                          
			new ConfigEntry(true, API.Right.ADMIN, "config_fallback_sf", "\uF7C0", new EnumConfig<SpreadFactor>(){}), // "Fallback SF"                
			new ConfigEntry(true, API.Right.ADMIN, "config_fallback_freq", "\uF7C0", new NumericConfig(){ StringFormat = "{0:F3} MHz", Factor = 1000000.0, Integer = false, Decimals = 3 }), // Fallback frequency
			new ConfigEntry(true, API.Right.ADMIN, "config_ntc_type", "?", new EnumConfig<SmokeNTC>(){}), // NTC Type

			new ConfigEntry(true, API.Right.ADMIN, "config_master_polltime", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min=30 }), // Master poll time
			new ConfigEntry(true, API.Right.ADMIN, "config_confirmed_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min=0 }), // Confirmed time
			new ConfigEntry(true, API.Right.ADMIN, "config_spreadfactor", "\uF7C0", new EnumConfig<SpreadFactor>(){}), // Spread Factor

			new ConfigEntry(true, API.Right.ADMIN, "config_nano2_type", "\uF126", new EnumConfig<Nano2Type>(){}), // Nano2 Type
			new ConfigEntry(true, API.Right.ADMIN, "config_sense_type", "\uF126", new EnumConfig<NanoSenseType>(){}), // Sense Type

			new ConfigEntry(true, API.Right.ADMIN, "config_temp_offset", "\uF2C9", new NumericConfig(){ StringFormat = "{0:F1} °C", Factor = 100.0, Integer = false, Decimals = 1, Min=-1, Max=1 }), // Temperature offset
			new ConfigEntry(true, API.Right.ADMIN, "config_pressure_delay", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMilliseconds, Factor = 10.0 }), // Pressure delay
			new ConfigEntry(true, API.Right.ADMIN, "config_pressure_max", "\uF537", new NumericConfig()), // Pressure max

			new ConfigEntry(true, API.Right.ADMIN, "config_fire_poll_time", "\uF06D", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min=30 }), // Fire poll time
			new ConfigEntry(true, API.Right.ADMIN, "config_low_battery_level", "\uF243", new NumericConfig(){ StringFormat = "{0} millivolt" }), // Low battery level
			new ConfigEntry(true, API.Right.ADMIN, "config_low_power_level", "\uF1E6", new NumericConfig(){ StringFormat = "{0} volt" }), // Low power level
			new ConfigEntry(true, API.Right.ADMIN, "config_sabotage_delay_time", "\uF1DA", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min=1 }), // Sabotage delay time

			new ConfigEntry(true, API.Right.TECH_STAFF, "config_polltime", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min=30 }), // Poll time
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_sample_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min=1 }), // Sample time

			new ConfigEntry(true, API.Right.TECH_STAFF, "config_adc_sample_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min=1 }), // ADC sample (ADT) time
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_input_type_in1", "\uF83E", new EnumConfig<InputDetectorType>(){}), // Input 1 type                 
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_input_type_in2", "\uF83E", new EnumConfig<InputDetectorType>(){}), // Input 2 type                 
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_input_adc_limits_in1", "\uF83E", new StringConfig(){}), // Input 1 adc limits           
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_input_adc_limits_in2", "\uF83E", new StringConfig(){}), // Input 2 adc limits           
#pragma warning disable CS0618 // Måste finnas kvar för bakåtkompabilitet
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_alarm_delay_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min = 0 }), // Alarm delay time             
#pragma warning restore CS0618 // Måste finnas kvar för bakåtkompabilitet
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_accel_level", "\uF012", new NumericConfig(){}), // Accelerometer level           
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_use_accel", "\uF011", new BoolConfig(){}), // Use accelerometer            
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_use_sabotage", "\uF011", new BoolConfig(){}), // Sabotage Sensor              
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_vibration_alarm_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min = 0 }), // Vibration alarm time         
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_vibration_alarm_count", "#", new NumericConfig(){}), // Vibration alarm count        
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_voc_limit", "<", new NumericConfig(){StringFormat = "{0} ppb", Min = 250, Max = 60000}), // VOC limit
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_at_duration", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min = 1, Max = 255 }), // Aftertouch duration
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_at_wait", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min = 0, Max = 255 }), // Aftertouch wait
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_at_on_airquality", "\uF011", new BoolConfig(){}), // Aftertouch on airquality
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_at_on_powerloss", "\uF011", new BoolConfig(){}), // Aftertouch on powerloss
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_at_on_co2", "\uF011", new BoolConfig(){}), // Aftertouch on CO2

			new ConfigEntry(true, API.Right.TECH_STAFF, "config_output1_normal_high", "\uF011", new BoolConfig(){}), // Output 1 normal high         
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_output2_normal_high", "\uF011", new BoolConfig(){}), // Output 2 normal high         
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_output_12v_always_on", "\uF011", new BoolConfig(){}), // Output 12V always on         
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_output_led_blink", "\uF0EB", new BoolConfig(){}), // Output led blink             
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_multicast_address", "\uF519", new NumericConfig(){ Min = 0, Max = 65535 }), // Multicast address            
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_multicast_group", "\uF519", new NumericConfig(){ Min = 0, Max = 255 }), // Multicast group              
#pragma warning disable CS0618 // Måste finnas kvar för bakåtkompabilitet
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_motion_alarm_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min = 0 }), // Motion alarm time
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_motion_alarm_count", "#", new NumericConfig(){}), // Motion alarm count
#pragma warning restore CS0618 // Måste finnas kvar för bakåtkompabilitet
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_motion_analog_messure", "\uF011", new BoolConfig(){}), // Motion analog messure        
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_motion_analog_sample_time", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatSeconds, Min = 1 }), // Motion analog sample time    
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_motion_analog_threshold", "\uF532", new NumericConfig(){ Min = 0, Max = 2000 }), // Motion analog threshold      
			new ConfigEntry(true, API.Right.USER, "config_motion_led", "\uF0EB", new BoolConfig(){}), // Motion led
			new ConfigEntry(true, API.Right.USER, "config_min_temp", "\uF2CB", new TemperatureConfig(){}), // Minimum temperature           
			new ConfigEntry(true, API.Right.USER, "config_max_temp", "\uF2C7", new TemperatureConfig(){}), // Maximum temperature           
			new ConfigEntry(true, API.Right.USER, "config_min_humidity", "\uF532", new PercentConfig(){}), // Minimum humidity              
			new ConfigEntry(true, API.Right.USER, "config_max_humidity", "\uF537", new PercentConfig(){}), // Maximum humidity              
			new ConfigEntry(true, API.Right.USER, "config_min_pressure", "\uF532", new NumericConfig(){ StringFormat = "{0} Bar", Factor = 1000.0, Decimals=2, Integer = false, Min = 1, Max = 30}), // Minimum pressure              
			new ConfigEntry(true, API.Right.USER, "config_max_pressure", "\uF537", new NumericConfig(){ StringFormat = "{0} Bar", Factor = 1000.0, Decimals=2, Integer = false, Min = 1, Max = 30}), // Maximum pressure              
			new ConfigEntry(true, API.Right.USER, "config_siren_mode", "\uF0F3", new EnumConfig<SmokeSirenMode>{}), // Siren mode                  
			new ConfigEntry(true, API.Right.USER, "config_heat_only", "\uF7E5", new EnumConfig<SmokeHeatMode>{}), // Smoke heat only                 
			new ConfigEntry(true, API.Right.USER, "config_accel_beep", "\uF028", new NumericConfig(){}), // Upon triggering accelerometer
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_upload_interval", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min = 1, Max = 60 }), // Upload interval
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_upload_attempts", "\uF01E", new NumericConfig(){ Min = 0, Max = 100 }), // Upload attemps                
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_poll_sync_hour", "\uF017", new EnumSyncTime(){}), // Poll sync hour                

			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_block_time", "\uF05E", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMinutes, Min = 0, Max = 65535 }), // Block time
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_duration", "\uF017", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatMilliseconds, Min = 500, Max = 5000 }), // Alarm duration
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_auto_interval", "\uF2F2", new NumericConfig(){ StringFormat = Resources.I18n.TimeFormatHours, Min = 0, Max = 65535 }), // Auto start interval
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_10hz_filter", "\uF0B0", new EnumConfig<MLTVelocityFilterTypes>()), // 10Hz filter                   
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_500hz_filter", "\uF0B0", new EnumConfig<MLTAccelerationFilterTypes>()), // 500Hz filter               
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_axis", "\uF047", new EnumConfig<Axis>()), // Sensor axis                   
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_resampling", "\uF83E", new EnumConfig<MLTResamplingTypes>{ OrderBy = t => t.ToString(), Default = MLTResamplingTypes.config_mlt_resampling_12khz }), // Internal resampling            
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_tech_discard", "\uF1F8", new NumericConfig(){ StringFormat = "{0} ms", Min = 250, Max = 2500 }), // Techical log discard time      
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_tech_measure", "\uF2F2", new NumericConfig(){ StringFormat = "{0} ms", Min = 250, Max = 2500 }), // Techical log measure time      
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_thresholds", "\uE4BA", new MLTThresholdsConfig()), // Threshold values              
			new ConfigEntry(true, API.Right.TECH_STAFF, "config_mlt_triggers", "\uF04B", new MLTTriggerConfig()), // Trigger mode                  
		};

		/// <summary>
		/// Contact fields for a user; each StringConfig sets the on-screen keyboard matching the
		/// kind of text, so phone, mail and URL entry get their own layouts.
		/// </summary>
		public static readonly ConfigEntry[] UserInfo = new[]{
			new ConfigEntry(hw: false, right: API.Right.USER, key: "userinfo_tel", icon: "\uF095", kind: new StringConfig{ Keyboard = Keyboard.Telephone }), // Tel
			new ConfigEntry(hw: false, right: API.Right.USER, key: "userinfo_mail", icon: "\uF0E0", kind: new StringConfig{ Keyboard = Keyboard.Email }), // Mail
			new ConfigEntry(hw: false, right: API.Right.USER, key: "userinfo_free", icon: "\uF141", kind: new StringConfig{ Keyboard = Keyboard.Default }), // Free text
			new ConfigEntry(hw: false, right: API.Right.USER, key: "userinfo_url", icon: "\uF0C1", kind: new StringConfig{ Keyboard = Keyboard.Url }), // Url
		};
	}
}
