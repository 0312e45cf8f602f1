/*
 * Mirrors one customer record from the cloud, together with its sites and users. AssignFrom copies
 * a CustomerInfo into the properties, and Edit sends changes to the cloud and assigns the returned
 * info. The site and user lists change only through private setters that sort them, so fetched
 * lists and newly created entries both stay in name order. Update refreshes the user's customer
 * list and both lists at the same time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuadaRio.API;
using QuadaRio.Utils;

namespace QuadaRio.Model {

	public class Customer: ModelObject {
		public User User { get; }
		public int ID { get; }
		public int? ParentID { get; private set; } = null;
		public string Name { get; private set; } = null;
		public string CustomID { get; private set; } = null;
		public string ContactName { get; private set; } = null;
		public string ContactEmail { get; private set; } = null;
		public string ContactPhone { get; private set; } = null;
		/// <summary>
		/// Sorting in the setter orders every assignment, including appended lists; names compare
		/// case-insensitively, so "alm" sorts before "Bo".
		/// </summary>
		public IReadOnlyList<SiteInfo> Sites { get => _sites; private set { _sites = value.OrderBy(si => si.Name, StringComparer).ToArray(); OnPropertyChanged(nameof(Sites)); } }
		public IReadOnlyList<UserInfo> Users { get => _users; private set { _users=value.OrderBy(ui => ui.UserName, StringComparer).ToArray(); OnPropertyChanged(nameof(Users)); } }
		public AsyncCommand Update { get; }
		public AsyncCommand UpdateSites { get; }
		public AsyncCommand UpdateUsers { get; }

		private IReadOnlyList<SiteInfo> _sites = new SiteInfo[0];
		private IReadOnlyList<UserInfo> _users = new UserInfo[0];

		public Customer(User user, int id): base(user.Cloud) {
			User = user;
			ID = id;
			Update = new AsyncCommand(DoUpdate);
			UpdateSites = new AsyncCommand(DoUpdateSites);
			UpdateUsers = new AsyncCommand(DoUpdateUsers);
		}

		internal void AssignFrom(CustomerInfo info) {
			ParentID = info.ParentID;
			Name = info.Name;
			CustomID = info.CustomID;
			ContactName = info.ContactName;
			ContactEmail = info.ContactEmail;
			ContactPhone = info.ContactPhone;
			// A null property name tells listeners that every property may have changed.
			OnPropertyChanged(null);
		}

		public async Task Edit(string name = null, string customId = null, string contactName = null, string contactEmail = null, string contactPhone = null) =>
			AssignFrom(await Cloud.EditCustomer(ID, name, customId, contactName, contactEmail, contactPhone));

		/// <summary>
		/// Task.WhenAll starts all three refreshes together; if any one fails, the returned task
		/// faults.
		/// </summary>
		private Task DoUpdate() => Task.WhenAll(
			new Task[]{
				User.UpdateCustomers.ExecuteAsync(),
				UpdateSites.ExecuteAsync(),
				UpdateUsers.ExecuteAsync(),
			}
		);

		private async Task DoUpdateSites() {
			Sites = await Cloud.GetCustomerSites(ID);
		}

		private async Task DoUpdateUsers() {
			Users = await Cloud.GetCustomerUsers(ID);
		}

		public async Task<SiteInfo> CreateSite(string name) {
			var info = await Cloud.CreateCustomerSite(ID, name);
			// Assigning the combined list goes through the setter, so the new site is put in name
			// order without a refetch.
			Sites = Sites.Concat(new[]{info}).ToList();
			return info;
		}

		public async Task<UserInfo> CreateUser(string email) {
			var info = await Cloud.CreateCustomerUser(ID, email);
			Users = Users.Concat(new[]{info}).ToList();
			return info;
		}

		/// <summary>
		/// Swedish culture rules, ignoring case, used by both list setters.
		/// </summary>
		private static readonly IComparer<string> StringComparer = System.StringComparer.Create(CultureInfo.GetCultureInfo("sv-SE"), true);

	}

}
