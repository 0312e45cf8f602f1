/*
 * Represents a logged-in account: Login builds it from a Cloud session and user info, and the
 * Update commands refresh sites, customers and alarm centrals from the cloud, raising
 * PropertyChanged afterwards. Site objects are cached in allSites and reused by id across the user
 * and customer site lists, so both lists hand out the same instance for a given site. Four of the
 * five update commands share UpdateSemaphore; UpdateAlarmCentrals has none. Calls that change site
 * membership send the whole user configuration to the cloud and then rerun UpdateUserSites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;

using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Model
{
  public class User : ModelObject
  {
    public string UserName { get; }
    public IReadOnlyCollection<Right> Rights { get; private set; } = new List<Right>();
    public int CustomerID { get; private set; }
    public string Email { get; private set; }
    public string SMS { get; private set; }
    /// <summary>
    /// USER is granted to everyone, and holding ADMIN satisfies any right, so a user with only
    /// ADMIN passes HasRight for every value.
    /// </summary>
    public bool HasRight(Right right) => right == Right.USER || Rights.Contains(right) || Rights.Contains(Right.ADMIN);
    public bool HasAnyRight(params Right[] rights) => rights.Any(HasRight);
    private readonly List<Site> allSites = new List<Site>();
    public IReadOnlyCollection<Site> UserSites { get; private set; } = new Site[0];
    public IReadOnlyCollection<Site> CustomerSites { get; private set; } = new Site[0];
    public IReadOnlyCollection<AlarmCentralInfo> AlarmCentrals { get; private set; } = new AlarmCentralInfo[0];
    public IReadOnlyCollection<Customer> Customers { get; private set; } = new Customer[0];
    /// <summary>
    /// Culture-aware, case-insensitive comparer for the sv-SE culture, used only to sort customers
    /// by name.
    /// </summary>
    private static readonly IComparer<string> StringComparer = System.StringComparer.Create(CultureInfo.GetCultureInfo("sv-SE"), ignoreCase: true);
    public Customer OwnCustomer { get; private set; } = null;
    /// <summary>
    /// Ids of zero or below return null without scanning; otherwise a linear search over the cache,
    /// returning null when no site matches.
    /// </summary>
    public Site FindSite(int id) => id <= 0 ? null : allSites.FirstOrDefault(site => site.ID == id);

    public AsyncCommand UpdateUserSites { get; }
    public AsyncCommand UpdateCustomerSites { get; }
    public AsyncCommand UpdateAlarmCentrals { get; }
    public AsyncCommand UpdateCustomers { get; }
    public AsyncCommand UpdateOwnCustomers { get; }
    public AsyncCommandSemaphore UpdateSemaphore { get; } = new AsyncCommandSemaphore();

    /// <summary>
    /// Has no access modifier, so it is private and instances come only from Login. UserName is set
    /// once here, while AssignFrom can later refresh the other account fields.
    /// </summary>
    User(Cloud cloud, UserInfo user_info) : base(cloud)
    {
      UserName = user_info.UserName;
      AssignFrom(user_info);
      UpdateUserSites = new AsyncCommand(DoUpdateUserSites, semaphore: UpdateSemaphore);
      UpdateCustomerSites = new AsyncCommand(DoUpdateCustomerSites, semaphore: UpdateSemaphore);
      UpdateAlarmCentrals = new AsyncCommand(DoUpdateAlarmCentrals);
      UpdateCustomers = new AsyncCommand(DoUpdateCustomers, semaphore: UpdateSemaphore);
      UpdateOwnCustomers = new AsyncCommand(DoUpdateOwnCustomer, semaphore: UpdateSemaphore);
    }

    internal void AssignFrom(UserInfo user_info)
    {
      CustomerID = user_info.CustomerId;
      Email = user_info.Info.Email;
      SMS = user_info.Info.SMS;
      Rights = user_info.Info.Rights.ToList();
      // Passing null signals that every property may have changed.
      OnPropertyChanged(null);
    }

    public static async Task<User> Login(string username, string password)
    {
      var (cloud, user_info) = await Cloud.Login(username, password);
      return new User(cloud, user_info);
    }

    public async Task RedoLogin()
    {
      // Refreshes the account fields from a new login on the same Cloud; UserName is not touched.
      AssignFrom(await Cloud.RedoLogin());
    }

    public void Logout()
    {
      Cloud.Logout();
    }

    private async Task DoUpdateUserSites()
    {
      var raw_sites = await Cloud.GetUserSites();
      // UpdateSites is lazy, so ToArray is what forces the enumeration and the cache additions.
      // Sorting here uses default string ordering, not the sv-SE comparer used for customers.
      UserSites = UpdateSites(raw_sites).OrderBy(s => s.Name).ToArray();
      OnPropertyChanged("UserSites");
    }

    private async Task DoUpdateCustomerSites()
    {
      var raw_sites = await Cloud.GetCustomerSites();
      CustomerSites = UpdateSites(raw_sites).OrderBy(s => s.Name).ToArray();
      OnPropertyChanged("CustomerSites");
    }

    /// <summary>
    /// Iterator that reuses cached Site instances by id and creates and caches the missing ones; it
    /// does nothing until enumerated. Each site's AssignFrom is started but not awaited, so a
    /// returned site may not yet hold the new info.
    /// </summary>
    private IEnumerable<Site> UpdateSites(IEnumerable<SiteInfo> raw_sites)
    {
      foreach (var info in raw_sites)
      {
        Site site = FindSite(info.SiteID);
        if (site == null)
        {
          site = new Site(Cloud, info.SiteID);
          allSites.Add(site);
        }
        site.AssignFrom(info).FireAndForget();
        yield return site;
      }
    }

    private async Task DoUpdateAlarmCentrals()
    {
      AlarmCentrals = (await Cloud.GetAlarmCentrals());
      OnPropertyChanged("AlarmCentrals");
    }

    private async Task DoUpdateCustomers()
    {
      var infos = await Cloud.GetCustomers();
      List<Customer> customers = new List<Customer>();
      foreach (var info in infos)
      {
        // Existing Customer objects are matched by ID and reused so references held elsewhere stay
        // current; customers missing from the new result drop out of the list.
        var customer = (Customers.FirstOrDefault(c => c.ID == info.ID) ?? new Customer(this, info.ID));
        customer.AssignFrom(info);
        customers.Add(customer);
      }
      Customers = customers.OrderBy(c => c.Name, StringComparer).ToList();
      // Calls DoUpdateOwnCustomer directly rather than through its command, and raises Customers
      // only after the own customer is refreshed too.
      await DoUpdateOwnCustomer();
      OnPropertyChanged("Customers");
    }

    private async Task DoUpdateOwnCustomer()
    {
      var info = await Cloud.GetCustomer(CustomerID);
      // OwnCustomer is created once and afterwards updated in place.
      if (OwnCustomer == null)
        OwnCustomer = new Customer(this, CustomerID);
      OwnCustomer.AssignFrom(info);
      OnPropertyChanged("OwnCustomer");
    }

    public async Task ChangeEmail(string newEmail)
    {
      // The local value and notification change only after the cloud call completes; if it throws,
      // Email keeps its old value.
      await Cloud.ChangeUserInfo(email: newEmail);
      Email = newEmail;
      OnPropertyChanged("Email");
    }

    public async Task ChangeSMS(string newSms)
    {
      await Cloud.ChangeUserInfo(sms: newSms);
      SMS = newSms;
      OnPropertyChanged("SMS");
    }

    public async Task ChangePassword(string current_password, string new_password)
    {
      // Checks the current password by logging in a second session, changes the password through
      // that session, then ends both sessions, including this user's own Cloud.
      var (new_cloud, _) = await Cloud.Login(UserName, current_password);
      await new_cloud.ChangePassword(new_password);
      new_cloud.Logout();
      Cloud.Logout();
    }

    public async Task<(bool success, string message)> DeleteAccount(string password)
    {
      try
      {
        // Any exception is logged and reported as (false, "internal_error").
        return (await Cloud.DeleteSelf(password));
      }
      catch (Exception e)
      {
        X2Log.TrackError(e);
      }
      return (false, "internal_error");
    }

    public Task<SiteInfo> GetSiteInfoFromCode(string code) => Cloud.GetSiteFromCode(code);
    public Task<bool> UseSiteCode(string code) => Cloud.UseCode(code);

    public async Task<Site> CreateSite(string name, string description, string location)
    {
      var info = await Cloud.SaveNewSite(name, description, location);
      var site = new Site(Cloud, info.SiteID);
      site.AssignFrom(info).FireAndForget();
      allSites.Add(site);
      // Started without awaiting. Because the site was already added to allSites, the refresh
      // reuses this instance, but UserSites may not contain it yet when this method returns.
      UpdateUserSites.Execute();
      return site;
    }

    public async Task AddUserToSite(Site site)
    {
      // ConfigureUser receives the whole configuration, so the full site id list is rebuilt and
      // the current email, SMS and rights are sent along with it.
      var sites = UserSites.Select(s => s.ID).ToList();
      if (sites.Contains(site.ID))
        return; // Already exists
      sites.Add(site.ID);
      await Cloud.ConfigureUser(UserName, Email, SMS, Rights, sites);
      await UpdateUserSites.ExecuteAsync();
    }

    public async Task RemoveUserFromSite(Site site)
    {
      var sites = UserSites.Select(s => s.ID).ToList();
      if (!sites.Contains(site.ID))
        return; // Not there already
      sites.Remove(site.ID);
      await Cloud.ConfigureUser(UserName, Email, SMS, Rights, sites);
      await UpdateUserSites.ExecuteAsync();
    }

    public async Task<Customer> CreateCustomer(string name)
    {
      var info = await Cloud.CreateCustomer(name, null);
      var customer = new Customer(this, info.ID);
      customer.AssignFrom(info);
      // Appends and re-sorts locally instead of fetching the customer list again.
      Customers = Customers.Concat(new[] { customer }).OrderBy(c => c.Name, StringComparer).ToList();
      OnPropertyChanged("Customers");
      return customer;
    }

    public override void Dispose()
    {
      // Cached sites are disposed and cleared before the base object.
      allSites.DisposeAndClearItems();
      base.Dispose();
    }
  }
}
