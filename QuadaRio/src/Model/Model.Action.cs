/*
 * Models one configured action of a site: an address, a list of trigger strings and a list of
 * receivers, copied from an API action record and written back or removed through the cloud
 * client. AssignFrom resolves IDs through the owning site, so that site's addresses and receivers
 * should be loaded first. Save upserts the action and adopts the ID it returns, while Delete
 * resets the ID to -1, the value a new action starts with. Each of these steps raises a
 * property-change notification.
 */
namespace QuadaRio.Model
{
	using System;
	using System.Collections.Generic;
	using Xamarin.Forms;
	using System.Linq;
	using System.Threading.Tasks;

	public class Action : ModelObject
	{
		public List<string> Triggers { get; set; } = new List<string>();
		public List<Receiver> Receivers { get; set; } = new List<Receiver>();

		/// <summary>
		/// An ID of -1 marks an action that has not been stored yet.
		/// </summary>
		public Action(Site site)
			: base(site.Cloud)
		{
			Site = site;
			ID = -1;
		}

		/// <summary>
		/// Only the ID is copied here, so AssignFrom must follow to fill in the address, triggers
		/// and receivers.
		/// </summary>
		public Action(Site site, API.ActionInfo action_info)
			: base(site.Cloud)
		{
			Site = site;
			ID = action_info.ActionID;
		}

		public Site Site { get; }
		public int ID { get; private set; }
		public Address Address { get; set; }

		internal void AssignFrom(API.ActionInfo action_info)
		{
			Address = Site.FindAddress(action_info.AddressID);
			Triggers = action_info.Triggers;
			// Each receiver ID is resolved on the site, keeping the order of the API record.
			Receivers = action_info.ReceiverIDs.Select((id) => Site.FindReceiver(id)).ToList();
			// A null property name signals that every property may have changed.
			OnPropertyChanged(null);
		}

		public async Task Save()
		{
			// A missing address is sent as "*", and a -1 ID is passed for a new action, so the
			// returned ID replaces it.
			ID = await Cloud.UpsertAction(Site.ID, ID, Address?.ID ?? "*", Triggers.ToArray(), Receivers.Select((r) => r.ID).ToArray());
			OnPropertyChanged(nameof(ID));
		}

		public async Task Delete()
		{
			await Cloud.DeleteAction(Site.ID, ID);
			ID = -1;
			OnPropertyChanged(nameof(ID));
		}

		/// <summary>
		/// Pairs each filter, a category and kind joined by a colon, with a label id; the "*"
		/// entries stand for a whole category or all of them.
		/// </summary>
		public static readonly (string filter, string label_id)[] FilterOptionStrings = new[]
		{
			("*:*",										"status_all"),
			("alarm:*",									"status_all_alarms"),
			("fault:*",									"status_all_faults"),
			("prealarm:prealarm",						"status_prealarm"),
			("prealarm:fire",							"status_prealarm_fire"),
			("alarm:fire",								"status_alarm_fire"),
			("alarm:test",								"status_alarm_test"),
			("alarm:burglary",							"status_alarm_burglary"),
			("alarm:assault",							"status_alarm_assault"),
			("alarm:operational",						"status_alarm_operational"),
			("alarm:water",								"status_alarm_water"),
			("alarm:waterlevel",						"status_alarm_waterlevel"),
			("alarm:temperature",						"status_alarm_temperature"),
			("alarm:humidity",							"status_alarm_humidity"),
			("alarm:tamper",							"status_alarm_tamper"),
			("alarm:vibration",							"status_alarm_vibration"),
			("alarm:door_open_too_long",				"status_alarm_door_open_too_long"),
			("alarm:door_forced",						"status_alarm_door_forced"),
			("alarm:pressure",							"status_alarm_pressure"),
			("alarm:rms_vel_prewarning",				"status_alarm_rms_vel_prewarning"),
			("alarm:rms_vel_warning",					"status_alarm_rms_vel_warning"),
			("alarm:rms_vel_alarm",						"status_alarm_rms_vel_alarm"),
			("alarm:rms_acc_prewarning",				"status_alarm_rms_acc_prewarning"),
			("alarm:rms_acc_warning",					"status_alarm_rms_acc_warning"),
			("alarm:rms_acc_alarm",						"status_alarm_rms_acc_alarm"),
			("alarm:peak_acc_prewarning",				"status_alarm_peak_acc_prewarning"),
			("alarm:peak_acc_warning",					"status_alarm_peak_acc_warning"),
			("alarm:peak_acc_alarm",					"status_alarm_peak_acc_alarm"),
			("fault:power",								"status_fault_power"),
			("fault:battery",							"status_fault_battery"),
			("fault:ip",								"status_fault_ip"),
			("fault:gprs",								"status_fault_gprs"),
			("fault:comerr",							"status_fault_comerr"),
			("fault:sensor",							"status_fault_sensor"),
			("area:enabled",							"status_area_enabled"),
			("area:enabled_home",						"status_area_enabled_home"),
			("area:disabled",							"status_area_disabled"),
		};
	}
}
