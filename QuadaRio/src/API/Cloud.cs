/*
 * Wraps one session with a cloud REST API: a static Login tries each configured base address in
 * turn and returns a Cloud that owns an HttpClient whose cookie container keeps the session. Every
 * API method goes through a few form, multipart or query helpers into one SendAsync, which parses
 * the JSON reply. SendAsync turns error objects into CloudException, or into a silent re-login and
 * retry. A CancellationTokenSource and an active-request counter are shared by SendAsync,
 * RedoLogin and CancelRequests, so that a re-login can stop and drain in-flight requests before it
 * swaps in a fresh client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace QuadaRio.API
{
	/// <summary>
	/// Created only through Login or as AnonymousInstance; the private constructor builds the
	/// HttpClient at once, so each instance is ready to send as soon as it exists.
	/// </summary>
	public sealed class Cloud : IDisposable
	{
		/// <summary>
		/// Login reply: the user fields are inherited, and Status is "login_ok" on success, while
		/// ErrorCode and ErrorMessage describe a refusal.
		/// </summary>
		[Serializable]
		class LoginResponse : UserInfo
		{
			public string Status { get; set; }
			public string ErrorCode { get; set; }
			public string ErrorMessage { get; set; }
		}

		/// <summary>
		/// Error object recognised by SendAsync through its ErrorMessage key; ErrorCode is object
		/// because it may arrive as a JSON number or as a string naming an ErrorCodes value.
		/// </summary>
		public class ErrorResponse
		{
			public object ErrorCode { get; set; }
			public string ErrorMessage { get; set; }
			public string[] trace { get; set; }
		}

		/// <summary>
		/// Thrown inside SendAsync's parsing step only to reach its own catch, which logs in again
		/// and resends; it never leaves SendAsync.
		/// </summary>
		class LoginAndRetryException : Exception
		{
		}

		// QUADARIO_CLOUD_URL, when set, replaces both addresses (a cloud on this machine).
		static readonly string[] BaseAddresses = Environment.GetEnvironmentVariable("QUADARIO_CLOUD_URL") is string cloudUrl ? new[] { cloudUrl } : new[]
		{
			"https://login.primary-cloud.example/cloud/webapp_mobile/api/",
			"https://login.secondary-cloud.example/cloud/webapp_mobile/api/",
		};

		/// <summary>
		/// Uses the first address and null credentials, so it suits only calls that need no login;
		/// its rights stay unset because only Login assigns them.
		/// </summary>
		public static readonly Cloud AnonymousInstance = new Cloud(BaseAddresses[0], null, null);

		readonly string baseAddress;

		readonly string loggedInUsername;
		readonly string loggedInPassword;

		HttpClient client;

		/// <summary>
		/// Assigned only in Login after a successful reply; RedoLogin does not refresh it.
		/// </summary>
		Right[] userRights;

		/// <summary>
		/// Set each time response headers arrive in SendAsync, whatever the reply turns out to
		/// contain.
		/// </summary>
		public DateTime LastRequest { get; private set; }

		/// <summary>
		/// USER is granted without a lookup, and holding ADMIN grants every right.
		/// </summary>
		public bool HasRight(Right right) => right == Right.USER || userRights.Contains(right) || userRights.Contains(Right.ADMIN);
		/// <summary>
		/// True if any one of the rights is held; an empty argument list gives false.
		/// </summary>
		public bool HasRight(params Right[] rights) => rights.Any(HasRight);

		bool isDisposed;

		Cloud(string baseAddress, string username, string password)
		{
			this.baseAddress = baseAddress;

			this.loggedInUsername = username;
			this.loggedInPassword = password;

			this.CreateClient();
		}

		/// <summary>
		/// A new CookieContainer per client ties the server session to that client, which is why
		/// RedoLogin takes over the client of the new login rather than copying cookies. Passing
		/// true lets the HttpClient dispose the native handler with it.
		/// </summary>
		void CreateClient()
		{
			var cookies = new CookieContainer();
			var handler = DependencyService.Get<INativeHttpMessageHandlerProvider>().Get(cookies);
			this.client = new HttpClient(handler, true)
			{
				BaseAddress = new Uri(this.baseAddress),
				Timeout = TimeSpan.FromMinutes(1),
			};
		}

		/// <summary>
		/// Addresses are tried in order, each with a fresh instance. An explicit login_failed code
		/// stops the loop, since another server would give the same answer, and is raised with the
		/// server's message. An exception, such as a null reply from an empty body, is tracked and
		/// moves on to the next address. If no address succeeds, the result is server_error.
		/// </summary>
		public static async Task<(Cloud Instance, UserInfo Info)> Login(string username, string password)
		{
			int loginFailed = 0;
			string loginResponse = "";

			var properties = new Dictionary<string, string>()
			{
				{"Category", "Login"},
				{"Username", username},
			};

			foreach (string address in BaseAddresses)
			{
				try
				{
					var instance = new Cloud(address, username, password);
					// SendAsync hands a login_failed error back as a normal reply instead of
					// throwing, which is what lets ErrorCode be read below.
					var response = await instance.PostAsync<LoginResponse>("login", new Dictionary<string, string>
					{
						{ "u", username },
						{ "p", password },
					});

					if ( response.Status == "login_ok" )
					{
						X2Log.WriteLine($"Logged in as {response.UserName} ({response.Info.Email})");
						instance.userRights = response.Info.Rights;
						// UpdatePushToken catches its own errors, so a push token failure never
						// turns a good login into a failed one.
						await instance.UpdatePushToken();
						return (instance, response);
					}
					else
					{
						if ( response.ErrorCode == "login_failed" )
						{
							X2Log.WriteLine("login_failed!");
							loginFailed = 1;
							loginResponse = response.ErrorMessage;
							break;
						}
					}
				}
				catch ( Exception err )
				{
					X2Log.TrackError(err, properties);
				}
			}

			if ( loginFailed == 1 )
			{
				throw new CloudException(ErrorCodes.login_failed, loginResponse, additionalData: properties);
			}
			else
			{
				throw new CloudException(ErrorCodes.server_error, "Server inaccessible", additionalData: properties);
			}
		}

		/// <summary>
		/// Replaces this instance's client with that of a new login made with the stored
		/// credentials, so callers keep their Cloud reference.
		/// </summary>
		public async Task<UserInfo> RedoLogin()
		{
			// The check is true when the source is null or already cancelled, which means another
			// RedoLogin or CancelRequests is still in progress.
			if ( cts?.IsCancellationRequested != false )
				throw new Exception("Attempt concurrent Cloud.RedoLogin");

			// Cancels the shared token and waits until every counted request has finished, so that
			// none is still using the client when it is replaced.
			await CancelAndWait();

			try
			{
				X2Log.WriteLine("Redoing login...");
				var (cloud, userInfo) = await Login(loggedInUsername, loggedInPassword);
				client = cloud.client;
				// Detaches the client from the temporary instance, so that disposing that instance
				// cannot dispose the client now in use here.
				cloud.client = null;
				X2Log.WriteLine($"New login OK");
				return userInfo;
			}
			catch ( Exception err )
			{
				X2Log.WriteLine($"New login failed");
				X2Log.WriteError(err);
				// A failed re-login ends the app session as well, and the error is still passed to
				// the caller.
				App.Current.Context.Logout().FireAndForget();
				throw;
			}
			finally
			{
				// Runs on success and on failure; until this new source exists, SendAsync keeps
				// new requests waiting in its delay loop.
				cts = new CancellationTokenSource();
			}
		}

		/// <summary>
		/// Refreshes the push token through the current user's Cloud if one is logged in. Otherwise
		/// it logs in from stored credentials only for Login's push token side effect, and drops
		/// the returned instance. Every error is swallowed.
		/// </summary>
		public static async Task TryUpdatePushToken()
		{
			try
			{
				if (App.Current != null && App.Current.Context != null && App.Current.Context.User != null)
				{
					await App.Current.Context.User.Cloud.UpdatePushToken();
					return;
				}

				(string username, string password) = await Utils.SecureStorage.GetStoredCredentials();
				if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
				{
					return;
				}
				await Login(username, password);
			}
			catch (Exception)
			{

			}
		}

		public void Logout()
		{
			Dispose();
		}

		/// <summary>
		/// Idempotent: a second call returns at once. Pending requests are cancelled before
		/// disposal, and isDisposed makes SendAsync report replies that arrive later as canceled.
		/// </summary>
		public void Dispose()
		{
			if ( isDisposed )
				return;
			isDisposed = true;
			if ( client != null )
			{
				client.CancelPendingRequests();
				client.Dispose();
			}
			client = null;
		}

		/// <summary>
		/// Same drain as RedoLogin, followed by a fresh token source so that later requests can
		/// proceed.
		/// </summary>
		public async Task CancelRequests()
		{
			await CancelAndWait();
			cts = new CancellationTokenSource();
		}

		#region Basic http stuff

		/// <summary>
		/// Shared gate for all requests: while it is cancelled, SendAsync waits before it starts,
		/// and requests already in flight are aborted through its token.
		/// </summary>
		CancellationTokenSource cts = new CancellationTokenSource();
		/// <summary>
		/// A plain int counter; SendAsync rejects calls made off the main thread and adjusts the
		/// counter in its own steps.
		/// </summary>
		int activeRequests;

		/// <summary>
		/// Polls every 100 ms, so it returns only once activeRequests is zero. A caller that still
		/// counts itself as active would wait forever, which is why the retry path in SendAsync
		/// decrements before it calls RedoLogin.
		/// </summary>
		async Task CancelAndWait()
		{
			X2Log.WriteLine($"Cancelling requests...");
			cts.Cancel();
			while( activeRequests > 0 )
			{
				await Task.Delay(100);
			}
			X2Log.WriteLine($"All requests cancelled");
		}

		async Task<bool> Ping()
		{
			// The leading slash makes the path resolve against the host root rather than against
			// the API base path.
			var request = new HttpRequestMessage(HttpMethod.Head, "/");
			var response = await client.SendAsync(request);
			return response?.IsSuccessStatusCode ?? false;
		}

		/// <summary>
		/// Central request path. attempts counts earlier re-login retries, and retryCallback
		/// rebuilds the body when the original content cannot be sent twice. The result is the
		/// deserialized reply, or null for an empty body.
		/// </summary>
		async Task<T> SendAsync<T>(HttpRequestMessage message, int attempts = 0, Func<HttpContent> retryCallback = null) where T : class
		{
			if ( Application.Current.Dispatcher.IsInvokeRequired )
			{
				throw new CloudException(ErrorCodes.app_internal, "Cloud request off main thread not allowed");
			}
			while( this.cts.IsCancellationRequested ) await Task.Delay(100);
			// The counter is raised only after the wait loop, so a request held back by a pending
			// cancellation is never counted and never delays CancelAndWait.
			activeRequests++;
			bool decrementRequests = true;
			
			try
			{
				X2Log.WriteDebugLine($"{message.Method} {message.RequestUri} ...");
				// ResponseHeadersRead lets the method return once headers arrive; the body is read
				// inside the Task.Run below. The one-minute client timeout surfaces as
				// TaskCanceledException, which maps to canceled.
				var response = await client.SendAsync(
					message,
					HttpCompletionOption.ResponseHeadersRead,
					cts.Token
				);
				this.LastRequest = DateTime.Now;
				
				// Reading and parsing the body run on the thread pool. Exceptions thrown here,
				// LoginAndRetryException included, pass through the await into the catch blocks
				// below.
				var result = await Task.Run(async () =>
				{
					var responseString = (await response.Content.ReadAsStringAsync()).Trim();
					X2Log.WriteDebugLine($"{message.Method} {message.RequestUri} => {responseString}");
					if ( responseString.Length == 0 ) return default;
					var jtoken = JToken.Parse(responseString);
					// Only a JSON object with an ErrorMessage key counts as an error; arrays and
					// other objects go straight to deserialization.
					if ( jtoken is JObject o && o.ContainsKey("ErrorMessage") )
					{
						var err = jtoken.ToObject<ErrorResponse>();
						if( err?.trace != null && err.trace.Length > 0 )
						{
							foreach ( var line in err.trace )
							{
								X2Log.WriteDebugLine(line);
							}
						}
						switch ( err?.ErrorCode )
						{
							// Integer codes from Json.NET usually arrive as long; both types are
							// matched so that a 500 is recognised either way.
							case int or long:
								if ( Convert.ToInt64(err.ErrorCode) == 500 )
								{
									// attempts 0 and 1 trigger a retry, so a request is sent at
									// most three times: the call with attempts 2 throws instead.
									if ( attempts < 2 )
									{
										// auto re-login
										throw new LoginAndRetryException();
									}
								}
								throw new CloudException(
									ErrorCodes.server_error,
									err.ErrorMessage,
									additionalData: new Dictionary<string, string>()
									{
										{ "Category", "ServerError" },
										{ "ErrorCodeRaw", err.ErrorCode.ToString() }
									}
								);
							default:
								// A string code that names an ErrorCodes member becomes that code;
								// anything else, a missing code included, becomes unspecified with
								// the raw reply text.
								if( Enum.TryParse(err?.ErrorCode?.ToString(), out ErrorCodes code) )
								{
									switch( code )
									{
										case ErrorCodes.login_failed:
											// Returned rather than thrown so that Login can read
											// ErrorCode and ErrorMessage from its LoginResponse.
											return jtoken.ToObject<T>();
										case ErrorCodes.unauthorized:
											if ( attempts < 2 )
											{
												// auto re-login
												throw new LoginAndRetryException();
											}
											// Retries are used up, so the app session is ended and
											// the unauthorized CloudException below is still
											// thrown.
											App.Current.Context.Logout().FireAndForget();
											break;
									}
									throw new CloudException(code, responseString);
								}
								else
								{
									throw new CloudException(ErrorCodes.unspecified, responseString);
								}
						}
					}
					return jtoken.ToObject<T>();
				});
				// Logged out while the reply came in: the request counts as cancelled, like the
				// pending ones that Dispose cancels.
				if ( isDisposed )
					throw new OperationCanceledException();
				return result;
			}
			catch (LoginAndRetryException)
			{
				X2Log.WriteLine($"Request failed, retry...");
				// Decrements before RedoLogin, because CancelAndWait would otherwise wait on this
				// very request. The flag keeps the finally block from decrementing a second time.
				activeRequests--;
				decrementRequests = false;
				await RedoLogin();
				// A new message is built because an HttpRequestMessage cannot be sent twice; only
				// method, URI and content carry over. An exception from RedoLogin or from the
				// nested call propagates unchanged, since the catch blocks below do not handle
				// exceptions thrown from a sibling catch.
				var retryMessage = new HttpRequestMessage(message.Method, message.RequestUri)
				{
					Content = retryCallback?.Invoke() ?? message.Content
				};
				return await this.SendAsync<T>(retryMessage, attempts + 1, retryCallback);
			}
			// A request that failed after logout, such as one sent on the released client, counts
			// as cancelled too.
			catch ( Exception err ) when ( err is TaskCanceledException || err is OperationCanceledException || isDisposed )
			{
				X2Log.WriteLine($"Task cancel...");
				X2Log.WriteError(err);
				throw new CloudException(ErrorCodes.canceled, null, err);
			}
			catch ( CloudException err )
			{
				X2Log.WriteLine("Cloud error...");
				X2Log.TrackError(err,
					new Dictionary<string, string>
					{
						{ "Category", "Cloud" },
						{ "Method", $"{message.Method}" },
						{ "URI", $"{message.RequestUri}" },
					});
				throw;
			}
			catch ( HttpRequestException err )
			{
				X2Log.WriteLine("Http error...");
				throw new CloudException(ErrorCodes.app_internal, err: err, additionalData: new Dictionary<string, string>()
				{
					{ "Category", "Internal" },
					{ "Method", $"{message.Method}" },
					{ "URI", $"{message.RequestUri}" },
				});
			}
			catch ( Exception err )
			{
				X2Log.WriteLine("App error...");
				X2Log.WriteError(err);
				throw new CloudException(ErrorCodes.app_internal, err: err, additionalData: new Dictionary<string, string>()
				{
					{ "Category", "Internal" },
					{ "Method", $"{message.Method}" },
					{ "URI", $"{message.RequestUri}" },
				});
			}
			finally
			{
				if ( decrementRequests )
				{
					activeRequests--;
				}
			}
		}

		/// <summary>
		/// Each key is expanded into one pair per value, with both sides URL-encoded. For example,
		/// a=[1,2] and b=["x y"] give "a=1&amp;a=2&amp;b=x+y". A null or key-less collection leaves
		/// the endpoint unchanged.
		/// </summary>
		Task<T> GetAsync<T>(string endpoint, NameValueCollection queryValues = null) where T : class
		{
			if ( queryValues != null && queryValues.HasKeys() )
			{
				var query = string.Join("&", queryValues.AllKeys.SelectMany(queryValues.GetValues, (key, value) => WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value)));
				endpoint += $"?{query}";
			}

			var request = new HttpRequestMessage(
				HttpMethod.Get,
				endpoint);
			return SendAsync<T>(request);
		}

		Task<T> PostAsync<T>(string endpoint, Dictionary<string, string> values) where T : class
		{
			return SendAsync<T>(HttpMethod.Post, endpoint, values);
		}

		Task<T> PutAsync<T>(string endpoint, Dictionary<string, string> values) where T : class
		{
			return SendAsync<T>(HttpMethod.Put, endpoint, values);
		}

		Task<T> DeleteAsync<T>(string endpoint, Dictionary<string, string> values) where T : class
		{
			return SendAsync<T>(HttpMethod.Delete, endpoint, values);
		}

		/// <summary>
		/// Form-encoded body with an explicit UTF-8 charset. Without a retryCallback, a retry
		/// reuses this same content object.
		/// </summary>
		Task<T> SendAsync<T>(HttpMethod method, string endpoint, Dictionary<string, string> values) where T : class
		{
			var content = new FormUrlEncodedContent(values);
			content.Headers.ContentType.CharSet = Encoding.UTF8.WebName;
			var request = new HttpRequestMessage(method, endpoint)
			{
				Content = content
			};
			return SendAsync<T>(request);
		}

		/// <summary>
		/// The builder is kept as the retry callback so that a retry after re-login gets a freshly
		/// built multipart body.
		/// </summary>
		Task<T> PostAsync<T>(string endpoint, Action<MultipartFormDataContent> addContentFunc) where T : class
		{
			HttpContent SetContent()
			{
				MultipartFormDataContent requestContent = new MultipartFormDataContent();
				requestContent.Headers.ContentType.CharSet = Encoding.UTF8.WebName;

				addContentFunc(requestContent);

				return requestContent;
			}

			var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
			{
				Content = SetContent()
			};

			return SendAsync<T>(request, retryCallback: SetContent);

		}

		Task<T> GetAsync<T>(string endpoint, string key, string value) where T : class
		{
			return GetAsync<T>(endpoint, new NameValueCollection() {{key, value}});
		}

		Task<T> PostAsync<T>(string endpoint, string key, string value) where T : class
		{
			return PostAsync<T>(endpoint, new Dictionary<string, string>()
			{
				{key, value},
			});
		}

		/// <summary>
		/// Sends an empty form body, because the shared helper always builds one.
		/// </summary>
		Task<T> DeleteAsync<T>(string endpoint) where T : class
		{
			return DeleteAsync<T>(endpoint, new Dictionary<string, string>());
		}

		/// <summary>
		/// Runs after every successful Login, and on WPF it returns at once. The device id is
		/// generated once and then kept in Preferences, so repeated calls report the same device.
		/// Any failure is only logged.
		/// </summary>
		async Task UpdatePushToken()
		{


			if ( Device.RuntimePlatform == "WPF" )
				return;

			try
			{
				string device_id = Preferences.Get("DeviceID", "");
				if (string.IsNullOrWhiteSpace(device_id))
				{
					device_id = Guid.NewGuid().ToString();
					Preferences.Set("DeviceID", device_id);
				}

				var pushTokenProvider = DependencyService.Get<IPushTokenProvider>();

				// Without a registered provider there is no token to send, so no request is made.
				if (pushTokenProvider == null)
				{
					return;
				}
				string pushToken = await pushTokenProvider.GetPushToken();

				// Platform code sent to the server: "1" for Android, "2" for iOS and "0" for any
				// other platform.
				String os = "0";
				if (Device.RuntimePlatform == "Android")
				{
					os = "1";
				}
				else if (Device.RuntimePlatform == "iOS")
				{
					os = "2";
				}

				String os_version = String.Format($"{Device.RuntimePlatform} {DeviceInfo.Version}");
				String app_version = App.VersionString;
				var version = $"{app_version} / {os_version}";

				var values = new Dictionary<string, string>
				{
					{"deviceid", device_id},
					{"token", pushToken},
					{"user", this.loggedInUsername},
					{"os", os},
					{"os_version", os_version},
					{"app_version", app_version},
					{"version", version},
				};

				await PostAsync<JToken>("pushtoken", values);
				X2Log.WriteLine("UPDATED PUSH TOKEN : " + pushToken);
			}
			catch ( Exception ex )
			{
				X2Log.WriteLine("FAILED TO UPDATE PUSH TOKEN");
				X2Log.WriteError(ex);
			}
		}

		#endregion

		#region API

		class CreateAccountResponse
		{
			public string CreateAccount;
			public string Message;
		}

		/// <summary>
		/// The message shown is the server's Message if present, else the translation of the status
		/// code, else the raw code. Success requires the status to be exactly "OK".
		/// </summary>
		public async Task<(string Message, bool Success)> CreateAccount(string newUsername, string email, string phone, string password)
		{
			var values = new Dictionary<string, string>
			{
				{"u", newUsername},
				{"e", email},
				{"s", phone},
				{"p", password},
				{"locale", LocalizationResourceManager.Current.CurrentCulture.Name},
			};
			var response = await PostAsync<CreateAccountResponse>("createaccount", values);
			return (response.Message ?? App.TranslateCode(response.CreateAccount) ?? response.CreateAccount, response.CreateAccount == "OK");
		}

		/// <summary>
		/// Only non-null arguments are sent, yet a call with none of them still sends an empty PUT.
		/// Any reply other than an object with Status "ok" throws, carrying Reason when it is
		/// present.
		/// </summary>
		public async Task ChangeUserInfo(string email = null, string sms = null, string locale = null)
		{
			var args = new Dictionary<string, string>();
			if ( email != null )
				args.Add("e", email);
			if ( sms != null )
				args.Add("s", sms);
			if ( locale != null )
				args.Add("locale", locale);

			var response = await PutAsync<JToken>("self", args);
			if ( !(response is JObject o && o.ContainsKey("Status")) ||
				o.GetValue("Status").ToString() != "ok" )
			{
				throw new CloudException(ErrorCodes.unspecified, response is JObject o2 && o2.ContainsKey("Reason") ? o2.GetValue("Reason").ToString() : null);
			}
		}

		/// <summary>
		/// Reports failure through the tuple instead of throwing. A missing Reason gives an empty
		/// string, and a reply that is not an object with Status gives (false, "internal_error").
		/// </summary>
		public async Task<(bool Success, string Reason)> DeleteSelf(string password)
		{
			var response = await DeleteAsync<JToken>(
					"self",
					new Dictionary<string, string>()
					{
						{ "password", password },
					});

			if ( response is JObject o && o.ContainsKey("Status") )
			{
				var status = o.GetValue("Status")?.ToString();
				var reason = o.ContainsKey("Reason") ? o.GetValue("Reason")?.ToString() : "";

				return (status == "ok", reason);
			}
			else
            {
				return (false, "internal_error");
            }
		}

		public async Task ChangePassword(string newPassword)
		{
			var values = new Dictionary<string, string>
			{
				{"p", newPassword}
			};
			// The empty branch is the success case; only a reply that is not an object with Status
			// "ok" reaches the throw.
			if ( await PostAsync<JToken>("changepassword", values) is JObject o
				&& o.ContainsKey("Status")
				&& o.GetValue("Status").ToString() == "ok" )
			{
			}
			else
			{
				throw new CloudException(ErrorCodes.server_error);
			}
		}

		/// <summary>
		/// The reply is ignored; only errors raised by SendAsync reach the caller.
		/// </summary>
		public Task RequestPasswordEmail(string email)
		{
			var values = new Dictionary<string, string>
			{
				{"e", email}
			};
			return PostAsync<JToken>("forgotpassword", values);
		}

		public async Task ChangeForgottonPassword(string token, string password)
		{
			var values = new Dictionary<string, string>
			{
				{"t", token},
				{"p", password},
			};
			if ( await PostAsync<JToken>("resetpassword", values) is JObject o
				&& o.ContainsKey("Status")
				&& o.GetValue("Status").ToString() == "ok" )
			{
			}
			else
			{
				throw new CloudException(ErrorCodes.server_error);
			}
		}

		/// <summary>
		/// Rights and site ids travel as JSON arrays inside single form fields.
		/// </summary>
		public Task ConfigureUser(string username, string email, string sms, IEnumerable<Right> rights, IEnumerable<int> site_ids)
		{
			var values = new Dictionary<string, string>
			{
				{"username", username},
				{"email", email},
				{"sms", sms},
				{"rights_list", JsonConvert.SerializeObject(rights)},
				{"site_list", JsonConvert.SerializeObject(site_ids)},
			};
			return PostAsync<JToken>("configuser", values);
		}

		public Task<SiteInfo[]> GetUserSites()
		{
			return GetAsync<SiteInfo[]>("site");
		}

		public Task<SiteInfo[]> GetCustomerSites()
		{
			return GetAsync<SiteInfo[]>("customersites");
		}

		public Task<SiteInfo> GetSite(int id)
		{
			return GetAsync<SiteInfo>($"site/{id}");
		}

		public Task<SiteInfo.StatusInfo> GetSiteStatus(int id)
		{
			return GetAsync<SiteInfo.StatusInfo>($"site/{id}/status");
		}

		/// <summary>
		/// Only arguments that are set are sent, and a call with none of them makes no request.
		/// Failures are tracked and passed on to the caller.
		/// </summary>
		public async Task ConfigSite(int id, string name = null, string description = null, string location = null, string address = null, string city = null,
			Position coordinates = default(Position), string temp_set_point = null,
			GuestAccess? default_guest_access = null, bool? allow_guest_sms = null, IEnumerable<SiteInfo.DrawingInfo> drawings = null)
		{
			var values = new Dictionary<string, string>();
			if ( name != null )
				values["name"] = name;
			if ( description != null )
				values["description"] = description;
			if ( location != null )
				values["location"] = location;
			if ( address != null )
				values["address"] = address;
			if ( city != null )
				values["city"] = city;
			// A Position equal to the default counts as unset, so coordinates of exactly 0,0 are
			// never sent.
			if ( coordinates != default(Position) )
				values["coordinates"] = coordinates.FormatInvariant();
			if ( temp_set_point != null )
				values["tempsetpoint"] = temp_set_point;
			if ( default_guest_access.HasValue )
				values["predefinedaccess"] = default_guest_access.ToString();
			if ( allow_guest_sms.HasValue )
				values["allow_guest_sms"] = allow_guest_sms.Value ? "true" : "false";
			if ( drawings != null )
				values["drawings"] = JsonConvert.SerializeObject(drawings);
			if ( values.Count != 0 )
			{
				try
				{
					await PostAsync<JToken>($"site/{id}/config", values);
				}
				catch ( Exception err )
				{
					X2Log.TrackError(err);
					throw;
				}
			}
		}

		public Task<JToken> SaveAddressesToSite(int id, string payload)
		{
			var values = new Dictionary<string, string>()
			{
				{"address_list", payload },
			};
			return PostAsync<JToken>($"site/{id}/addaddress", values);
		}

		public Task RemoveAddressesFromSite(int site_id, string[] address_ids)
		{
			var values = new Dictionary<string, string>()
			{
				{"address_list", JsonConvert.SerializeObject(address_ids)},
			};
			return PostAsync<JToken>($"site/{site_id}/deladdress", values);
		}

		/// <summary>
		/// The multipart builder can run twice, once more on a re-login retry, so the stream is
		/// rewound each time; the stream must therefore be seekable. The reply must contain an
		/// Image key.
		/// </summary>
		public async Task<string> UploadDrawingImage(int siteId, int drawingId, Stream imageStream, string fileName)
		{

			var reply = await PostAsync<JToken>($"site/{siteId}/drawing/{drawingId}/image", content =>
			{
				imageStream.Seek(0, SeekOrigin.Begin);
				content.Add(new StreamContent(imageStream), "image", fileName);
			});
			return reply["Image"].ToObject<string>();
		}

		public Task DeleteDrawingImage(int siteId, int drawingId)
		{
			return DeleteAsync<JToken>($"site/{siteId}/drawing/{drawingId}/image");
		}

		public async Task<SiteUserInfo[]> GetSiteUsers(int id)
		{
			var site = await GetAsync<SiteInfo>("siteusers", "siteid", id.ToString());
			// An empty reply, or a site without a user list, gives an empty array instead of null.
			return site?.UserList ?? new SiteUserInfo[0];
		}

		public Task ConfigSiteUser(int id, string user, GuestAccess? access = null)
		{
			var values = new Dictionary<string, string>
			{
				{"user", user},
			};
			if ( access.HasValue )
				values["guestaccess"] = access.ToString();
			return PostAsync<JToken>($"site/{id}/configsiteuser", values);
		}

		public Task DeleteSiteUsers(int id, string[] users)
		{
			var values = new Dictionary<string, string>
			{
				{"user_list", JsonConvert.SerializeObject(users)}
			};
			return PostAsync<JToken>($"site/{id}/delsiteusers", values);
		}

		/// <summary>
		/// Takes two requests: the create call returns only the new ID, and the full site is then
		/// fetched by that ID.
		/// </summary>
		public async Task<SiteInfo> SaveNewSite(string name, string description, string location)
		{
			var values = new Dictionary<string, string>()
			{
				{"name", name},
				{"description", description},
				{"location", location },
			};
			var json = await PostAsync<JObject>("newsite", values);
			var id = json["ID"].ToObject<int>();
			return await GetSite(id);
		}

		public Task DeleteSite(int id)
		{
			return PostAsync<JToken>($"site/{id}/delsite", new Dictionary<string, string>());
		}

		public async Task<AddressInfo> FetchAddress(int siteId, string addressId)
		{
			string endpoint = $"site/{siteId}/address";
			var addresses = await GetAsync<AddressInfo[]>(endpoint, "address", addressId);
			// Any count other than one, zero included, is treated as an internal error rather than
			// being returned.
			if (addresses.Length != 1)
			{
				throw new CloudException(ErrorCodes.app_internal, $"Expected exactly one Address back from {endpoint}, got {addresses.Length}");
			}
			return addresses[0];
		}

		/// <summary>
		/// With fromChange set, only addresses changed since that time are asked for; with null,
		/// the full list is fetched.
		/// </summary>
		public Task<AddressInfo[]> GetSiteAddresses(int siteId, DateTime? fromChange)
		{
			var endpoint = $"site/{siteId}/address";
			var queryValues = new NameValueCollection();
			if ( fromChange != null )
			{
				queryValues.Add("from_last_change", fromChange.Value.ToUTCString());
			}
			return GetAsync<AddressInfo[]>(endpoint, queryValues);
		}

		public async Task<string> ExportAddresses(string payload, string email)
		{
			var postResult = await PostAsync<JToken>(
				"exportaddress",
				new Dictionary<string, string>()
				{
					{ "address_list", payload },
					{ "Email", email }
				});

			return postResult["Status"]?.ToString();
		}

		/// <summary>
		/// Errors are swallowed and give an empty array, while an empty reply body gives null.
		/// </summary>
		public async Task<S3File[]> GetAddressFiles(int siteId, string address)
		{
			var files = new S3File[0];
			try
			{
				files = await GetAsync<S3File[]>($"site/{siteId}/address/{address}/files");
			}
			catch ( Exception )
			{
			}
			return files;
		}

		public Task DeleteAddresses(int id, string[] address_list)
		{
			return PostAsync<JToken>($"site/{id}/deladdress", "address_list", JsonConvert.SerializeObject(address_list));
		}

		public async Task<AddressInfo> ScannedMacInfo(string id)
		{
			// Returns null when the server finds no match.
			return (await GetAsync<AddressInfo[]>("scannedmac", "address", id)).FirstOrDefault();
		}

		public async Task<(bool Success, string Time)> SyncAddresses(int id, string[] addressList)
		{
			var json = await PostAsync<JToken>($"site/{id}/addresses/sync", "address_list", JsonConvert.SerializeObject(addressList));
			// Success requires Status "ok"; Time is passed on as the server's string.
			return (json["Status"]?.ToString() == "ok", json["Time"]?.ToString());
		}

		public async Task<RawStatData[]> GetAddressStats(int site_id, string address_id, string type, DateTime from, DateTime to)
		{
			// Clamps the end of the range to the present, so a request up to tomorrow at noon is
			// sent as ending now.
			if ( to > DateTime.Now ) to = DateTime.Now;
			var endpoint = $"site/{site_id}/stats";
			var values = new NameValueCollection
			{
				{"address", address_id},
				{"type", type},
				{"datefrom", from.ToUTCString()},
				{"dateto", to.ToUTCString()},
			};
			var reply = await GetAsync<StatResponse>(endpoint, values);
			return reply.Series;
		}

		[Serializable]
		public class StatResponse
		{
			/// <summary>
			/// The reply names this field Address; the attribute maps it to AddressID.
			/// </summary>
			[JsonProperty("Address")]
			public string AddressID;

			public RawStatData[] Series;
		}

		public Task<StatResponse[]> GetSiteStats(int id, DateTime from, DateTime to)
		{
			if ( to > DateTime.Now ) to = DateTime.Now;
			var endpoint = $"site/{id}/sitestats";
			var values = new NameValueCollection
			{
				{"datefrom", from.ToUTCString()},
				{"dateto", to.ToUTCString()},
			};
			return GetAsync<StatResponse[]>(endpoint, values);
		}

		/// <summary>
		/// Command and address are path segments, and the optional argument is sent as the var form
		/// field.
		/// </summary>
		public Task ControlAddress(int site, string address, string command, string var = null)
		{
			var endpoint = $"site/{site}/address/{address}/control/{command}";
			var postValues = new Dictionary<string, string>
			{
				{"var", var}
			};
			return PostAsync<object>(endpoint, postValues);
		}

		[Serializable]
		class LogResponse
		{
			public int TotalLogCount { get; set; }
			public int ReturnedLogCount { get; set; }
			/// <summary>
			/// The server sends this array under the lowercase key logs.
			/// </summary>
			[JsonProperty("logs")]
			public LogEntry[] Logs { get; set; }
		}

		/// <summary>
		/// Paging: count is the page size and offset the number of entries skipped. The total is
		/// returned so that callers can tell how many pages remain.
		/// </summary>
		public async Task<(LogEntry[] Logs, int TotalLogCount)> GetSiteHistory(int site_id, int count = 500, int offset = 0)
		{
			var endpoint = $"site/{site_id}/logs?n={count}&o={offset}";
			var response = await GetAsync<LogResponse>(endpoint);
			return (response.Logs, response.TotalLogCount);
		}

		#region Actions

		public Task<ActionInfo[]> GetSiteActions(int id)
		{
			return GetAsync<ActionInfo[]>($"site/{id}/actions");
		}

		public Task<ReceiverInfo[]> GetSiteReceivers(int id)
		{
			return GetAsync<ReceiverInfo[]>($"site/{id}/receivers");
		}

		class NewIdResponse
		{
			public int ID { get; set; }
		}

		/// <summary>
		/// An id above zero adds action_id, updating that action; otherwise a new one is created.
		/// Either way the server's ID is returned.
		/// </summary>
		public async Task<int> UpsertAction(int site, int id, string address, string[] triggers, int[] receivers)
		{
			var body = new Dictionary<string, string>
			{
				{ "address", address },
				{ "trigger_list", JsonConvert.SerializeObject(triggers) },
				{ "receiver_list", JsonConvert.SerializeObject(receivers) },
			};
			if (id > 0)
			{
				body["action_id"] = id.ToString();
			}
			var json = await PostAsync<NewIdResponse>($"site/{site}/addaction", body);
			return json.ID;
		}

		/// <summary>
		/// Each contact becomes a JSON list with one entry, or an empty list when it is blank. For
		/// example, sms "123" and email " " give sms_list ["123"] and email_list [].
		/// </summary>
		public async Task<int> UpsertReceiver(int site, int id, string sms, string email, string push_user)
		{
			var sms_list = new List<string>();
			var email_list = new List<string>();
			var user_list = new List<string>();
			if (!string.IsNullOrWhiteSpace(sms))
			{
				sms_list.Add(sms);
			}
			if (!string.IsNullOrWhiteSpace(email))
			{
				email_list.Add(email);
			}
			if (!string.IsNullOrWhiteSpace(push_user))
			{
				user_list.Add(push_user);
			}
			var body = new Dictionary<string, string>
			{
				{ "sms_list", JsonConvert.SerializeObject(sms_list) },
				{ "email_list", JsonConvert.SerializeObject(email_list) },
				{ "user_list", JsonConvert.SerializeObject(user_list) },
			};
			if (id > 0)
			{
				body["receiver_id"] = id.ToString();
			}
			var json = await PostAsync<NewIdResponse>($"site/{site}/addreceiver", body);
			return json.ID;
		}

		public Task DeleteAction(int site, int action_id)
		{
			return PostAsync<JToken>(
				$"site/{site}/delaction",
				new Dictionary<string, string>()
				{
					{"action_id", action_id.ToString()}
				});
		}

		public Task DeleteReceiver(int site, int receiver_id)
		{
			return PostAsync<JToken>(
				$"site/{site}/delreceiver",
				new Dictionary<string, string>()
				{
					{"receiver_id", receiver_id.ToString()}
				});
		}

		#endregion

		/// <summary>
		/// Adds hw to the caller's dictionary, which keeps the entry afterwards. Add throws
		/// ArgumentException if hw is already there, so a dictionary cannot be passed twice.
		/// </summary>
		public Task ConfigAddress(int siteID, string addressID, Dictionary<string, string> values, bool hw)
		{
			var endpoint = $"site/{siteID}/address/{addressID}/config";
			values.Add("hw", hw ? "true" : "false");
			return PostAsync<JObject>(endpoint, values);
		}

		public Task ConfigAddressDrawing(int site_id, string address_id, int drawing_id)
		{
			var values = new Dictionary<string, string>()
			{
				{"drawing", drawing_id.ToString()},
			};
			return PostAsync<JToken>($"site/{site_id}/address/{address_id}/configadrdrawing", values);
		}

		public Task<SiteInfo> GetSiteFromCode(string code)
		{
			return GetAsync<SiteInfo>("requestcode", "code", code);
		}

		/// <summary>
		/// Returns true whenever the call completes; a rejected code arrives as a CloudException
		/// instead.
		/// </summary>
		public async Task<bool> UseCode(string code)
		{
			await PostAsync<JToken>("usecode", new Dictionary<string, string>()
			{
				{"code", code},
			});
			return true;
		}

		public async Task<(string ShareCode, string ExpireDate)> CreateSiteCode(int id, DateTime expire_date)
		{
			// The same string is sent and returned, so the caller shows exactly the date the
			// server received.
			var expireDate = expire_date.ToString("yyyy-MM-dd");

			var json = await GetAsync<JObject>($"site/{id}/sharesite", "expiredate", expireDate);
			var code = json["ShareID"]?.ToString();
			return (code, expireDate);
		}

		public Task DeleteSiteCode(int id)
		{
			// Uses the same sharesite endpoint as CreateSiteCode, with expiredate set to "0"
			// instead of a date.
			return GetAsync<JToken>($"site/{id}/sharesite", "expiredate", "0");
		}

		public Task ShareSiteCode(int id, string email)
		{
			return PostAsync<JToken>($"site/{id}/sendcode", new Dictionary<string, string>
			{
				{"email", email},
			});
		}

		#region Current Customer

		public Task<AlarmCentralInfo[]> GetAlarmCentrals()
		{
			return GetAsync<AlarmCentralInfo[]>("alarmcentrals");
		}

		#endregion

		#region Super Admin

		public Task<CustomerInfo[]> GetCustomers()
		{
			return GetAsync<CustomerInfo[]>("customer");
		}

		public Task<CustomerInfo> GetCustomer(int id)
		{
			return GetAsync<CustomerInfo>($"customer/{id}");
		}

		public Task<CustomerInfo> CreateCustomer(string name, string customId)
		{
			var values = new Dictionary<string, string>();
			// Blank or whitespace values are left out and the rest are trimmed; EditCustomer
			// follows the same rule, so these methods cannot set a field to empty.
			if ( !string.IsNullOrWhiteSpace(name) ) values["name"] = name.Trim();
			if ( !string.IsNullOrWhiteSpace(customId) ) values["custom_id"] = customId.Trim();
			return PostAsync<CustomerInfo>("customer", values);
		}

		/// <summary>
		/// Only fields with text are sent, so fields left null keep their stored values.
		/// </summary>
		public Task<CustomerInfo> EditCustomer(int id,
			string name = null, string customId = null, string contactName = null, string contactEmail = null, string contactPhone = null)
		{
			var values = new Dictionary<string, string>();
			if ( !string.IsNullOrWhiteSpace(name) ) values["name"] = name.Trim();
			if ( !string.IsNullOrWhiteSpace(customId) ) values["custom_id"] = customId.Trim();
			if ( !string.IsNullOrWhiteSpace(contactName) ) values["contact_name"] = contactName.Trim();
			if ( !string.IsNullOrWhiteSpace(contactEmail) ) values["contact_email"] = contactEmail.Trim();
			if ( !string.IsNullOrWhiteSpace(contactPhone) ) values["contact_phone"] = contactPhone.Trim();
			return PostAsync<CustomerInfo>($"customer/{id}", values);
		}

		public Task<SiteInfo[]> GetCustomerSites(int id)
		{
			return GetAsync<SiteInfo[]>($"customer/{id}/site");
		}

		public Task<SiteInfo> CreateCustomerSite(int id, string name)
		{
			return PostAsync<SiteInfo>($"customer/{id}/site", "name", name);
		}

		public Task<UserInfo[]> GetCustomerUsers(int id)
		{
			return GetAsync<UserInfo[]>($"customer/{id}/user");
		}

		public Task<UserInfo> CreateCustomerUser(int id, string email)
		{
			return PostAsync<UserInfo>($"customer/{id}/user", "email", email);
		}

		#endregion

		#endregion
	}
}
