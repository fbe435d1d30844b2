/*
 * Builds the settings screens from one preference XML resource and wires up how they behave. The
 * root screen, shown when there are no fragment arguments, holds a switch for each service, shows
 * or hides that service's settings entry, and starts or stops the web server and email-checker
 * threads. Nested screens open as new instances of this fragment with a "rootKey" argument, and
 * they get validation, auto-fill and a mail test. Summaries are captured from the XML, replaced
 * with current values, then kept current by a listener registered between OnResume and OnPause.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Preferences;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using MailKit;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;

namespace WorkTime.Fragments
{
	public class FragmentPrefMain : PreferenceFragmentCompat,
		ISharedPreferencesOnSharedPreferenceChangeListener
	{
		/// <summary>
		/// Holds each preference key with the summary text defined in the XML. It is captured
		/// before the summaries are overwritten, and updatePrefSummary falls back to it when a text
		/// field is empty. It is cleared at the start of each OnCreatePreferences, so rebuilding
		/// the screen adds no duplicates.
		/// </summary>
		List<KeyValuePair<string, string>> _listSummaries = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// There are two paths. With Arguments, the fragment shows the nested screen whose key was
		/// passed by OnNavigateToScreen. Without them, it shows the root screen key given by the
		/// framework.
		/// </summary>
		public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
		{
			// Marks the navigation menu item at index 3 as checked.
			App.navigationView.Menu.GetItem(3).SetChecked(true);
			_listSummaries.Clear();
			if (Arguments != null)
			{
				string key = Arguments.GetString("rootKey");
				SetPreferencesFromResource(Resource.Xml.preferences_main, key);
				// FillSummaryList must run before initSummary, because initSummary replaces each
				// summary with the current value and the XML text would otherwise be lost.
				FillSummaryList(PreferenceScreen);
				// The false argument keeps values already stored, so only keys never written get
				// their XML defaults.
				PreferenceManager.SetDefaultValues(Activity, Resource.Xml.preferences_main, false);
				initSummary(PreferenceScreen);
				Preference CheckEmailButton = FindPreference("CheckEmailButton");
				EditTextPreference SourceEmail = (EditTextPreference)FindPreference("SourceEmail");
				EditTextPreference SourceEmailPass = (EditTextPreference)FindPreference("SourceEmailPass");
				EditTextPreference SmtpServer = (EditTextPreference)FindPreference("SmtpServer");
				EditTextPreference SmtpPort = (EditTextPreference)FindPreference("SmtpPort");
				EditTextPreference ImapServer = (EditTextPreference)FindPreference("ImapServer");
				EditTextPreference ImapPort = (EditTextPreference)FindPreference("ImapPort");
				SwitchPreferenceCompat SslEnable = (SwitchPreferenceCompat)FindPreference("SslEnable");
				EditTextPreference PinCode = (EditTextPreference)FindPreference("PinCode");
				// Each lookup can return null, because a nested screen holds only some of these
				// keys. A handler is attached only when its preference exists on this screen.
				if (PinCode != null)
				{
					PinCode.PreferenceChange += delegate (object sender, Preference.PreferenceChangeEventArgs e)
					{
						string new_val = e.NewValue.ToString().Trim();
						// Accepts only a 23-character value that splits into exactly four parts on
						// '-'. Anything else just shows an error toast.
						if (new_val.Length == 23 && new_val.Split('-').Length == 4)
						{
							StaticVoids.ActPC(new_val);
							// Maps App.UCount to the text shown after the install message: 0 gives
							// "10", 1 gives "25", 2 gives "50", 3 gives a string resource, and any
							// other value gives "10". updatePrefSummary uses the same mapping.
							string rem_pcs = App.UCount == 0 ? "10" : App.UCount == 1 ? "25" : App.UCount == 2 ? "50" : App.UCount == 3 ? GetString(Resource.String.MaterialYou) : "10";
							PinCode.Summary = GetString(Resource.String.PinCodeInstall) + " " + rem_pcs;
						}
						else
						{
							App.MainActivity.RunOnUiThread(() =>
							{
								Toast.MakeText(App.MainActivity, GetString(Resource.String.PinCodeError), ToastLength.Long).Show();
							});
						}
					};
				}
				EditTextPreference TelegramPersBot = (EditTextPreference)FindPreference("TelegramPersBot");
				if (TelegramPersBot != null)
				{
					TelegramPersBot.PreferenceChange += delegate (object sender, Preference.PreferenceChangeEventArgs e)
					{
						string new_val = e.NewValue.ToString().Trim();
						// An empty value passes without a warning. Otherwise the token must be 8
						// to 10 digits, a colon, then 33 to 37 letters, digits, '_' or '-'. A
						// mismatch only shows a toast.
						if (new_val != null && !Regex.Match(new_val, "^[0-9]{8,10}:[a-zA-Z0-9_-]{33,37}$").Success && new_val != "")
						{
							App.MainActivity.RunOnUiThread(() =>
							{
								Toast.MakeText(App.MainActivity, App.MainActivity.GetString(Resource.String.TelegramBotToken), ToastLength.Long).Show();
							});
						}
					};
				}
				EditTextPreference KeepRowsCount = (EditTextPreference)FindPreference("KeepRowsCount");
				if (KeepRowsCount != null)
				{
					KeepRowsCount.PreferenceChange += delegate (object sender, Preference.PreferenceChangeEventArgs e)
					{
						string old_val = App.KeepRowsCount;
						string new_val = e.NewValue.ToString().Trim();
						// Entering "0" clears the history, shows a confirmation and sets the field
						// text back to the previous count. updatePrefSummary also turns a stored
						// "0" back into App.KeepRowsCount.
						if (new_val == "0")
						{
							StaticVoids.ClearHistory(true);
							StaticVoids.ShowToast(App.MainActivity.GetString(Resource.String.HistoryWasCleared));
							KeepRowsCount.Text = old_val;
						}
					};
				}
				SwitchPreferenceCompat UseBackCamera = (SwitchPreferenceCompat)FindPreference("UseBackCamera");
				if (UseBackCamera != null)
				{
					UseBackCamera.PreferenceClick += delegate (object sender, Preference.PreferenceClickEventArgs e)
					{
						// Checked already holds the state after the click. So GetCamRes receives
						// true when the switch has just been turned off and false when it has been
						// turned on.
						if (UseBackCamera.Checked)
						{
							StaticVoids.GetCamRes(App.MainActivity, false);
						}
						else
						{
							StaticVoids.GetCamRes(App.MainActivity, true);
						}
					};
				}
				SwitchPreferenceCompat GPSEnable = (SwitchPreferenceCompat)FindPreference("GPSEnable");
				if (GPSEnable != null)
				{
					GPSEnable.PreferenceClick += delegate (object sender, Preference.PreferenceClickEventArgs e)
					{
						if (GPSEnable.Checked)
						{
							// Turning GPS on without fine-location permission starts the
							// permission request, switches the preference back off and marks the
							// click handled. The user has to turn it on again after granting.
							if (Android.Support.V4.Content.ContextCompat.CheckSelfPermission(App.MainActivity, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
							{
								MainActivity.verifyStoragePermissions(App.MainActivity, "location");
								GPSEnable.Checked = false;
								e.Handled = true;
							}
						}
					};
				}
				if (CheckEmailButton != null)
				{
					CheckEmailButton.PreferenceClick += delegate (object sender, Preference.PreferenceClickEventArgs e)
					{
						CheckEmailButton.Summary = GetString(Resource.String.CheckingSettingsEmail);
						Android.App.ProgressDialog progressDialog = Android.App.ProgressDialog.Show(App.MainActivity, "", GetString(Resource.String.MWait));
						progressDialog.SetProgressStyle(Android.App.ProgressDialogStyle.Spinner);
						progressDialog.SetCancelable(true);
						progressDialog.SetCanceledOnTouchOutside(false);
						progressDialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
						progressDialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, progressDialog));
						// Each mail client can block for up to 30 seconds, so the check runs on a
						// new thread. The dialog and the button summary are updated back on the UI
						// thread.
						new Thread(delegate ()
						{
							bool isGoodEmailPrefs = SendTestEmail(
							SourceEmail.Text.Trim(),
							SourceEmailPass.Text.Trim(),
							SmtpServer.Text.Trim(),
							SmtpPort.Text.Trim(),
							ImapServer.Text.Trim(),
							ImapPort.Text.Trim(), SslEnable.Checked
							);
							App.MainActivity.RunOnUiThread(() => { progressDialog.Dismiss(); });
							App.MainActivity.RunOnUiThread(() =>
							{
								if (isGoodEmailPrefs)
								{
									CheckEmailButton.Summary = GetString(Resource.String.SettingsEmailIsCorrect);
									Toast.MakeText(App.MainActivity, GetString(Resource.String.SettingsEmailIsCorrect), ToastLength.Long).Show();
								}
								else
								{
									CheckEmailButton.Summary = GetString(Resource.String.SettingsEmailIsIncorrect);
									Toast.MakeText(App.MainActivity, GetString(Resource.String.SettingsEmailIsIncorrect), ToastLength.Long).Show();
								}
							});
						}).Start();
					};
				}
				if (SourceEmail != null)
				{
					SourceEmail.PreferenceChange += delegate (object sender, Preference.PreferenceChangeEventArgs e)
					{
						try
						{
							string new_val = e.NewValue.ToString().Trim();
							// MailAddress throws on a malformed address, and the empty catch below
							// then leaves the server fields unchanged.
							MailAddress address = new MailAddress(new_val);
							// For six listed hosts the server, port and SSL fields are filled in
							// automatically. Any other host is left for manual entry.
							if (address.Host == "mail.ru" || address.Host == "inbox.ru" || address.Host == "list.ru" || address.Host == "bk.ru" || address.Host == "yandex.ru" || address.Host == "gmail.com")
							{
								// These three hosts share one set of server names. For the other
								// listed hosts the names are built from the host itself, so host H
								// gives "smtp.H" and "imap.H".
								if (address.Host == "inbox.ru" || address.Host == "list.ru" || address.Host == "bk.ru")
								{
									SmtpServer.Text = "smtp.mail.ru";
									ImapServer.Text = "imap.mail.ru";
								}
								else
								{
									SmtpServer.Text = "smtp." + address.Host;
									ImapServer.Text = "imap." + address.Host;
								}
								// Ports 465 and 993 are paired with SslEnable switched on, so
								// SendTestEmail then connects with SslOnConnect.
								SmtpPort.Text = "465";
								ImapPort.Text = "993";
								SslEnable.Checked = true;
								// For this host a dialog shows a message with a URL. Linkify turns
								// the URL into a tappable span, and LinkMovementMethod lets the
								// TextView pass taps to it.
								if (address.Host == "gmail.com")
								{
									string s = @"<a href=\""https://www.google.com/settings/security/lesssecureapps\"" >" +
									@" https://www.google.com/settings/security/lesssecureapps</a>";
									string s1 = GetString(Resource.String.GmailMessage) + @" " + "\r\n\r\nhttps://www.google.com/settings/security/lesssecureapps";
									var str = new Android.Text.SpannableString(s1);
									Android.Text.Util.Linkify.AddLinks(str, Android.Text.Util.MatchOptions.All);
									TextView tv = new TextView(Activity);
									tv.TextFormatted = str;
									tv.SetPadding(20, 20, 20, 20);
									tv.MovementMethod = Android.Text.Method.LinkMovementMethod.Instance;
									Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder(Activity)
										.SetView(tv)
											.SetPositiveButton("OK", delegate (object sender1, DialogClickEventArgs args)
											{
											});
									var alertDialog = alertDialogBuilder.Create();
									alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
									alertDialog.Show();
									TextView title = (TextView)alertDialog.FindViewById(Resource.Id.alertTitle);
									if (title != null) title.MovementMethod = LinkMovementMethod.Instance;
								}
							}
						}
						catch (Exception)
						{

						}
					};
				}
			}
			else
			{
				// Root screen path: the service switches and their settings entries live here.
				SetPreferencesFromResource(Resource.Xml.preferences_main, rootKey);
				PreferenceManager.SetDefaultValues(Activity, Resource.Xml.preferences_main, false);
				FillSummaryList(PreferenceScreen);
				SwitchPreferenceCompat WebServerEnable = (SwitchPreferenceCompat)FindPreference("WebServerEnable");
				StaticVoids.InitIp();
				// Any failure in this block, such as a missing WebServerEnable preference, is
				// swallowed and the summary keeps its XML text.
				try
				{
					if (App.IpAddresses != null)
					{
						string ipaddress = "";
						foreach (var ip in App.IpAddresses)
						{
							ipaddress += "http://" + ip + ":43731, ";
						}
						if (ipaddress != "")
						{
							ipaddress = ipaddress.Trim().Substring(0, ipaddress.Trim().Length - 1);
							WebServerEnable.Summary = GetString(Resource.String.InstallProgramOnComputerLink) + " " + ipaddress;
						}
					}
				}
				catch { }
				SwitchPreferenceCompat EmailEnable = (SwitchPreferenceCompat)FindPreference("EmailEnable");
				SwitchPreferenceCompat FTPEnable = (SwitchPreferenceCompat)FindPreference("FTPEnable");
				SwitchPreferenceCompat WTSEnable = (SwitchPreferenceCompat)FindPreference("WTSEnable");
				SwitchPreferenceCompat TelegramEnable = (SwitchPreferenceCompat)FindPreference("TelegramEnable");
				Preference WebServerSets = FindPreference("WebServerSets");
				Preference EmailSets = FindPreference("EmailSets");
				Preference FTPSets = FindPreference("FTPSets");
				Preference WTSSets = FindPreference("WTSSets");
				Preference TelegramSets = FindPreference("TelegramSets");
				// Visibility is restored from the stored switch values before the click handlers
				// are attached.
				SetViewsVisible(WebServerEnable, WebServerSets);
				SetViewsVisible(EmailEnable, EmailSets);
				SetViewsVisible(FTPEnable, FTPSets);
				SetViewsVisible(WTSEnable, WTSSets);
				SetViewsVisible(TelegramEnable, TelegramSets);
				SetViewsEventClick(WebServerEnable, WebServerSets);
				SetViewsEventClick(EmailEnable, EmailSets);
				SetViewsEventClick(FTPEnable, FTPSets);
				SetViewsEventClick(WTSEnable, WTSSets);
				SetViewsEventClick(TelegramEnable, TelegramSets);
				PreferenceManager.SetDefaultValues(Activity, Resource.Xml.preferences_main, false);
				initSummary(PreferenceScreen);
			}
		}

		/// <summary>
		/// Sends a message from the account to itself with a new GUID in the subject, then returns
		/// true only if IMAP finds it among the unread inbox messages; the match is then marked
		/// read. Any exception shows its text in a toast and returns false. This includes a port
		/// that is not a number, a failed connection and a failed login.
		/// </summary>
		private bool SendTestEmail(string SourceEmail, string SourceEmailPass, string SmtpServer, string SmtpPort, string ImapServer, string ImapPort, bool SslEnable)
		{
			string logFile = App._tempdir.Path + "/imaplog.txt";
			try
			{
				string MessageSubject = System.Guid.NewGuid().ToString();
				MimeMessage message = new MimeMessage();
				message.From.Add(MailboxAddress.Parse(SourceEmail));
				message.To.Add(MailboxAddress.Parse(SourceEmail));
				message.Subject = GetString(Resource.String.MTest) + " (" + App.DeviceName + ") - " + GetString(Resource.String.MLetter) + " - " + MessageSubject;
				var bodybuilder = new BodyBuilder();
				bodybuilder.HtmlBody = "";
				bodybuilder.TextBody = "";
				message.Body = bodybuilder.ToMessageBody();
				using (var client = new MailKit.Net.Smtp.SmtpClient())
				{
					client.Timeout = 30000;
					// With SslEnable the connection is encrypted from the start. Otherwise
					// STARTTLS is used when the server offers it.
					client.Connect(SmtpServer, Convert.ToInt32(SmtpPort), SslEnable ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
					client.Authenticate(SourceEmail, SourceEmailPass);
					client.Send(message);
					client.Disconnect(true);
				}
				using (var client = new MailKit.Net.Imap.ImapClient())
				{
					client.Timeout = 30000;
					client.Connect(ImapServer, Convert.ToInt32(ImapPort), SslEnable ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
					client.Authenticate(SourceEmail, SourceEmailPass);
					var inbox = client.Inbox;
					inbox.Open(MailKit.FolderAccess.ReadWrite);
					var dsfolder = client.GetFolder(MailKit.SpecialFolder.Sent);
					IList<UniqueId> unseenIds;
					// The inbox is searched once, right after sending. The list is reversed so the
					// last IDs returned are checked first.
					unseenIds = inbox.Search(SearchQuery.NotSeen);
					List<UniqueId> newestFirst = new List<UniqueId>(unseenIds);
					newestFirst.Reverse();

					foreach (var uniqueId in newestFirst)
					{
						var received = inbox.GetMessage(uniqueId);
						// Matching on this run's GUID ignores earlier test messages.
						bool isMessage = received.Subject.Contains(MessageSubject);
						if (isMessage)
						{
							foreach (var mailbox in message.From.Mailboxes)
							{
								string fromName = mailbox.Name;
								string fromAddress = mailbox.Address;
							}
							var summaries = inbox.Fetch(new[] { uniqueId }, MailKit.MessageSummaryItems.Flags | MailKit.MessageSummaryItems.GMailLabels);
							// Marking the match Seen keeps it out of the next check's NotSeen
							// search.
							inbox.AddFlags(uniqueId, MailKit.MessageFlags.Seen, true);
							client.Disconnect(true);
							return true;
						}
					}
					client.Disconnect(true);
					return false;
				}
			}
			catch (Exception ex)
			{
				App.MainActivity.RunOnUiThread(() =>
				{
					Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
				});
				return false;
			}
		}

		/// <summary>
		/// Unregistering here means summary updates from preference changes stop while the fragment
		/// is paused. OnResume registers the listener again.
		/// </summary>
		public override void OnPause()
		{
			base.OnPause();
			ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(Activity);
			pref.UnregisterOnSharedPreferenceChangeListener(this);
		}

		public override void OnResume()
		{
			base.OnResume();
			App.CurrentFragmentNumber = 3;
			if (App.isNFC)
			{
				App.isNFC = false;
			}
			ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(Activity);
			pref.RegisterOnSharedPreferenceChangeListener(this);
		}

		/// <summary>
		/// Walks the preference tree depth-first. It descends into groups and records only leaf
		/// preferences, each with its key and current summary. A null argument is ignored.
		/// </summary>
		private void FillSummaryList(Preference p)
		{
			if (p == null) return;
			if (p is PreferenceGroup)
			{
				var pGroup = (PreferenceGroup)p;
				for (int i = 0; i < pGroup.PreferenceCount; i++)
					FillSummaryList(pGroup.GetPreference(i));
			}
			else
			{
				_listSummaries.Add(new KeyValuePair<string, string>(p.Key, p.Summary));
			}
		}

		/// <summary>
		/// Walks the same tree and refreshes every leaf through updatePrefSummary. A null argument
		/// is ignored there, because neither type check matches.
		/// </summary>
		private void initSummary(Preference p)
		{
			if (p is PreferenceGroup)
			{
				PreferenceGroup pGrp = (PreferenceGroup)p;
				for (int i = 0; i < pGrp.PreferenceCount; i++)
				{
					initSummary(pGrp.GetPreference(i));
				}
			}
			else
			{
				updatePrefSummary(p);
			}
		}

		/// <summary>
		/// Sets a summary from the preference's value and, for some keys, copies the value into App
		/// fields. A list shows its chosen entry. A text field shows its text, the captured XML
		/// summary when the text is empty, or "******" when the lowercased title contains the
		/// localized password word. Exceptions are swallowed, and the method also runs for each
		/// changed key.
		/// </summary>
		private void updatePrefSummary(Preference p)
		{
			try
			{
				if (p is ListPreference)
				{
					ListPreference listPref = (ListPreference)p;
					p.Summary = listPref.Entry;
				}
				if (p is EditTextPreference)
				{
					EditTextPreference editTextPref = (EditTextPreference)p;
					if (p.Key == "WebPassword")
					{
						App.WebPassword = editTextPref.Text.Trim();
					}
					if (p.Key == "PinCode")
					{
						// The PinCode summary comes from App.UCount and never shows the entered
						// text. The return skips the generic handling below.
						p.Title = GetString(Resource.String.PinCode) + " (DeviceID: " + App.DeviceID + ")";
						string rem_pcs = App.UCount == 0 ? "10" : App.UCount == 1 ? "25" : App.UCount == 2 ? "50" : App.UCount == 3 ? GetString(Resource.String.MaterialYou) : "10";
						p.Summary = GetString(Resource.String.PinCodeInstall) + " " + rem_pcs;
						return;
					}
					if (p.Key == "KeepRowsCount")
					{
						// Normalises the row limit. "0" becomes the previous App.KeepRowsCount,
						// non-numeric text becomes "100000", and numbers below 1000 are raised to
						// 1000. So "500" is stored as "1000", while "2500" is kept.
						if (editTextPref.Text.Trim() == "0")
						{
							editTextPref.Text = App.KeepRowsCount;
						}
						bool isNumber = long.TryParse(editTextPref.Text.Trim(), out long rowsCount);
						if (!isNumber) editTextPref.Text = "100000";
						else if (rowsCount < 1000) editTextPref.Text = "1000";
						App.KeepRowsCount = editTextPref.Text.Trim();
					}
					if (p.Key == "DeviceName")
					{
						// The name is cleaned by ReplaceChars before it goes into App.DeviceName,
						// which SendTestEmail puts in the subject.
						editTextPref.Text = ReplaceChars(editTextPref.Text.Trim());
						App.DeviceName = editTextPref.Text.Trim();
					}
					if (string.IsNullOrEmpty(editTextPref.Text))
					{
						// FirstOrDefault yields a pair with a null Value when the key was not
						// recorded, and that clears the summary.
						p.Summary = _listSummaries.FirstOrDefault(x => x.Key == p.Key).Value;
						return;
					}
					if (p.Title.ToString().ToLower().Contains(GetString(Resource.String.MPassword)))
					{
						p.Summary = "******";
						return;
					}
					else
					{
						p.Summary = editTextPref.Text;
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Replaces each of these twelve characters with a space: \ / * ? " &gt; &lt; | + [ ] and
		/// :. For example, "Desk/1:A" becomes "Desk 1 A". There is no trimming here.
		/// </summary>
		private string ReplaceChars(string instring)
		{
			string fileName = instring;
			fileName = fileName.Replace(@"\", " ");
			fileName = fileName.Replace(@"/", " ");
			fileName = fileName.Replace(@"*", " ");
			fileName = fileName.Replace(@"?", " ");
			fileName = fileName.Replace(@"""", " ");
			fileName = fileName.Replace(@">", " ");
			fileName = fileName.Replace(@"<", " ");
			fileName = fileName.Replace(@"|", " ");
			fileName = fileName.Replace(@"+", " ");
			fileName = fileName.Replace(@"[", " ");
			fileName = fileName.Replace(@"]", " ");
			fileName = fileName.Replace(@":", " ");
			return fileName;
		}

		/// <summary>
		/// Opens a nested screen by replacing this fragment in the same container with a new
		/// instance. The instance carries the screen key under "rootKey", which sends it down the
		/// Arguments path of OnCreatePreferences. The back stack entry lets Back return to the
		/// parent screen.
		/// </summary>
		public override void OnNavigateToScreen(PreferenceScreen preferenceScreen)
		{
			FragmentPrefMain mf = new FragmentPrefMain();
			Bundle args = new Bundle();
			args.PutString("rootKey", preferenceScreen.Key);
			mf.Arguments = args;
			FragmentManager.BeginTransaction()
					.Replace(Id, mf)
					.AddToBackStack(null).Commit();
		}

		/// <summary>
		/// Reads the switch from shared preferences, treating a never-stored key as off. The
		/// settings entry is shown only when the switch is on.
		/// </summary>
		void SetViewsVisible(SwitchPreferenceCompat _CheckView, Preference _PrefScreenView)
		{
			if (PreferenceManager.GetDefaultSharedPreferences(Activity).GetBoolean(_CheckView.Key, false))
			{
				_CheckView.Checked = true;
				_PrefScreenView.Visible = true;
			}
			else
			{
				_CheckView.Checked = false;
				_PrefScreenView.Visible = false;
			}
		}

		/// <summary>
		/// Checked holds the state after the click. Turning the web server on runs
		/// HttpServer.StartServer on a new thread while App._HttpListener is null, and otherwise
		/// starts the existing listener. Turning email on aborts any checker thread and starts a
		/// new one. Turning a switch off hides its entry and stops the listener or aborts the
		/// checker.
		/// </summary>
		void SetViewsEventClick(SwitchPreferenceCompat _CheckView, Preference _PrefScreenView)
		{
			_CheckView.PreferenceClick += delegate (object sender, Preference.PreferenceClickEventArgs e)
			{
				if (_CheckView.Checked)
				{
					_PrefScreenView.Visible = true;
					if (_CheckView.Key == "WebServerEnable")
					{
						if (App._HttpListener == null)
						{
							App._ThreadStartWebServer = new Thread(new ThreadStart(() =>
							{
								HttpServer.StartServer();
							}));
							App._ThreadStartWebServer.Start();
						}
						else
						{
							App._HttpListener.Start();
						}
					}
					if (_CheckView.Key == "EmailEnable")
					{
						if (App._ThreadStartEmailServer != null)
						{
							App._ThreadStartEmailServer.Abort();
						}
						App._ThreadStartEmailServer = new Thread(new ThreadStart(() =>
						{
							EmailChecker.StartEmailChecker();
						}));
						App._ThreadStartEmailServer.Start();
					}
				}
				else
				{
					_PrefScreenView.Visible = false;
					if (_CheckView.Key == "WebServerEnable" && App._HttpListener != null)
					{
						App._HttpListener.Stop();
					}
					if (_CheckView.Key == "EmailEnable" && App._ThreadStartEmailServer != null)
					{
						App._ThreadStartEmailServer.Abort();
					}
				}
			};
		}

		/// <summary>
		/// FindPreference returns null for keys that are not on the displayed screen, and
		/// updatePrefSummary then does nothing.
		/// </summary>
		public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
		{
			updatePrefSummary(FindPreference(key));
		}
	}
}
