/*
 * Runs the main time-clock screen, where people are picked from a user list by tap, by typed
 * search submitted with Enter, or by a barcode read through a ZXing scanner fragment, and their
 * start and end events are written to the SQLite TimeSheet table with optional photo, GPS position
 * and network time. The selection paths (ListViewClick, AutoRegistration, AutoRegistrationZxing)
 * call UIUpdate, which reads today's rows to decide whether IN or OUT applies. The button
 * handlers, the photo timer and the scanner callback all finish in TimeRegistration. Most state is
 * shared through static App fields: CurrentUser (name, code, third field, earliest start, latest
 * end), ThisStart, WhoTake, Latitude/Longitude and scanFragment. OnResumeVoid rebuilds parameters,
 * the camera and the user list, in that order, each time the screen resumes; stored times are Unix
 * seconds plus 78319, and readers subtract the same offset.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.Media.Audiofx;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Preferences;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Views.InputMethods;
using Android.Widget;

using Java.Text;
using Java.Util;

using Mono.Data.Sqlite;

using Plugin.Geolocator;
using Plugin.Permissions;

using Ude;

using Xamarin.Essentials;

using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Android;

#endregion Using Directives

namespace WorkTime.Fragments
{
	/// <summary>
	/// Holds the widgets and the per-screen registration state; data that other screens and
	/// background threads need is kept in static App fields instead.
	/// </summary>
	public class FragmentMain : Android.Support.V4.App.Fragment
	{
		private Button Button_IN;
		private Button Button_OUT;
		private Button ButtonClearSearch;
		private Button ButtonSearch;
		/// <summary>
		/// Marks "no time found"; UIUpdate seeds _TimeIn/_TimeOut with it and compares against it
		/// to choose between IN and OUT.
		/// </summary>
		private string TextNotFix = "";
		/// <summary>
		/// Pattern for the history rows and the time labels; OnResumeVoid swaps in a date-and-time
		/// pattern when WorkPeriod is "2", and every replacement gets App.LocalTimeZone.
		/// </summary>
		private SimpleDateFormat _df = new SimpleDateFormat("HH:mm");
		private SimpleDateFormat _dfFull = new SimpleDateFormat("dd.MM.yyyy HH:mm");
		private HomeScreenAdapterUsers UsersAdapter;
		private HomeScreenAdapterHistory HistoryAdapter;
		/// <summary>
		/// Token for the current photo wait: each timer captures the value at start, and any later
		/// registration or scan assigns a new Guid, so an older timer finds a mismatch and does
		/// nothing.
		/// </summary>
		private string UnicID = "";
		private ListView listViewWorkers;
		private ListView listViewHistory;
		private TextView TextViewTime_IN;
		private TextView TextViewTime_OUT;
		/// <summary>
		/// Only the most recently created photo timer is referenced here; tmr_Elapsed stops and
		/// disposes whatever this field holds.
		/// </summary>
		private System.Timers.Timer tmr;
		private EditText EditTextSearchUser;
		private FrameLayout camera_preview;
		/// <summary>
		/// Index of the matched user in App.tableItemsUsers, read by the 100 ms delayed
		/// SetSelection posted after a match.
		/// </summary>
		private int currentPosition = 0;
		private ImageButton ImageButtonSettingMenu;
		private LinearLayout MainLinerlayoutButton;
		private LinearLayout MainLinerlayoutMain;
		private LinearLayout MainLinerlayoutFrame;
		/// <summary>
		/// Time of the last scanner registration; AutoRegistrationZxing ignores the same user again
		/// within 5 seconds of it.
		/// </summary>
		private DateTime LastZxingRegistration = DateTime.Now;
		/// <summary>
		/// Time of the last AutoRegistration call, matched or not; it gives the same 5-second
		/// suppression for typed input.
		/// </summary>
		private DateTime LastAutoRegistration = DateTime.Now;
		private LinearLayout linearLayoutSearch;
		/// <summary>
		/// Set only by UIUpdate from today's records; the registration paths read these two flags
		/// to pick ThisStart without looking at the real button state.
		/// </summary>
		private bool ButtonInEnable = false;
		private bool ButtonOutEnable = false;
		private ListView listViewSelect;
		/// <summary>
		/// Set by the menu item before the period popup opens: true makes the report thread open
		/// the file with Launcher, false hands it to Share.
		/// </summary>
		private bool IsOpenReport = false;
		private ProgressDialog progressDialog;
		private Android.Content.Res.Orientation orientation;
		/// <summary>
		/// Display rotation in degrees, written by InitCamScan; TimeRegistration uses it to choose
		/// how far to rotate the captured photo.
		/// </summary>
		private int degrees = 90;
		private ImageView imageChangeCam;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// Returns a fragment with an empty Arguments bundle, so code that reads Arguments finds a
		/// bundle rather than null.
		/// </summary>
		public static FragmentMain NewInstance()
		{
			FragmentMain fragment = new FragmentMain { Arguments = new Bundle() };
			return fragment;
		}

		/// <summary>
		/// Builds a 400 by 400 popup that lists the SelectDate periods; picking one builds an xlsx
		/// report for that period on a background thread, then shares it or opens it.
		/// </summary>
		private PopupWindow popupWindowSelect(Context context)
		{
			PopupWindow popupWindow = new PopupWindow(context);

			string[] SelectMenu = Resources.GetStringArray(Resource.Array.SelectDate);
			ArrayAdapter<string> adapter = new ArrayAdapter<string>(context, Android.Resource.Layout.SimpleListItem1, SelectMenu);

			listViewSelect = new ListView(context);
			listViewSelect.SetBackgroundColor(Resources.GetColor(Resource.Color.black));
			listViewSelect.Adapter = adapter;
			listViewSelect.ItemClick += (object sender, AdapterView.ItemClickEventArgs e) =>
			{
				// The dialog is stored in the field so that OnDestroy can still dismiss it if the
				// screen goes away mid-report.
				progressDialog = Android.App.ProgressDialog.Show(App.MainActivity, "", GetString(Resource.String.Messages_33));
				try
				{
					progressDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
					progressDialog.SetCancelable(true);
					progressDialog.SetCanceledOnTouchOutside(false);
					progressDialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
					progressDialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, progressDialog));
					progressDialog.CancelEvent += (sender1, e1) =>
					{
						App.MainActivity.RunOnUiThread(() =>
						{
							progressDialog.Dismiss();
						});
					};
					// SetDates turns the chosen list index into App._FD/App._TD, and SaveReport
					// builds the workbook for that range; a null stream means no report, so the
					// user gets a toast and the dialog closes before anything is written.
					App._ThreadMakeReport = new Thread(() =>
					{
						StaticVoids.SetDates(e.Position);
						MemoryStream outStream = null;
						outStream = StaticVoids.SaveReport(App._FD, App._TD, true, "REPORT_PASSWORD", false);
						if (outStream == null)
						{
							App.MainActivity.RunOnUiThread(() =>
							{
								Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_11), ToastLength.Long).Show();
							});

							App.MainActivity.RunOnUiThread(() =>
							{
								progressDialog.Dismiss();
							});
							return;
						}
						// The file goes to the temp directory as
						// WTR_<DeviceName>_<from>-<to>.xlsx, with both dates in dd.MM.yyyy, so a
						// new report for the same device and range overwrites the old one through
						// FileMode.Create.
						string fileName = App._tempdir.Path + "/WTR_" + App.DeviceName + "_" + String.Format("{0:dd.MM.yyyy}", App._FD) + "-" + String.Format("{0:dd.MM.yyyy}", App._TD) + ".xlsx";
						using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
						{
							outStream.CopyTo(fileStream);
						}
						App.MainActivity.RunOnUiThread(() =>
						{
							progressDialog.Dismiss();
						});
						// Raised only after the file has been written and the dialog closed; the
						// null-stream path returns before reaching it.
						App.IsSendReport = true;
						if (IsOpenReport)
						{
							Launcher.OpenAsync(new OpenFileRequest()
							{
								File = new ReadOnlyFile(fileName)
							});
						}
						else
						{
							Share.RequestAsync(new ShareFileRequest()
							{
								Title = fileName,
								File = new ShareFile(fileName)
							});
						}
					});
					App._ThreadMakeReport.Start();
					// Asks the media scanner to index the temp directory; this runs on the UI
					// thread right after the thread starts.
					MediaScannerConnection.ScanFile(App.MainActivity, new string[] { App._tempdir.Path }, null, null);
				}
				catch (Exception ex)
				{
					// Logging failures are swallowed so that the dialog is still dismissed.
					try
					{
						StaticVoids.SaveLog("Error report create (" + (App.CurrentUser) + "): " + ex.Message.Trim().Replace("\r\n", " "));
					}
					catch
					{
					}
					App.MainActivity.RunOnUiThread(() =>
					{
						progressDialog.Dismiss();
					});
				}
				// The popup closes on every path, and focus returns to the search box so the next
				// Enter-terminated input lands there.
				popupWindow.Dismiss();

				this.EditTextSearchUser.RequestFocus();
			};

			popupWindow.Focusable = true;
			popupWindow.Height = 400;
			popupWindow.Width = 400;

			popupWindow.ContentView = listViewSelect;

			return popupWindow;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Registers this instance as App._FragmentMain so other code can call UIUpdate,
			// OnResumeVoid and the other public methods on it.
			View view = inflater.Inflate(Resource.Layout.fragment_main, container, false);
			App.navigationView.Menu.GetItem(0).SetChecked(true);
			App._FragmentMain = this;
			camera_preview = view.FindViewById<FrameLayout>(Resource.Id.camera_preview);
			imageChangeCam = view.FindViewById<ImageView>(Resource.Id.imageChangeCam);
			// Flips between front and back camera, recalculates camera resolution, saves the
			// choice in default preferences, then calls OnResumeVoid so the scanner is rebuilt
			// with the new camera.
			imageChangeCam.Click += (object sender, EventArgs e) =>
			{
				if (App.UseBackCamera)
				{
					App.UseBackCamera = false;
					StaticVoids.GetCamRes(App.MainActivity, true);
				}
				else
				{
					App.UseBackCamera = true;
					StaticVoids.GetCamRes(App.MainActivity, false);
				}
				try
				{
					ISharedPreferences SPrefs = PreferenceManager.GetDefaultSharedPreferences(App.MainActivity);
					ISharedPreferencesEditor SEditor = SPrefs.Edit();
					SEditor.PutBoolean("UseBackCamera", App.UseBackCamera);
					SEditor.Apply();
				}
				catch
				{
				}
				OnResumeVoid(true, true);
			};
			ImageButtonSettingMenu = view.FindViewById<ImageButton>(Resource.Id.imageButtonMenu);
			ImageButtonSettingMenu.Click += (object sender, System.EventArgs e) =>
			{
				PopupMenu menu = new PopupMenu(App.MainActivity, ImageButtonSettingMenu);
				menu.Inflate(Resource.Menu.menu_top);
				// The createReport item is hidden unless manual sending is accepted; a failed
				// lookup leaves the menu as inflated.
				if (!App.ManualSendAccept)
				{
					try
					{
						IMenu m1 = menu.Menu;
						m1.FindItem(Resource.Id.createReport).SetVisible(false);
					}
					catch
					{
					}
				}
				// && binds tighter than ||, so updateUsers shows when FTP manual loading or WTS
				// manual loading is fully enabled.
				if (App.FTPEnable && App.FTPUserLoadManual || App.WTSEnable && App.WTSUserLoadManual)
				{
					try
					{
						IMenu m2 = menu.Menu;
						m2.FindItem(Resource.Id.updateUsers).SetVisible(true);
					}
					catch
					{
					}
				}
				menu.MenuItemClick += (s1, arg1) =>
				{
					if (arg1.Item.ItemId == Resource.Id.settings)
					{
						MainActivity.ListItemClicked(2);
					}
					else if (arg1.Item.ItemId == Resource.Id.showHistory)
					{
						MainActivity.ListItemClicked(3);
					}
					else if (arg1.Item.ItemId == Resource.Id.createReport)
					{
						IsOpenReport = false;
						PopupWindow pw = popupWindowSelect(App.MainActivity);
						pw.ShowAtLocation(MainLinerlayoutMain, GravityFlags.Center, 0, 0);
						try
						{
							var inputMethodManager = (InputMethodManager)App.MainActivity.GetSystemService(Context.InputMethodService);
							inputMethodManager.HideSoftInputFromWindow(App.MainActivity.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
						}
						catch
						{
						}
					}
					else if (arg1.Item.ItemId == Resource.Id.updateUsers)
					{
						Android.App.ProgressDialog progressDialog = Android.App.ProgressDialog.Show(App.MainActivity, "", GetString(Resource.String.Upload));
						progressDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
						progressDialog.SetCancelable(true);
						progressDialog.SetCanceledOnTouchOutside(false);
						progressDialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
						progressDialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, progressDialog));
						progressDialog.CancelEvent += (sender1, e1) =>
						{
							App.MainActivity.RunOnUiThread(() =>
							{
								progressDialog.Dismiss();
							});
						};
						// WTS loading takes priority over FTP, and WTS errors are swallowed; when
						// neither is enabled the dialog closes at once. After a load the list is
						// rebuilt with OnResumeVoid(false, true) on the UI thread, unless the
						// login page is showing.
						App._ThreadLoadUsers = new Thread(async () =>
						{
							try
							{
								if (App.WTSEnable && App.WTSUserLoadManual)
								{
									try
									{
										App.MainActivity.RunOnUiThread(() =>
										{
											progressDialog.SetMessage(GetString(Resource.String.WTSinformServer));
										});
										StaticVoids.WTSLoadVoid("users.xls");
									}
									catch
									{
									}
								}
								else if (App.FTPEnable && App.FTPUserLoadManual)
								{
									StaticVoids.FTPLoadVoid("users.xls");
								}
								else
								{
									App.MainActivity.RunOnUiThread(() =>
									{
										progressDialog.Dismiss();
									});
									return;
								}
								App.MainActivity.RunOnUiThread(() =>
								{
									progressDialog.Dismiss();
								});
								if (!App.IsLoginPageShow)
								{
									App.MainActivity.RunOnUiThread(() =>
									{
										OnResumeVoid(false, true);
									});
								}
							}
							catch (Exception ex)
							{
								// Errors from the FTP load or the rebuild are logged, and the
								// dialog is still dismissed.
								StaticVoids.SaveLog("Error load users: " + ex.Message.Trim().Replace("\r\n", " "));
								App.MainActivity.RunOnUiThread(() =>
								{
									progressDialog.Dismiss();
								});
							}
						});
						App._ThreadLoadUsers.Start();
					}
					else if (arg1.Item.ItemId == Resource.Id.createReport_Share)
					{
						IsOpenReport = true;
						PopupWindow pw = popupWindowSelect(App.MainActivity);
						// -2 is the wrap-content layout mode for both dimensions, which the window
						// manager then uses in place of the explicit size; the 1-pixel values
						// replace the 400 defaults set in popupWindowSelect.
						pw.SetWindowLayoutMode(-2, -2);
						pw.Height = 1;
						pw.Width = 1;
						pw.ShowAtLocation(MainLinerlayoutMain, GravityFlags.Center, 0, 0);
						try
						{
							var inputMethodManager = (InputMethodManager)App.MainActivity.GetSystemService(Context.InputMethodService);
							inputMethodManager.HideSoftInputFromWindow(App.MainActivity.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
						}
						catch
						{
						}
					}
					else if (arg1.Item.ItemId == Resource.Id.restartApp)
					{
						// Restarts by finishing the activity and launching a fresh MainActivity as
						// a new launcher task.
						App.MainActivity.Finish();
						var refresh = new Intent(App.MainActivity, typeof(MainActivity));
						refresh.SetAction(Intent.ActionMain);
						refresh.SetFlags(ActivityFlags.NewTask);
						refresh.AddCategory(Intent.CategoryLauncher);
						App.MainActivity.StartActivity(refresh);
					}
				};
				menu.Show();
			};
			TextViewTime_IN = view.FindViewById<TextView>(Resource.Id.textViewTimeIN);
			TextViewTime_OUT = view.FindViewById<TextView>(Resource.Id.textViewTimeOUT);

			EditTextSearchUser = view.FindViewById<EditText>(Resource.Id.editTextSearchUser);
			EditTextSearchUser.KeyPress += (object sender, View.KeyEventArgs e) =>
			{
				// Enter on key-down with non-empty text submits the text: the box is cleared
				// first, then AutoRegistration runs on the UI thread. Other keys are left
				// unhandled so the EditText still receives them.
				if (e.Event.Action == KeyEventActions.Down && e.KeyCode == Keycode.Enter && EditTextSearchUser.Length() > 0)
				{
					string str = EditTextSearchUser.Text;
					EditTextSearchUser.Text = "";
					AutoRegistration(str);
				}
				else
				{
					e.Handled = false;
				}
			};
			Button_IN = view.FindViewById<Button>(Resource.Id.buttonIN);
			Button_IN.Click += SaveWorkStart;
			Button_OUT = view.FindViewById<Button>(Resource.Id.buttonOUT);
			Button_OUT.Click += SaveWorkEnd;
			ButtonClearSearch = view.FindViewById<Button>(Resource.Id.buttonClearSearch);
			// Resets the selection and runs the adapter filter with the now-empty text.
			ButtonClearSearch.Click += (object sender, EventArgs e) =>
			{
				EditTextSearchUser.Text = "";
				ClearViews();
				UsersAdapter.Filter.InvokeFilter(EditTextSearchUser.Text);
			};
			ButtonSearch = view.FindViewById<Button>(Resource.Id.buttonSearch);
			ButtonSearch.Click += SearchClick;

			listViewHistory = view.FindViewById<ListView>(Resource.Id.listViewHistory);
			listViewHistory.ChoiceMode = ChoiceMode.Single;
			HistoryAdapter = new HomeScreenAdapterHistory(App.MainActivity, App.tableItemsHistory);
			listViewHistory.Adapter = HistoryAdapter;
			// Long-pressing a history row lets a very recent entry be removed; see
			// listViewHistoryLongClick.
			RegisterForContextMenu(listViewHistory);
			listViewHistory.ItemLongClick += listViewHistoryLongClick;

			listViewWorkers = view.FindViewById<ListView>(Resource.Id.listViewWorkers);
            listViewWorkers.ChoiceMode = ChoiceMode.Single;
			// Both adapters wrap the shared App lists, so any code that changes those lists has to
			// call NotifyDataSetChanged on the matching adapter.
			UsersAdapter = new HomeScreenAdapterUsers(App.MainActivity, App.tableItemsUsers);
			listViewWorkers.RequestFocus();
			listViewWorkers.Adapter = UsersAdapter;
            listViewWorkers.ItemClick += ListViewClick;
			// Fills the cached earliest-start and latest-end fields of each user from today's
			// TimeSheet rows.
			TimesToList();
			_df.TimeZone = App.LocalTimeZone;
			_dfFull.TimeZone = App.LocalTimeZone;

			MainLinerlayoutButton = view.FindViewById<LinearLayout>(Resource.Id.MainLinerlayoutButton);
			MainLinerlayoutMain = view.FindViewById<LinearLayout>(Resource.Id.MainLinerlayoutMain);
			MainLinerlayoutFrame = view.FindViewById<LinearLayout>(Resource.Id.MainLinerlayoutFrame);
			linearLayoutSearch = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutSearch);

			return view;
		}

		/// <summary>
		/// Offers removal only for a history entry whose CheckTime is at most 60 seconds old; for
		/// example 10:00 checked at 10:00:45 passes, while at 10:01:30 (90 s) or on an unparsable
		/// time the method returns silently.
		/// </summary>
		private void listViewHistoryLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
		{
			TableItemHistory row = HistoryAdapter.items[e.Position];
			try
			{
				DateTime dt = DateTime.ParseExact(row.CheckTime, "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

				if ((DateTime.Now - dt).TotalSeconds > 60)
				{
					return;
				}
			}
			catch
			{
				return;
			}

			App.CurrentItemHistory = row;
			HistoryAdapter.NotifyDataSetChanged();
			new Android.Support.V7.App.AlertDialog.Builder(Activity)
			.SetPositiveButton(Resource.String.Yes, (sender1, args) =>
			{
				// Removal goes through HistoryAdapter.Remove, then UIUpdate(true) rebuilds the
				// history and button state from the database.
				HistoryAdapter.Remove(App.CurrentItemHistory);
				UIUpdate(true);
			})
			.SetNegativeButton(Resource.String.Cancel, (sender1, args) =>
			{
			})
			.SetMessage(Resource.String.Confirm_49)
			.SetTitle(Resource.String.Confirm_48)
			.Show();
		}

		/// <summary>
		/// Sets the preview height to its width times App.CamScale (600 px at 0.75 gives 450 px),
		/// then unsubscribes itself so the resize happens once per subscription.
		/// </summary>
		private void SetCameraPreviewSize(object sender, System.EventArgs e)
		{
			int holderWidth = this.camera_preview.Width;
			camera_preview.LayoutParameters = new RelativeLayout.LayoutParams(holderWidth,
				System.Convert.ToInt32(holderWidth * App.CamScale));
			camera_preview.ViewTreeObserver.GlobalLayout -= SetCameraPreviewSize;

		}

		private void SearchClick(object sender, System.EventArgs e)
		{
			// An empty search box does nothing; use the clear button to reset the filter.
			if (EditTextSearchUser.Length() > 0)
			{
				ClearViews();
				UsersAdapter.Filter.InvokeFilter(EditTextSearchUser.Text);
			}
		}

		/// <summary>
		/// Drops the current user and the selection, disables both buttons and blanks the time
		/// labels; exceptions are swallowed.
		/// </summary>
		private void ClearViews()
		{
			try
			{
				App.CurrentUser = null;
				App.SelectedItem = 0;
				App.ListSelected = false;
				Button_IN.Enabled = false;
				Button_OUT.Enabled = false;
				TextViewTime_IN.Text = "";
				TextViewTime_OUT.Text = "";
				// The history list is emptied, but the user list is only redrawn so the selection
				// highlight goes away.
				if (App.tableItemsHistory.Count > 0)
				{
					App.tableItemsHistory.Clear();
					HistoryAdapter.NotifyDataSetChanged();
				}
				if (App.tableItemsUsers.Count > 0)
				{
					UsersAdapter.NotifyDataSetChanged();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Scanner-side lookup: matches the text case-insensitively against name (item[0]) or code
		/// (item[1]). It returns true only when TimeRegistration should write a record. It returns
		/// false for no match, a repeat within 5 s, a missing GPS fix, the WhoTake dialog path or
		/// an exception. It runs off the UI thread, so widget work is posted with RunOnUiThread.
		/// </summary>
		private bool AutoRegistrationZxing(string searchstr)
		{
			foreach (string[] item in App.tableItemsUsers)
			{
				if (item[0].ToLower() == searchstr.ToLower() || item[1].ToLower() == searchstr.ToLower())
				{
					try
					{
						// Reference equality: a second scan of the same entry, for example 3 s
						// after the last saved scan, is dropped because 3 < 5; TimeRegistration
						// refreshes LastZxingRegistration after each accepted scan.
						if (App.CurrentUser == item)
						{
							if ((DateTime.Now - LastZxingRegistration).TotalSeconds < 5)
							{
								return false;
							}
						}
						currentPosition = App.tableItemsUsers.IndexOf(item);
						App.CurrentUser = item;
						App.ListSelected = true;
						App.MainActivity.RunOnUiThread(() =>
						{
							UsersAdapter.NotifyDataSetChanged();
						});
						UIUpdate(true);
						// GetLocation only starts a background fetch and returns, so the check
						// below sees the coordinates from an earlier fix; OnResumeVoid zeroes
						// them, so they stay zero until a fix arrives.
						GetLocation(10);
						if (App.DenyRegisterWithoutGPS)
						{
							if (App.Latitude == 0 || App.Longitude == 0)
							{
								App.MainActivity.RunOnUiThread(() =>
								{
									Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_17), ToastLength.Long).Show();
								});
								if (App.SoundEnable)
								{
									StaticVoids.PlaySoundAsync("error.mp3");
								}
								return false;
							}
						}
						// A non-empty third field sends the user to the WhoTake dialog instead of
						// registering; ThisStart is still set from the flags UIUpdate just
						// computed.
						if (App.CurrentUser[2] != "")
						{
							if (ButtonInEnable)
							{
								App.ThisStart = true;
							}
							else if (ButtonOutEnable)
							{
								App.ThisStart = false;
							}
							WhoTake();
							return false;
						}
						// Locks the inputs until TimeRegistration or an error path enables them
						// again.
						if (ButtonInEnable)
						{
							App.ThisStart = true;
							App.MainActivity.RunOnUiThread(() =>
							{
								listViewWorkers.Enabled = false;
								Button_IN.Enabled = false;
								Button_OUT.Enabled = false;
								EditTextSearchUser.Enabled = false;
								ButtonSearch.Enabled = false;
							});
						}
						else if (ButtonOutEnable)
						{
							App.ThisStart = false;
							App.MainActivity.RunOnUiThread(() =>
							{
								listViewWorkers.Enabled = false;
								Button_IN.Enabled = false;
								Button_OUT.Enabled = false;
								EditTextSearchUser.Enabled = false;
								ButtonSearch.Enabled = false;
							});
						}
						// The 100 ms delay lets the list redraw after NotifyDataSetChanged before
						// it scrolls to the match and refocuses the search box.
						App.MainActivity.RunOnUiThread(() =>
						{
							Android.OS.Handler handler = new Android.OS.Handler();
							Action runn = new Action(() =>
							{
								try
								{
									listViewWorkers.SetSelection(currentPosition);
									EditTextSearchUser.RequestFocus();
								}
								catch (Exception)
								{
								}
							});
							handler.PostDelayed(runn, 100);
						});
						return true;
					}
					catch (Exception ex)
					{
						App.MainActivity.RunOnUiThread(() =>
						{
							Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
						});
					}
				}
			}
			return false;
		}

		/// <summary>
		/// UI-thread lookup for typed input. Unlike the scanner variant, it starts the photo wait
		/// or the photo-less registration itself. The loop has no break, so every entry whose name
		/// or code matches is handled in turn. LastAutoRegistration is refreshed at the end even
		/// when nothing matched.
		/// </summary>
		public void AutoRegistration(string searchstr)
		{
			foreach (string[] item in App.tableItemsUsers)
			{
				if (item[0].ToLower() == searchstr.ToLower() || item[1].ToLower() == searchstr.ToLower())
				{
					try
					{
						// The 5-second repeat check also covers the second call made from the
						// WhoTake dialog's confirm button.
						if (App.CurrentUser == item)
						{
							if ((DateTime.Now - LastAutoRegistration).TotalSeconds < 5)
							{
								return;
							}
						}
						currentPosition = App.tableItemsUsers.IndexOf(item);
						App.CurrentUser = item;
						App.ListSelected = true;
						UsersAdapter.NotifyDataSetChanged();
						UIUpdate(true);
						GetLocation(10);
						if (App.DenyRegisterWithoutGPS)
						{
							if (App.Latitude == 0 || App.Longitude == 0)
							{
								Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_17), ToastLength.Long).Show();
								if (App.SoundEnable)
								{
									StaticVoids.PlaySoundAsync("error.mp3");
								}
								return;
							}
						}
						// When App.WhoTake already holds a name, the dialog is skipped and the
						// registration continues; this is how the WhoTake dialog's confirm path
						// finishes.
						if (App.CurrentUser[2] != "" && App.WhoTake == "")
						{
							if (ButtonInEnable)
							{
								App.ThisStart = true;
							}
							else if (ButtonOutEnable)
							{
								App.ThisStart = false;
							}
							WhoTake();
							return;
						}
						if (ButtonInEnable)
						{
							listViewWorkers.Enabled = false;
							Button_IN.Enabled = false;
							Button_OUT.Enabled = false;
							EditTextSearchUser.Enabled = false;
							ButtonSearch.Enabled = false;
							App.ThisStart = true;
							// With photos on, the scanner is asked for its current frame, and a
							// 5-second timer starts under a fresh UnicID. If scan() delivers a
							// result before then, it assigns another UnicID, so this timer's
							// captured id no longer matches and tmr_Elapsed does nothing.
							if (App.GetPhoto)
							{
								if (App.scanFragment != null)
								{
									App.scanFragment.GetCurrentImage();
								}
								UnicID = System.Guid.NewGuid().ToString();
								tmr = new System.Timers.Timer(5000);
								string _oldUnicID = UnicID;
								tmr.Elapsed += (object sender, ElapsedEventArgs args) =>
								{
									tmr_Elapsed(sender, _oldUnicID);
								};
								tmr.Start();
							}
							else
							{
								// "nofoto" tells TimeRegistration to skip the photo and to accept
								// a null result.
								TimeRegistration(null, "nofoto");
							}
						}
						else if (ButtonOutEnable)
						{
							listViewWorkers.Enabled = false;
							Button_IN.Enabled = false;
							Button_OUT.Enabled = false;
							EditTextSearchUser.Enabled = false;
							ButtonSearch.Enabled = false;
							App.ThisStart = false;
							if (App.GetPhoto)
							{
								if (App.scanFragment != null)
								{
									App.scanFragment.GetCurrentImage();
								}
								UnicID = System.Guid.NewGuid().ToString();
								tmr = new System.Timers.Timer(5000);
								string _oldUnicID = UnicID;
								tmr.Elapsed += (object sender, ElapsedEventArgs args) =>
								{
									tmr_Elapsed(sender, _oldUnicID);
								};
								tmr.Start();
							}
							else
							{
								TimeRegistration(null, "nofoto");
							}
						}
						// Same delayed scroll and refocus as the scanner path, but posted directly
						// because this method already runs on the UI thread.
						Android.OS.Handler handler = new Android.OS.Handler();
						Action runn = new Action(() =>
						{
							try
							{
								listViewWorkers.SetSelection(currentPosition);
								EditTextSearchUser.RequestFocus();
							}
							catch (Exception)
							{
							}
						});
						handler.PostDelayed(runn, 100);
					}
					catch (Exception ex)
					{
						// Failures are logged with the current user and shown as a toast; the loop
						// then goes on to the next entry.
						try
						{
							StaticVoids.SaveLog("Error AutoRegistration (" + (App.CurrentUser) + "): " + ex.Message.Trim().Replace("\r\n", " "));
						}
						catch
						{
						}
						Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
					}
				}
			}
			LastAutoRegistration = DateTime.Now;
			EditTextSearchUser.RequestFocus();
		}

		/// <summary>
		/// OUT button handler: checks the GPS rule first, locks the inputs, then either opens the
		/// WhoTake dialog (third field non-empty) or registers with or without a photo as
		/// SaveWorkStart does, with ThisStart false.
		/// </summary>
		private void SaveWorkEnd(object sender, System.EventArgs e)
		{
			GetLocation(10);
			if (App.DenyRegisterWithoutGPS)
			{
				if (App.Latitude == 0 || App.Longitude == 0)
				{
					Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_17), ToastLength.Long).Show();
					if (App.SoundEnable)
					{
						StaticVoids.PlaySoundAsync("error.mp3");
					}
					return;
				}
			}
			listViewWorkers.Enabled = false;
			Button_IN.Enabled = false;
			Button_OUT.Enabled = false;
			EditTextSearchUser.Enabled = false;
			ButtonSearch.Enabled = false;
			App.ThisStart = false;
			if (App.CurrentUser[2] != "")
			{
				WhoTake();
			}
			else
			{
				if (App.GetPhoto)
				{
					if (App.scanFragment != null)
					{
						App.scanFragment.GetCurrentImage();
					}
					UnicID = System.Guid.NewGuid().ToString();
					string _oldUnicID = UnicID;
					tmr = new System.Timers.Timer(5000);
					tmr.Elapsed += (object sender1, ElapsedEventArgs args) =>
					{
						tmr_Elapsed(sender, _oldUnicID);
					};
					tmr.Start();
				}
				else
				{
					TimeRegistration(null, "nofoto");
				}
			}
		}

		/// <summary>
		/// Selects the tapped user through the adapter's position and starts a location fetch
		/// early, so a fix may be ready by the time IN or OUT is pressed.
		/// </summary>
		private void ListViewClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			try
			{
				GetLocation(10);
				ListView lw = sender as ListView;
				string[] s = UsersAdapter[e.Position];
				App.CurrentUser = s;
				App.SelectedItem = e.Position;
				App.ListSelected = true;
				UsersAdapter.NotifyDataSetChanged();
				UIUpdate(true);
			}
			catch (Exception ex)
			{
				Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
			}
		}

		/// <summary>
		/// Rebuilds today's history for App.CurrentUser from TimeSheet, sets
		/// ButtonInEnable/ButtonOutEnable from the last row, and posts the widget changes to the UI
		/// thread. Database and list work run on the caller's thread, which may be a background
		/// thread. It returns early when the current name is empty.
		/// </summary>
		public void UIUpdate(bool _IsSelect)
		{
			if (App.CurrentUser[0] == "")
			{
				return;
			}
			App.tableItemsHistory.Clear();
			long _RowId = 0;
			string _TimeIn = TextNotFix;
			string _TimeOut = TextNotFix;
			try
			{
				using (var con = new SqliteConnection(App.connectionString))
				{
					con.Open();
					using (SqliteCommand cmd = con.CreateCommand())
					{
						DateTime NowDate = DateTime.Now;
						// Today's rows are those whose DateRow text falls strictly between
						// 'yyyy-MM-dd 00:00:00' and 'yyyy-MM-dd 23:59:59', read in insertion order
						// so the last row read decides the button state.
						cmd.CommandText = "SELECT * FROM TimeSheet WHERE [UserName] = @UserName AND [DateRow] > '" + String.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 00:00:00' AND [DateRow] < '" + String.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 23:59:59' ORDER BY [_id] ASC";
						cmd.Parameters.Add("@UserName", System.Data.DbType.String).Value = App.CurrentUser[0];
						cmd.CommandType = CommandType.Text;
						SqliteDataReader dr = cmd.ExecuteReader();
						if (!dr.HasRows)
						{
							// With WorkPeriod "2" and nothing today, the query falls back to the
							// user's newest row that is still open (WorkEnd NULL) or closed within
							// today, so a shift begun on an earlier day still shows.
							if (App.WorkPeriod == "2")
							{
								NowDate = NowDate.Date;
								NowDate = NowDate.ToUniversalTime();
								TimeSpan t = NowDate.Subtract(new System.DateTime(1970, 1, 1));
								// Local midnight, as UTC seconds since the Unix epoch plus the
								// same 78319 offset the stored WorkStart/WorkEnd values carry; end
								// is the last tick of the day in the same units.
								int start = (int)t.TotalSeconds + 78319;

								NowDate = DateTime.Now;
								NowDate = NowDate.Date;
								NowDate = NowDate.AddDays(1).AddTicks(-1).ToUniversalTime();
								t = NowDate.Subtract(new System.DateTime(1970, 1, 1));
								int end = (int)t.TotalSeconds + 78319;

								dr.Close();
								cmd.CommandText = "SELECT * FROM TimeSheet WHERE [UserName] = @UserName AND ([WorkEnd] IS NULL OR ([WorkEnd] > '" + start.ToString() + "' AND [WorkEnd] < '" + end.ToString() + "')) ORDER BY [_id] DESC LIMIT 1";
								cmd.CommandType = CommandType.Text;
								dr = cmd.ExecuteReader();
							}
						}
						while (dr.Read())
						{
							// Reset on every row, so after the loop the two values describe only
							// the last row read.
							_TimeIn = TextNotFix;
							_TimeOut = TextNotFix;
							_RowId = (long)dr["_id"];
							if (dr["WorkStart"] != System.DBNull.Value)
							{
								TableItemHistory row = new TableItemHistory();
								row.In = true;
								// Removing the 78319 offset gives Unix seconds; times 1000 gives
								// the milliseconds that java.util.Date expects.
								_TimeIn = _df.Format(new Date((((long)dr["WorkStart"] - 78319) * 1000)));
								row.Time = _TimeIn;
								if (App.UserIsAction)
								{
									row.Type = GetString(Resource.String.Come);
								}
								else
								{
									row.Type = GetString(Resource.String.startw);
								}
								// Value4 holds the WhoTake name saved at start, and when present
								// it replaces the plain label.
								if (dr["Value4"] != System.DBNull.Value && (string)dr["Value4"] != "")
								{
									if (App.ObjectIsAction)
									{
										row.Type = GetString(Resource.String.info2) + ": " + (string)dr["Value4"];
									}
									else
									{
										row.Type = GetString(Resource.String.info2) + " " + (string)dr["Value4"];
									}
								}
								row._RowId = _RowId;
								row.CheckTime = _dfFull.Format(new Date((((long)dr["WorkStart"] - 78319) * 1000)));
								// ExactTimeStart is 1 when the start time came from a network
								// clock; TimeTV carries that flag to the history row.
								if (dr["ExactTimeStart"].ToString() == "1")
								{
									row.TimeTV = true;
								}
								else
								{
									row.TimeTV = false;
								}
								// A DBNull photo or a decode failure throws here and leaves Photo
								// null; with DontShowPhoto no photo is loaded.
								try
								{
									row.Photo = null;
									byte[] photoBytes = null;
									if (!App.DontShowPhoto)
									{
										photoBytes = (byte[])dr["PhotoStart"];
										row.Photo = BitmapFactory.DecodeByteArray(photoBytes, 0, photoBytes.Length);
									}
									photoBytes = null;
								}
								catch (Exception ex)
								{
								}
								App.tableItemsHistory.Add(row);
							}
							if (dr["WorkEnd"] != System.DBNull.Value)
							{
								TableItemHistory row = new TableItemHistory();
								row.In = false;
								_TimeOut = _df.Format(new Date((((long)dr["WorkEnd"] - 78319) * 1000)));
								row.Time = _TimeOut;
								if (App.UserIsAction)
								{
									row.Type = GetString(Resource.String.Go);
								}
								else
								{
									row.Type = GetString(Resource.String.endw);
								}
								// Value5 holds the WhoTake name saved by the end update.
								if (dr["Value5"] != System.DBNull.Value && (string)dr["Value5"] != "")
								{
									if (App.ObjectIsAction)
									{
										row.Type = GetString(Resource.String.info1) + ": " + (string)dr["Value5"];
									}
									else
									{
										row.Type = GetString(Resource.String.Messages_45) + " " + (string)dr["Value5"];
									}
								}
								row._RowId = _RowId;
								row.CheckTime = _dfFull.Format(new Date((((long)dr["WorkEnd"] - 78319) * 1000)));
								if (dr["ExactTimeEnd"].ToString() == "1")
								{
									row.TimeTV = true;
								}
								else
								{
									row.TimeTV = false;
								}
								try
								{
									row.Photo = null;
									byte[] photoBytes = null;
									if (!App.DontShowPhoto)
									{
										photoBytes = (byte[])dr["PhotoEnd"];
										row.Photo = BitmapFactory.DecodeByteArray(photoBytes, 0, photoBytes.Length);
									}
									photoBytes = null;
								}
								catch (Exception ex)
								{
								}
								App.tableItemsHistory.Add(row);
							}
						}
						dr.Close();
						con.Close();
					}
				}
			}
			catch (Exception ex)
			{
				try
				{
					StaticVoids.SaveLog("Error UIUpdate (" + (App.CurrentUser) + "): " + ex.Message.Trim().Replace("\r\n", " "));
				}
				catch
				{
				}
				App.MainActivity.RunOnUiThread(() =>
				{
					Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
				});
			}
			// IN applies when the last row has no start, or has both start and end; OUT applies
			// only to a row with a start and no end, for example a start at 08:00 with no end.
			if (_TimeIn == TextNotFix || _TimeIn != TextNotFix && _TimeOut != TextNotFix)
			{
				ButtonInEnable = true;
				ButtonOutEnable = false;
			}
			else
			{
				ButtonInEnable = false;
				ButtonOutEnable = true;
			}
			App.MainActivity.RunOnUiThread(() =>
			{
				HistoryAdapter.updateHistoryList(App.tableItemsHistory);
				if (App.tableItemsHistory.Count() > 0)
				{
					listViewHistory.SetSelection(App.tableItemsHistory.Count() - 1);
				}
				// With _IsSelect false (after a save) the labels and buttons that TimeRegistration
				// already set are left alone; true also shows the open start time.
				if (_IsSelect)
				{
					TextViewTime_IN.Text = "";
					TextViewTime_OUT.Text = "";
					if (_TimeIn == TextNotFix || _TimeIn != TextNotFix && _TimeOut != TextNotFix)
					{
						Button_OUT.Enabled = false;
						Button_IN.Enabled = true;
					}
					else
					{
						Button_OUT.Enabled = true;
						Button_IN.Enabled = false;
						TextViewTime_IN.Text = _TimeIn;
					}
				}
				listViewWorkers.Enabled = true;
				EditTextSearchUser.Enabled = true;
				ButtonSearch.Enabled = true;
				// Inputs are re-enabled first, then manual IN/OUT/search are disabled again when
				// manual registration is off.
				if (!App.ManualEnable)
				{
					Button_OUT.Enabled = false;
					Button_IN.Enabled = false;
					ButtonSearch.Enabled = false;
				}
				// Users with a non-empty third field get the info2/Messages_45 captions, or
				// Come/Go with ObjectIsAction; everyone else gets startw/endw, or Come/Go with
				// UserIsAction.
				if (App.CurrentUser[2] != "")
				{
					Button_OUT.Text = GetString(Resource.String.Messages_45);
					Button_IN.Text = GetString(Resource.String.info2);
					if (App.ObjectIsAction)
					{
						Button_OUT.Text = GetString(Resource.String.Go);
						Button_IN.Text = GetString(Resource.String.Come);
					}
				}
				else
				{
					Button_OUT.Text = GetString(Resource.String.endw);
					Button_IN.Text = GetString(Resource.String.startw);
					if (App.UserIsAction)
					{
						Button_OUT.Text = GetString(Resource.String.Go);
						Button_IN.Text = GetString(Resource.String.Come);
					}
				}
			});
		}

		/// <summary>
		/// Walks today's rows, sorted by user and DateRow, and widens each user's cached earliest
		/// start (item[3]) and latest end (item[4]) in memory. It has to run after FillListview,
		/// which blanks those fields.
		/// </summary>
		public void TimesToList()
		{
			using (var con = new SqliteConnection(App.connectionString))
			{
				con.Open();
				using (SqliteCommand cmd = con.CreateCommand())
				{
					cmd.CommandText = "SELECT [UserName],[WorkStart],[WorkEnd] FROM TimeSheet WHERE [DateRow] > @Start AND [DateRow] < @End ORDER BY [UserName] ASC, [DateRow] ASC";
					cmd.Parameters.Add("@Start", System.Data.DbType.DateTime).Value = String.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 00:00:00";
					cmd.Parameters.Add("@End", System.Data.DbType.DateTime).Value = String.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 23:59:59";
					cmd.CommandType = CommandType.Text;

					SqliteDataReader dr = cmd.ExecuteReader();
					while (dr.Read())
					{
						string[] item = App.tableItemsUsers.Find(bk => bk[0] == (string)dr["UserName"]);
						if (item != null)
						{
							long workTimeStart = 0;
							long workTimeEnd = 0;

							long workTimeStart1 = 0;
							// long.TryParse sets the out value to 0 when parsing fails, so an open
							// row (empty WorkEnd) ends up with workTimeEnd1 = 0, not this initial
							// value.
							long workTimeEnd1 = 999999999999;

							long.TryParse(item[3], out workTimeStart);
							long.TryParse(item[4], out workTimeEnd);
							if (workTimeStart == 0)
							{
								// An empty cached start becomes 999999999999 so that any real
								// start compares as smaller.
								workTimeStart = 999999999999;
							}

							long.TryParse(dr["WorkStart"].ToString(), out workTimeStart1);
							long.TryParse(dr["WorkEnd"].ToString(), out workTimeEnd1);

							if (workTimeStart1 < workTimeStart && workTimeStart1 != 0)
							{
								item[3] = workTimeStart1.ToString();
							}
							if (workTimeEnd1 > workTimeEnd && workTimeEnd1 != 999999999999)
							{
								item[4] = workTimeEnd1.ToString();
							}

							// A row that ends before the earliest start (an open row gives 0)
							// clears the cached end. Example: start 1000 open, then 2000-2500,
							// then 3000 open gives item[3]="1000", item[4]="2500", then
							// item[4]="".
							if (workTimeStart > workTimeEnd1 && workTimeStart != 999999999999)
							{
								item[4] = "";
							}
						}
					}
					dr.Close();
				}
				con.Close();
				UsersAdapter.NotifyDataSetChanged();
			}
		}

		/// <summary>
		/// Applies the TimesToList rule to a single new event. A start can lower item[3], and it
		/// clears item[4] when the user already had a start. An end can raise item[4] to the new
		/// time.
		/// </summary>
		private void SetStartEndTime(long CurrentTimeNowUnix)
		{
			try
			{
				long workTimeStart = 0;
				long workTimeEnd = 0;
				long workTimeStart1 = 0;
				long workTimeEnd1 = 0;

				long.TryParse(App.CurrentUser[3], out workTimeStart);
				long.TryParse(App.CurrentUser[4], out workTimeEnd);

				if (workTimeStart == 0)
				{
					workTimeStart = 999999999999;
				}

				if (App.ThisStart)
				{
					workTimeStart1 = CurrentTimeNowUnix;
				}
				else
				{
					workTimeEnd1 = CurrentTimeNowUnix;
				}

				if (workTimeStart1 < workTimeStart && workTimeStart1 != 0)
				{
					App.CurrentUser[3] = workTimeStart1.ToString();
				}

				if (workTimeEnd1 > workTimeEnd && workTimeEnd1 != 999999999999)
				{
					App.CurrentUser[4] = workTimeEnd1.ToString();
				}

				if (workTimeStart > workTimeEnd1 && workTimeStart != 999999999999)
				{
					App.CurrentUser[4] = "";
				}

				App.MainActivity.RunOnUiThread(() =>
				{
					UsersAdapter.NotifyDataSetChanged();
				});
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reloads both user lists from the Users table. Each entry is [UserName, Value1, Value2 or
		/// "", "", ""], and the last two slots are filled later by TimesToList.
		/// </summary>
		public void FillListview()
		{
			App.tableItemsUsers.Clear();
			App.tableItemUsersLoad.Clear();
			using (var con = new SqliteConnection(App.connectionString))
			{
				con.Open();
				using (SqliteCommand cmd = con.CreateCommand())
				{
					cmd.CommandText = "SELECT * FROM Users";
					cmd.CommandType = CommandType.Text;
					SqliteDataReader dr = cmd.ExecuteReader();

					while (dr.Read())
					{
						App.tableItemsUsers.Add(new string[] {
							(string)dr["UserName"],
							(string)dr["Value1"],
							dr["Value2"] == System.DBNull.Value ? "" : (string)dr["Value2"],
							"",
							""});
						TableItemUsersLoad tableItem = new TableItemUsersLoad();
						tableItem.User = (string)dr["UserName"];
						tableItem.Code = (string)dr["Value1"];
						if (dr["Photo"] != System.DBNull.Value)
						{
							tableItem.byteArrayPhoto = (byte[])dr["Photo"];
						}
						App.tableItemUsersLoad.Add(tableItem);
					}
					dr.Close();
				}
				con.Close();
				// Entries with a non-empty third field sort ahead of those without (descending on
				// field 2), then by name ascending.
				App.tableItemsUsers.Sort((string[] a, string[] b) =>
				{
					int x = b[2].CompareTo(a[2]);
					if (x != 0) return x;
					return a[0].CompareTo(b[0]);
				});
				UsersAdapter.NotifyDataSetChanged();
			}
		}

		/// <summary>
		/// Asks which user is taking or handing over for a user whose third field is set, offering
		/// the names of every entry whose third field is empty. A choice stores the name in
		/// App.WhoTake, and confirming calls AutoRegistration again, which then skips the dialog
		/// and registers.
		/// </summary>
		private void WhoTake()
		{
			App.WhoTake = "";
			List<string> TempUsers = new List<string>();
			foreach (string[] t in App.tableItemsUsers)
			{
				if (t[2] == "")
				{
					TempUsers.Add(t[0]);
				}
			}
			string[] TempUsersArray = TempUsers.ToArray();
			// The title depends on direction and on ObjectIsAction; the current user's name is
			// quoted after it.
			string titleText = GetString(Resource.String.Messages_60);
			if (App.ThisStart)
			{
				titleText = GetString(Resource.String.Messages_60);
				if (App.ObjectIsAction)
				{
					titleText = GetString(Resource.String.info3);
				}
			}
			else
			{
				titleText = GetString(Resource.String.Messages_61);
				if (App.ObjectIsAction)
				{
					titleText = GetString(Resource.String.info4);
				}
			}
			App.MainActivity.RunOnUiThread(() =>
			{
				Android.Support.V7.App.AlertDialog dialog = new Android.Support.V7.App.AlertDialog.Builder(App.MainActivity)
				.SetTitle(titleText + " «" + App.CurrentUser[0] + "»?")
				.SetPositiveButton(Resource.String.recheck, (sender, args) =>
				{
					AutoRegistration(App.CurrentUser[0]);
					listViewWorkers.Enabled = true;
					EditTextSearchUser.Enabled = true;
					ButtonSearch.Enabled = true;
					EditTextSearchUser.RequestFocus();
				})
					.SetNegativeButton(Resource.String.Messages_55, (sender, args) =>
				 {
					 // Cancelling clears the chosen name and unlocks the inputs without
					 // registering.
					 App.WhoTake = "";
					 listViewWorkers.Enabled = true;
					 EditTextSearchUser.Enabled = true;
					 ButtonSearch.Enabled = true;
					 EditTextSearchUser.RequestFocus();
				 })
				 .SetSingleChoiceItems(TempUsersArray, -1, (sender1, args) =>
				 {
					 App.WhoTake = TempUsersArray[args.Which];
				 })
				 .Show();
				dialog.CancelEvent += (object sender, System.EventArgs e) =>
				{
					EditTextSearchUser.RequestFocus();
				};
				EditTextSearchUser.RequestFocus();
				// Show does not block, so this clears WhoTake before the user can pick; a later
				// pick sets it again.
				App.WhoTake = "";
			});
		}

		/// <summary>
		/// IN button handler; it does the same as SaveWorkEnd with ThisStart true.
		/// </summary>
		private void SaveWorkStart(object sender, System.EventArgs e)
		{
			GetLocation(10);
			if (App.DenyRegisterWithoutGPS)
			{
				if (App.Latitude == 0 || App.Longitude == 0)
				{
					Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_17), ToastLength.Long).Show();
					if (App.SoundEnable)
					{
						StaticVoids.PlaySoundAsync("error.mp3");
					}
					return;
				}
			}
			listViewWorkers.Enabled = false;
			Button_IN.Enabled = false;
			Button_OUT.Enabled = false;
			EditTextSearchUser.Enabled = false;
			ButtonSearch.Enabled = false;
			App.ThisStart = true;
			if (App.CurrentUser[2] != "")
			{
				WhoTake();
			}
			else
			{
				if (App.GetPhoto)
				{
					if (App.scanFragment != null)
					{
						App.scanFragment.GetCurrentImage();
					}
					UnicID = System.Guid.NewGuid().ToString();
					tmr = new System.Timers.Timer(5000);
					string _oldUnicID = UnicID;
					tmr.Elapsed += (object sender1, ElapsedEventArgs args) =>
					{
						tmr_Elapsed(sender, _oldUnicID);
					};
					tmr.Start();
				}
				else
				{
					TimeRegistration(null, "nofoto");
				}
			}
		}
		/// <summary>
		/// Runs on a timer thread when no photo arrived within 5 s. It acts only if no newer
		/// registration changed UnicID. With DenyRegisterWithoutPhoto the scanner is rebuilt and
		/// the inputs unlocked; otherwise the event is saved without a photo.
		/// </summary>
		private void tmr_Elapsed(object sender, string _UnicID)
		{
			if (_UnicID == UnicID)
			{
				App.MainActivity.RunOnUiThread(() =>
				{
					if (App.DenyRegisterWithoutPhoto)
					{
						ReInitCamScan();
						Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_21), ToastLength.Long).Show();
						listViewWorkers.Enabled = true;
						EditTextSearchUser.Enabled = true;
						ButtonSearch.Enabled = true;
						UIUpdate(true);
					}
					else
					{
						Toast.MakeText(App.MainActivity, GetString(Resource.String.Messages_20), ToastLength.Long).Show();
						TimeRegistration(null, "nofoto");
					}
				});
			}
			// Stops and disposes the timer held in tmr, whether or not the id matched.
			tmr.Stop();
			tmr.Dispose();
		}

		/// <summary>
		/// Starts a background position fetch with the given timeout in seconds and returns at
		/// once. It does nothing when GPS is off, permission is missing, or an earlier fetch thread
		/// is still alive. A success writes Timestamp, Latitude and Longitude to App; a failure
		/// leaves them unchanged.
		/// </summary>
		public void GetLocation(int _timeout)
		{
			if (!App.GPSEnable)
			{
				return;
			}
			// Waits synchronously for the permission check result.
			bool NeedGPSPermission = StaticVoids.HavePermission(Plugin.Permissions.Abstractions.Permission.Location).Result;
			if (!NeedGPSPermission)
			{
				return;
			}
			if (App._ThreadStartGetLocation != null)
			{
				if (App._ThreadStartGetLocation.IsAlive)
				{
					return;
				}
			}
			App._ThreadStartGetLocation = new Thread(async () =>
			{
				try
				{
					Plugin.Geolocator.Abstractions.IGeolocator locator = Plugin.Geolocator.CrossGeolocator.Current;
					// The accuracy value is in meters.
					locator.DesiredAccuracy = 50;
					Plugin.Geolocator.Abstractions.Position position;
					var locationTask = locator.GetPositionAsync(TimeSpan.FromSeconds(_timeout), null, true);
					position = await locationTask;
					App.Timestamp = position.Timestamp;
					App.Latitude = position.Latitude;
					App.Longitude = position.Longitude;
				}
				catch (Exception ex)
				{
				}
			});
			App._ThreadStartGetLocation.Start();
		}

		/// <summary>
		/// Records the display rotation, hides the main layout behind a progress dialog, and
		/// chooses between the camera preview and a placeholder. A new ZXingScannerFragment is
		/// created when the camera or photos are in use. One second later it sizes the preview,
		/// shows the layout, attaches the scanner, and starts scanning unless a permission request
		/// is pending.
		/// </summary>
		public void InitCamScan(bool needsPermissionRequest, bool canLoadUsersFromServer)
		{
			try
			{
				SurfaceOrientation origRotation = App.MainDisplay.Rotation;
				// Any rotation outside the four cases keeps 180.
				degrees = 180;
				switch (origRotation)
				{
					case SurfaceOrientation.Rotation0:
						degrees = 0;
						break;
					case SurfaceOrientation.Rotation90:
						degrees = 90;
						break;
					case SurfaceOrientation.Rotation180:
						degrees = 180;
						break;
					case SurfaceOrientation.Rotation270:
						degrees = 270;
						break;
				}

				// NoChangeRotation tells other code whether the rotation is the same as at the
				// previous initialization.
				if (App.OldDegrees == degrees)
				{
					App.NoChangeRotation = true;
				}
				else
				{
					App.NoChangeRotation = false;
				}
				App.OldDegrees = degrees;
			}
			catch
			{
			}
			MainLinerlayoutMain.Visibility = ViewStates.Invisible;
			progressDialog = Android.App.ProgressDialog.Show(App.MainActivity, "", GetString(Resource.String.Messages_66));
			progressDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
			progressDialog.SetCancelable(true);
			progressDialog.SetCanceledOnTouchOutside(false);
			progressDialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
			progressDialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, progressDialog));
			progressDialog.CancelEvent += (sender, e) =>
			{
				App.MainActivity.RunOnUiThread(() =>
				 {
					 progressDialog.Dismiss();
				 });
				App.MainActivity.RunOnUiThread(() =>
				 {
					 MainLinerlayoutMain.Visibility = ViewStates.Visible;
				 });
			};
			// Non-short-circuit OR; either flag needs the scanner fragment, for codes or for
			// photos.
			if (App.CameraEnable | App.GetPhoto)
			{
				if (App.DontShowCamera)
				{
					MainLinerlayoutFrame.SetBackgroundColor(Resources.GetColor(Resource.Color.dark_gray_light));
					// A Russian placeholder image for "ru", an English one otherwise.
					if (App.CurrentLanguage == "ru")
					{
						MainLinerlayoutFrame.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.main_empty_face));
					}
					else
					{
						MainLinerlayoutFrame.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.main_empty_face_en));
					}
					camera_preview.Visibility = ViewStates.Invisible;
					imageChangeCam.Visibility = ViewStates.Invisible;
				}
				else
				{
					camera_preview.Visibility = ViewStates.Visible;
					imageChangeCam.Visibility = ViewStates.Visible;
					MainLinerlayoutFrame.SetBackgroundColor(Resources.GetColor(Resource.Color.dark_gray));
				}
				App.scanFragment = new ZXingScannerFragment();
				App.scanFragment.UseCustomOverlayView = true;
				View customOverlayView = LayoutInflater.FromContext(Activity).Inflate(Resource.Layout.scanner_overlay, null);
				App.scanFragment.CustomOverlayView = customOverlayView;
			}
			else
			{
				MainLinerlayoutFrame.SetBackgroundColor(Resources.GetColor(Resource.Color.dark_gray_light));
				if (App.CurrentLanguage == "ru")
				{
					MainLinerlayoutFrame.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.main_empty_face));
				}
				else
				{
					MainLinerlayoutFrame.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.main_empty_face_en));
				}
				if (App.scanFragment != null)
				{
					App.scanFragment.StopScanning();
				}
				camera_preview.Visibility = ViewStates.Invisible;
				imageChangeCam.Visibility = ViewStates.Invisible;
			}
			// The switch-camera icon only shows when switching is enabled and the preview is
			// visible.
			if (App.CameraSwitching)
			{
				if (camera_preview.Visibility == ViewStates.Visible)
				{
					imageChangeCam.Visibility = ViewStates.Visible;
				}
				else
				{
					imageChangeCam.Visibility = ViewStates.Invisible;
				}
			}
			else
			{
				imageChangeCam.Visibility = ViewStates.Invisible;
			}
			// The delay gives the frame time to be laid out, so its Width is normally non-zero
			// when the sizes are calculated.
			Android.OS.Handler handler = new Android.OS.Handler();
			Action runn = new Action(() =>
			{
				try
				{
					try
					{
						int newWidth = 0;
						int pxPerDp = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 1f, Context.Resources.DisplayMetrics);//1dpi in px
						int newHeight = 0;
						orientation = App.MainActivity.Resources.Configuration.Orientation;
						RelativeLayout.LayoutParams previewParams;
						if (orientation == Android.Content.Res.Orientation.Portrait)
						{
							newWidth = MainLinerlayoutFrame.Width;
							newHeight = System.Convert.ToInt32(newWidth * App.CamScale);
							// Portrait example: frame 720 px, CamScale 0.75 gives height 540 and
							// width 540*0.75*1 = 405; at CamScale 0.5 the height is 360 and the
							// width 360*0.5*1.5 = 270.
							newWidth = System.Convert.ToInt32(newHeight * App.CamScale * (1 + (0.75 - App.CamScale) * 2));
							previewParams = new RelativeLayout.LayoutParams(newWidth, ViewGroup.LayoutParams.MatchParent);
						}
						else
						{
							newWidth = MainLinerlayoutFrame.Width;
							newHeight = System.Convert.ToInt32(newWidth * App.CamScale);
							previewParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, newHeight);
						}
						previewParams.AddRule(LayoutRules.CenterInParent);
						camera_preview.LayoutParameters = previewParams;
						// Buttons taller than 70 dp are capped at 70 dp with 15 dp side margins,
						// and the button row then wraps its content.
						int newHeightMax = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 70, Context.Resources.DisplayMetrics);
						if (Button_IN.Height > newHeightMax)
						{
							LinearLayout.LayoutParams paramsBtn = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, newHeightMax);
							paramsBtn.SetMargins(15 * pxPerDp, 0, 15 * pxPerDp, 0);
							Button_IN.LayoutParameters = paramsBtn;
							Button_OUT.LayoutParameters = paramsBtn;

							paramsBtn = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
							MainLinerlayoutButton.LayoutParameters = paramsBtn;
						}
						EditTextSearchUser.RequestFocus();

					}
					catch
					{
					}
					try
					{
						App.MainActivity.RunOnUiThread(() =>
						{
							if (progressDialog.IsShowing)
							{
								progressDialog.Dismiss();
							}
						});
						App.MainActivity.RunOnUiThread(() =>
						{
							MainLinerlayoutMain.Visibility = ViewStates.Visible;
						});
					}
					catch
					{
					}
					if (App.CameraEnable | App.GetPhoto)
					{
						Android.Support.V4.App.FragmentManager childFragment = ChildFragmentManager;
						childFragment.BeginTransaction().Replace(Resource.Id.camera_preview, App.scanFragment).Commit();
						// Running the transaction at once attaches the scanner fragment before
						// scan() calls StartScanning on it.
						childFragment.ExecutePendingTransactions();
						if (!needsPermissionRequest)
						{
							scan();
						}
					}
				}
				catch (Exception ex)
				{
				}
			});
			handler.PostDelayed(runn, 1000);
		}

		/// <summary>
		/// Disposes any existing scanner, attaches a new one with the same overlay, and starts
		/// scanning straight away without any permission check.
		/// </summary>
		public void ReInitCamScan()
		{
			if (App.scanFragment != null)
			{
				App.scanFragment.Dispose();
				App.scanFragment = null;
			}
			App.scanFragment = new ZXingScannerFragment();
			App.scanFragment.UseCustomOverlayView = true;
			View customOverlayView = LayoutInflater.FromContext(Activity).Inflate(Resource.Layout.scanner_overlay, null);
			App.scanFragment.CustomOverlayView = customOverlayView;
			ChildFragmentManager.BeginTransaction().Replace(Resource.Id.camera_preview, App.scanFragment).Commit();
			ChildFragmentManager.ExecutePendingTransactions();
			scan();
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			try
			{
				App.MainActivity.RunOnUiThread(() =>
				{
					// Closes a report, load or camera dialog that is still showing when the
					// fragment is destroyed.
					if (progressDialog != null && progressDialog.IsShowing)
					{
						progressDialog.Dismiss();
					}
				});
			}
			catch
			{
			}
		}

		public override void OnResume()
		{
			base.OnResume();
			App.CurrentFragmentNumber = 1;
            // When App.isNFC is set, it is cleared and the screen keeps its state instead of being
            // re-initialized.
            if (App.isNFC)
            {
                App.isNFC = false;
                return;
            }
            OnResumeVoid(true, true);
			if (App.UserIsAction)
			{
				Button_OUT.Text = GetString(Resource.String.Go);
				Button_IN.Text = GetString(Resource.String.Come);
			}
		}

		/// <summary>
		/// Full re-initialization: parameters, cleared history and selection, search bar
		/// visibility, display, date pattern, camera permission, email checker, camera, location,
		/// then the user list and cached times. FillListview must come before TimesToList because
		/// it recreates the entries that TimesToList fills.
		/// </summary>
		public void OnResumeVoid(bool canLoadUsersFromServer = true, bool InitTimer = true)
		{
			StaticVoids.InitParams(InitTimer);
			StaticVoids.ClearHistory(false);
			ClearViews();
			try
			{
				if (App.ScannerEnable || App.ManualEnable)
				{
					linearLayoutSearch.Visibility = ViewStates.Visible;
				}
				else
				{
					linearLayoutSearch.Visibility = ViewStates.Gone;
				}
				IWindowManager mWindow = (IWindowManager)App.MainActivity.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
				App.MainDisplay = mWindow.DefaultDisplay;
			}
			catch
			{
			}

			// With WorkPeriod "2", history times include the date, which tells apart rows that
			// come from another day through the UIUpdate fallback.
			if (App.WorkPeriod == "2")
			{
				_df = new SimpleDateFormat("dd.MM.yyyy HH:mm");
			}
			else
			{
				_df = new SimpleDateFormat("HH:mm");
			}
			_df.TimeZone = App.LocalTimeZone;
			// The request is not awaited; NeedsPermission is passed to InitCamScan, which then
			// does not call scan().
			bool NeedsPermission = ZXing.Net.Mobile.Android.PermissionsHandler.NeedsPermissionRequest(App.MainActivity);
			if (NeedsPermission)
			{
				ZXing.Net.Mobile.Android.PermissionsHandler.RequestPermissionsAsync(App.MainActivity);
			}
			if (App.EmailEnable)
			{
				// Any previous checker thread is aborted before a new one starts, so only one runs
				// after each resume.
				if (App._ThreadStartEmailServer != null)
				{
					App._ThreadStartEmailServer.Abort();
				}
				App._ThreadStartEmailServer = new Thread(() =>
				{
					EmailChecker.StartEmailChecker();
				});
				App._ThreadStartEmailServer.Start();
			}
			if (!App.ManualEnable)
			{
				Button_OUT.Enabled = false;
				Button_IN.Enabled = false;
				ButtonSearch.Enabled = false;
			}
			InitCamScan(NeedsPermission, canLoadUsersFromServer);
			// Coordinates are zeroed before the new fetch, so the DenyRegisterWithoutGPS checks
			// fail until a fresh fix is stored.
			App.Longitude = 0;
			App.Latitude = 0;
			GetLocation(20);
			FillListview();
			TimesToList();
		}

		/// <summary>
		/// Scans QR, EAN-13 and all 1D formats continuously with 3 s between reads. It uses the
		/// front camera unless UseBackCamera is set, and GetPhotoWithResult provides the frame
		/// (SourceYuv) that TimeRegistration compresses. Each result gets a fresh UnicID, which
		/// also voids any pending photo timer.
		/// </summary>
		private void scan()
		{
			MobileBarcodeScanningOptions opts = new MobileBarcodeScanningOptions
			{
				PossibleFormats = new List<BarcodeFormat>
				{
					BarcodeFormat.QR_CODE,
					BarcodeFormat.EAN_13,
					BarcodeFormat.All_1D
				},
				UseFrontCameraIfAvailable = !App.UseBackCamera,
				UseHighResolution = true,
				GetPhotoWithResult = true,
				DelayBetweenContinuousScans = 3000
			};
			App.scanFragment.StartScanning(result =>
			{
				UnicID = System.Guid.NewGuid().ToString();
				TimeRegistration(result, UnicID);
			}, opts);
		}

		/// <summary>
		/// Writes one start or end event for App.CurrentUser. A null or empty result is accepted
		/// only with "nofoto". Scanned text other than "CurrentImage" must pass CameraEnable and
		/// AutoRegistrationZxing. The method then speaks, fixes the time, builds the photo, saves,
		/// notifies, syncs and refreshes.
		/// </summary>
		private void TimeRegistration(ZXing.Result result, string _UnicID)
		{
			if ((result == null || string.IsNullOrEmpty(result.Text)) && _UnicID != "nofoto")
			{
				listViewWorkers.Enabled = true;
				EditTextSearchUser.Enabled = true;
				ButtonSearch.Enabled = true;
				return;
			}
			if (result != null && result.Text != "CurrentImage")
			{
				if (!App.CameraEnable)
				{
					return;
				}
				string searchstr = result.Text.Trim();
				if (searchstr != "")
				{
					if (!AutoRegistrationZxing(searchstr))
					{
						return;
					}
				}
				else
				{
					return;
				}
				LastZxingRegistration = DateTime.Now;
			}
			string WorkerName = "";
			string WorkerLastName = "";
			string WorkerLastName2 = "";
			string WorkerLastName3 = "";
			try
			{
				WorkerName = App.CurrentUser[0];
				WorkerLastName = "";
				WorkerLastName2 = "";
				WorkerLastName3 = "";

				// Splits the name into up to three parts for the voice placeholders; four or more
				// parts leave them empty.
				String[] sp = WorkerName.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
				if (sp.Count() == 3)
				{
					WorkerLastName = sp[0].Trim();
					WorkerLastName2 = sp[1].Trim();
					WorkerLastName3 = sp[2].Trim();
				}
				else if (sp.Count() == 2)
				{
					WorkerLastName = sp[0].Trim();
					WorkerLastName2 = sp[1].Trim();
				}
				else if (sp.Count() == 1)
				{
					WorkerLastName = sp[0].Trim();
				}
			}
			catch
			{
			}
			if (App.ThisStart && App.SoundEnable && App.INVoice != "" && App.WhoTake == "")
			{
				// @Name1..@Name3 are replaced before @Name; in the other order "@Name1" would
				// become the full name followed by "1". Example: "Hi @Name1" with "Alpha Beta"
				// gives "Hi Alpha".
				string INVoice = App.INVoice.Replace("@Name1", WorkerLastName).Replace("@Name2", WorkerLastName2).Replace("@Name3", WorkerLastName3).Replace("@Name", WorkerName);
				StaticVoids.SpeakTextNow(INVoice);
			}
			if (!App.ThisStart && App.SoundEnable && App.OUTVoice != "" && App.WhoTake == "")
			{
				string OUTVoice = App.OUTVoice.Replace("@Name1", WorkerLastName).Replace("@Name2", WorkerLastName2).Replace("@Name3", WorkerLastName3).Replace("@Name", WorkerName);
				StaticVoids.SpeakTextNow(OUTVoice);
			}
			UnicID = System.Guid.NewGuid().ToString();
			// GetNetTime returns this same value on failure; equality with it means "no network
			// time".
			DateTime checkDate = new System.DateTime(1900, 1, 1);
			DateTime checkDateNetTime = new System.DateTime(1900, 1, 1);
			if (App.GetExactTime)
			{
				checkDateNetTime = GetNetTime();
				if (checkDateNetTime == checkDate)
				{
					App.ExactTime = 0;
					App.CurrentTimeNow = System.DateTime.Now;
				}
				else
				{
					App.ExactTime = 1;
					App.CurrentTimeNow = checkDateNetTime;
				}
				// ExactTime records the clock used (1 = network); the value stored is UTC seconds
				// since the Unix epoch plus 78319, cast to int.
				App.CurrentTimeNowUnix = (int)(App.CurrentTimeNow.ToUniversalTime().Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds) + 78319;
				// When the computed value equals this fixed number, the device clock is used
				// instead.
				if (App.CurrentTimeNowUnix == -2147405329)
				{
					App.ExactTime = 0;
					App.CurrentTimeNow = System.DateTime.Now;
					App.CurrentTimeNowUnix = (int)(App.CurrentTimeNow.ToUniversalTime().Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds) + 78319;
				}
			}
			else
			{
				App.ExactTime = 0;
				App.CurrentTimeNow = System.DateTime.Now;
				App.CurrentTimeNowUnix = (int)(App.CurrentTimeNow.ToUniversalTime().Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds) + 78319;
			}
			if (App.RoundTime)
			{
				// Rounding applies only when minutes are non-zero: a start at 08:10 becomes 09:00,
				// an end at 17:50 becomes 17:00, and 08:00:30 is left as it is.
				if (App.CurrentTimeNow.Minute > 0)
				{
					if (App.ThisStart)
					{
						App.CurrentTimeNow = new System.DateTime(App.CurrentTimeNow.Year,
							App.CurrentTimeNow.Month,
							App.CurrentTimeNow.Day,
							App.CurrentTimeNow.Hour,
							0,
							0).AddHours(1);
					}
					else
					{
						App.CurrentTimeNow = new System.DateTime(App.CurrentTimeNow.Year,
							App.CurrentTimeNow.Month,
							App.CurrentTimeNow.Day,
							App.CurrentTimeNow.Hour,
							0,
							0);
					}
					App.CurrentTimeNowUnix = (int)(App.CurrentTimeNow.ToUniversalTime().Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds) + 78319;
				}
			}
			byte[] photoBytes = null;
			if (_UnicID != "nofoto" && App.GetPhoto)
			{
				try
				{
					int realWidth = 240;
					int realHeight = 320;
					// The target box is 240x320; PhotoSize "1" gives 192x256 and "3" gives
					// 480x640.
					if (App.PhotoSize == "1")
					{
						realWidth = (int)(realWidth / 1.25);
						realHeight = (int)(realHeight / 1.25);
					}
					if (App.PhotoSize == "3")
					{
						realWidth = realWidth * 2;
						realHeight = realHeight * 2;
					}

					MemoryStream stream1 = new MemoryStream();

					// The scanner's YUV frame is compressed to JPEG at quality 75 so that
					// BitmapFactory can decode it; this needs a non-null result, which the nofoto
					// path never reaches here.
					result.SourceYuv.CompressToJpeg(new Rect(0, 0, result.SourceWidth, result.SourceHeight), 75, stream1);


					byte[] buffer = stream1.ToArray();

					BitmapFactory.Options options = new BitmapFactory.Options();
					options.InJustDecodeBounds = true;


					int height = result.SourceHeight;
					int width = result.SourceWidth;
					int inSampleSize = 1;
					// Frame height is compared with the target width and frame width with the
					// target height; for a 1280x720 frame and the default box the sample size is
					// 720/240 = 3.
					if (height > realWidth || width > realHeight)
					{
						if (width > height)
						{
							inSampleSize = height / realWidth;
						}
						else
						{
							inSampleSize = width / realHeight;
						}
					}

					options.InSampleSize = inSampleSize;
					options.InJustDecodeBounds = false;
					Bitmap bitmap = BitmapFactory.DecodeByteArray(buffer, 0, buffer.Length, options);

					// Rotation depends on display rotation and camera: 0 rotates 90 (back) or 270
					// (front), 270 rotates 180, 180 rotates 270 (back) or 90 (front), and 90 keeps
					// the frame; configured extra degrees are added, and a value that fails to
					// parse adds 0.
					if (degrees == 0)
					{
						Matrix matrix = new Matrix();
						if (App.UseBackCamera)
						{
							int _DegreeOfRotation = 0;
							int.TryParse(App.DegreeOfRotationBack, out _DegreeOfRotation);
							matrix.SetRotate(90 + _DegreeOfRotation);
						}
						else
						{
							int _DegreeOfRotation = 0;
							int.TryParse(App.DegreeOfRotationFront, out _DegreeOfRotation);
							matrix.SetRotate(270 + _DegreeOfRotation);
						}
						bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
					}
					else if (degrees == 270)
					{
						Matrix matrix = new Matrix();
						int _DegreeOfRotation = 0;
						int.TryParse(App.DegreeOfRotationFront, out _DegreeOfRotation);
						matrix.SetRotate(180 + _DegreeOfRotation);
						bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
					}
					else if (degrees == 180)
					{
						Matrix matrix = new Matrix();
						if (App.UseBackCamera)
						{
							int _DegreeOfRotation = 0;
							int.TryParse(App.DegreeOfRotationBack, out _DegreeOfRotation);
							matrix.SetRotate(270 + _DegreeOfRotation);
						}
						else
						{
							int _DegreeOfRotation = 0;
							int.TryParse(App.DegreeOfRotationFront, out _DegreeOfRotation);
							matrix.SetRotate(90 + _DegreeOfRotation);
						}
						bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
					}

					MemoryStream stream = new MemoryStream();
					// App.PicQ sets the JPEG quality of the stored photo.
					bitmap.Compress(Bitmap.CompressFormat.Jpeg, App.PicQ, stream);
					photoBytes = stream.ToArray();
				}
				catch (Exception ex)
				{
					try
					{
						StaticVoids.SaveLog("Error compress image (" + (App.CurrentUser) + "): " + ex.Message.Trim().Replace("\r\n", " "));
					}
					catch
					{
					}
				}
			}
			try
			{
				// Stored as "lat,long" with decimal commas turned into dots, so locales that use
				// commas still give one comma-separated pair; "0,0" without a fix.
				string GPSPos = App.Latitude.ToString().Replace(",", ".") + "," +
				App.Longitude.ToString().Replace(",", ".");
				string _UserGroup = "";
				if (App.CurrentUser.Length > 1)
				{
					_UserGroup = App.CurrentUser[1];
				}
				try
				{
					// A start inserts a new row: local DateRow text, offset WorkStart,
					// ExactTimeStart, code in Value1, GPS in Value2, WhoTake in Value4, the photo,
					// fixed Version '1.0' and Sent '0'.
					if (App.ThisStart)
					{
						using (var con = new SqliteConnection(App.connectionString))
						{
							con.Open();
							using (SqliteCommand cmd = con.CreateCommand())
							{
								cmd.CommandText = "INSERT INTO TimeSheet (" +
													"DateRow," +
													"UserName," +
													"IP," +
													"Host," +
													"WorkStart," +
													"ExactTimeStart," +
													"Version," +
													"Sent," +
													"Value1," +
													"Value2," +
													"Value4," +
													"PhotoStart" +
													") VALUES (" +
													"@DateRow," +
													"@UserName," +
													"@IP," +
													"@Host," +
													"@WorkStart," +
													"@ExactTimeStart," +
													"'1.0'," +
													"'0'," +
													"@CurrentUserCode," +
													"@CurrentGPS," +
													"@WhoTake," +
													"@photo)";
								cmd.Parameters.Add("@DateRow", System.Data.DbType.String).Value = String.Format("{0:yyyy-MM-dd HH:mm:ss}", App.CurrentTimeNow);
								cmd.Parameters.Add("@UserName", System.Data.DbType.String).Value = App.CurrentUser[0];
								cmd.Parameters.Add("@IP", System.Data.DbType.String).Value = App.CurrentIP;
								cmd.Parameters.Add("@Host", System.Data.DbType.String).Value = App.DeviceName;
								cmd.Parameters.Add("@WorkStart", System.Data.DbType.Int64).Value = App.CurrentTimeNowUnix;
								cmd.Parameters.Add("@ExactTimeStart", System.Data.DbType.Int64).Value = App.ExactTime;
								cmd.Parameters.Add("@CurrentUserCode", System.Data.DbType.String).Value = _UserGroup;
								cmd.Parameters.Add("@CurrentGPS", System.Data.DbType.String).Value = GPSPos;
								cmd.Parameters.Add("@WhoTake", System.Data.DbType.String).Value = App.WhoTake;
								cmd.Parameters.Add("@photo", System.Data.DbType.Binary).Value = photoBytes;
								cmd.ExecuteNonQuery();
							}
							con.Close();
							App.MainActivity.RunOnUiThread(() =>
							{
								TextViewTime_IN.Text = _df.Format(new Date(((App.CurrentTimeNowUnix - 78319) * 1000)));
								Button_IN.Enabled = false;
								Button_OUT.Enabled = true;
								listViewWorkers.Enabled = true;
								EditTextSearchUser.Enabled = true;
								ButtonSearch.Enabled = true;
							});

							// Sends the event to each comma-separated chat ID; when
							// TelegramPersBot is empty or null the loop stops after the first one.
							foreach (string _ChatID in App.TelegramIDs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
							{
								StaticVoids.SendToTelegram(App.CurrentUser[0],
									_df.Format(new Date(((App.CurrentTimeNowUnix - 78319) * 1000))),
									App.ExactTime,
									App.WhoTake,
									photoBytes,
									App.ThisStart,
									_ChatID.Trim(),
									GPSPos
									);
								if (App.TelegramPersBot == "" || App.TelegramPersBot == null)
								{
									break;
								}
							}
						}
					}
					else
					{
						using (var con = new SqliteConnection(App.connectionString))
						{
							con.Open();
							using (SqliteCommand cmd = con.CreateCommand())
							{
								// An end updates the user's row with the largest _id, setting
								// WorkEnd, ExactTimeEnd, GPS in Value3, WhoTake in Value5 and the
								// photo, resetting Sent to '0' and nulling Value7.
								cmd.CommandText = "UPDATE TimeSheet " +
													"SET WorkEnd = @WorkEnd," +
													"ExactTimeEnd = @ExactTimeEnd," +
													"Sent = '0'," +
													"Value3 = @CurrentGPS," +
													"Value5 = @WhoTake," +
													"PhotoEnd = @photo," +
                                                    "[Value7]= NULL WHERE _id =" +
													"(SELECT MAX(_id) FROM TimeSheet WHERE [UserName] =" +
													"@UserName" +
													")";
								cmd.Parameters.Add("@WorkEnd", System.Data.DbType.Int64).Value = App.CurrentTimeNowUnix;
								cmd.Parameters.Add("@ExactTimeEnd", System.Data.DbType.Int64).Value = App.ExactTime;
								cmd.Parameters.Add("@CurrentGPS", System.Data.DbType.String).Value = GPSPos;
								cmd.Parameters.Add("@WhoTake", System.Data.DbType.String).Value = App.WhoTake;
								cmd.Parameters.Add("@photo", System.Data.DbType.Binary).Value = photoBytes;
								cmd.Parameters.Add("@UserName", System.Data.DbType.String).Value = App.CurrentUser[0];
								cmd.ExecuteNonQuery();
							}
							con.Close();
							App.MainActivity.RunOnUiThread(() =>
							{
								TextViewTime_OUT.Text = _df.Format(new Date(((App.CurrentTimeNowUnix - 78319) * 1000)));
								Button_IN.Enabled = false;
								Button_OUT.Enabled = false;
								listViewWorkers.Enabled = true;
								EditTextSearchUser.Enabled = true;
								ButtonSearch.Enabled = true;
							});
							foreach (string _ChatID in App.TelegramIDs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
							{
								StaticVoids.SendToTelegram(App.CurrentUser[0],
									_df.Format(new Date(((App.CurrentTimeNowUnix - 78319) * 1000))),
									App.ExactTime,
									App.WhoTake,
									photoBytes,
									App.ThisStart,
									_ChatID.Trim(),
									GPSPos
									);
								if (App.TelegramPersBot == "" || App.TelegramPersBot == null)
								{
									break;
								}
							}
						}
					}
					// The beep plays only when sound is on and no voice text is set for this
					// direction.
					if ((App.ThisStart && App.SoundEnable && App.INVoice == "") || (!App.ThisStart && App.SoundEnable && App.OUTVoice == ""))
					{
						StaticVoids.PlaySoundAsync("beep1.mp3");
					}
					// WhoTake is cleared after every save attempt, success or failure, so the next
					// registration starts without one.
					App.WhoTake = "";
				}
				catch (Exception ex)
				{
					App.WhoTake = "";
					try
					{
						StaticVoids.SaveLog("Error save record (" + (App.CurrentUser) + "): " + ex.Message.Trim().Replace("\r\n", " "));
					}
					catch
					{
					}
					App.MainActivity.RunOnUiThread(() =>
					{
						Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
						listViewWorkers.Enabled = true;
						EditTextSearchUser.Enabled = true;
						ButtonSearch.Enabled = true;
						StaticVoids.PlaySoundAsync("error.mp3");
					});
				}
				// Runs after both success and failure: updates the cached start/end, refreshes the
				// history without touching the labels, starts an FTP send when an address or
				// network folder is set, then calls SendToWTS.
				SetStartEndTime(App.CurrentTimeNowUnix);
				UIUpdate(false);
				if (App.FTPEnable)
				{
					if (App.FTPaddress != "" || App.NetworkFolder != "")
					{
						App._ThreadStartFTPServer = new Thread(() =>
						{
							FTPSender.FtpSend();
						});
						App._ThreadStartFTPServer.Start();
					}
				}
                StaticVoids.SendToWTS();
            }
			catch
			{
			}
		}

		/// <summary>
		/// Asks a public NTP host for the time over UDP port 123 with 2 s timeouts, then a second
		/// host with 1 s timeouts, and converts the answer to local time with the current zone
		/// offset. It returns the 1900 sentinel when both fail.
		/// </summary>
		public static DateTime GetNetTime()
		{
			DateTime emptyDate = new System.DateTime(1900, 1, 1);
			DateTime netTime = new System.DateTime(1900, 1, 1);
			try
			{
				byte[] ntpData = new byte[48];
				using UdpClient udpClient = new UdpClient();
				udpClient.Client.SendTimeout = 2000;
				udpClient.Client.ReceiveTimeout = 2000;
				IPHostEntry hostEntry = Dns.GetHostEntry("1.pool.ntp.org");
				IPEndPoint endPoint = new IPEndPoint(hostEntry.AddressList[0], 123);
				udpClient.Connect(endPoint);
				// This header byte marks the 48-byte packet as a client request in the NTP format.
				ntpData[0] = 0x1B;
				udpClient.Send(ntpData, ntpData.Length);
				ntpData = udpClient.Receive(ref endPoint);
				ulong intPart = 0;
				ulong fractPart = 0;
				for (int i = 0; i <= 3; i++)
				{
					// Bytes 40-43 are the big-endian whole seconds since 1900; bytes 44-47 are the
					// fraction in units of 1/2^32 second.
					intPart = 256 * intPart + ntpData[40 + i];
				}
				for (int i = 4; i <= 7; i++)
				{
					fractPart = 256 * fractPart + ntpData[40 + i];
				}
				// Whole seconds to milliseconds plus the fraction scaled to milliseconds; a
				// fraction of 0x80000000 adds 500 ms.
				ulong milliseconds = intPart * 1000 + fractPart * 1000 / 0x100000000UL;
				DateTime utcTime = new System.DateTime(1900, 1, 1);
				// One millisecond is 10,000 ticks.
				utcTime += TimeSpan.FromTicks((long)milliseconds * 10000);
				netTime = utcTime + System.TimeZone.CurrentTimeZone.GetUtcOffset(utcTime);
			}
			catch (Exception)
			{
				netTime = emptyDate;
			}
			if (netTime != emptyDate)
			{
				return netTime;
			}
			// The second host is tried only when the first attempt left the sentinel.
			try
			{
				byte[] ntpData = new byte[48];
				using UdpClient udpClient = new UdpClient();
				udpClient.Client.SendTimeout = 1000;
				udpClient.Client.ReceiveTimeout = 1000;
				IPHostEntry hostEntry = Dns.GetHostEntry("time.windows.com");
				IPEndPoint endPoint = new IPEndPoint(hostEntry.AddressList[0], 123);
				udpClient.Connect(endPoint);
				ntpData[0] = 0x1B;
				udpClient.Send(ntpData, ntpData.Length);
				ntpData = udpClient.Receive(ref endPoint);
				ulong intPart = 0;
				ulong fractPart = 0;
				for (int i = 0; i <= 3; i++)
				{
					intPart = 256 * intPart + ntpData[40 + i];
				}
				for (int i = 4; i <= 7; i++)
				{
					fractPart = 256 * fractPart + ntpData[40 + i];
				}
				ulong milliseconds = intPart * 1000 + fractPart * 1000 / 0x100000000UL;
				DateTime utcTime = new System.DateTime(1900, 1, 1);
				utcTime += TimeSpan.FromTicks((long)milliseconds * 10000);
				netTime = utcTime + System.TimeZone.CurrentTimeZone.GetUtcOffset(utcTime);
			}
			catch (Exception ex)
			{
				// Only the second failure is logged; the first is silent.
				try
				{
					StaticVoids.SaveLog("Error get internet time (" + (App.CurrentUser) + "): " + ex.Message.Trim().Replace("\r\n", " "));
				}
				catch
				{
				}
				netTime = emptyDate;
			}
			return netTime;
		}
	}
}
