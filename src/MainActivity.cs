using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Preferences;
using Mono.Data.Sqlite;
using WorkTime.Fragments;
using WorkTime.Resources.layout;

namespace WorkTime
{
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme", LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation)]
    public class MainActivity : AppCompatActivity
    {
        static DrawerLayout drawerLayout;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            App.MainActivity = this;
            SetContentView(Resource.Layout.activity_main);
            drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            App.fragManager = SupportFragmentManager;
            App.navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            App.navigationView.NavigationItemSelected += (sender, e) =>
            {
                int[] items = { Resource.Id.nav_main, Resource.Id.nav_employees, Resource.Id.nav_log, Resource.Id.nav_preferences };
                ListItemClicked(Array.IndexOf(items, e.MenuItem.ItemId) + 1);
            };
            App.LocalTimeZone = Java.Util.TimeZone.Default;
            App.DeviceID = Android.Provider.Settings.Secure.GetString(ContentResolver, Android.Provider.Settings.Secure.AndroidId);
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            App.RNDID = prefs.GetInt("RNDID", 0);
            if (App.RNDID == 0)
            {
                App.RNDID = new Random().Next(100000, 1000000);
                prefs.Edit().PutInt("RNDID", App.RNDID).Apply();
            }
            App._dir = new Java.IO.File(Android.OS.Environment.ExternalStorageDirectory, "WorkTime");
            App._dir.Mkdirs();
            App._tempdir = new Java.IO.File(App._dir, "temp");
            App._tempdir.Mkdirs();
            App._fileBD = new Java.IO.File(App._dir, App.DatabaseFileName);
            App.connectionString = String.Format("Data Source={0};Version=3;", App._fileBD.Path);
            try
            {
                using (var con = new SqliteConnection(App.connectionString))
                {
                    con.Open();
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Users (_id INTEGER PRIMARY KEY AUTOINCREMENT, UserName TEXT, Value1 TEXT, Value2 TEXT, Photo BLOB);" +
                            "CREATE TABLE IF NOT EXISTS TimeSheet (_id INTEGER PRIMARY KEY AUTOINCREMENT, DateRow TEXT, UserName TEXT, IP TEXT, Host TEXT, " +
                            "WorkStart INTEGER, WorkEnd INTEGER, ExactTimeStart INTEGER, ExactTimeEnd INTEGER, Version TEXT, Sent TEXT, " +
                            "Value1 TEXT, Value2 TEXT, Value3 TEXT, Value4 TEXT, Value5 TEXT, Value7 TEXT, PhotoStart BLOB, PhotoEnd BLOB)";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                StaticVoids.SaveLog("Error create database: " + ex.Message.Trim().Replace("\r\n", " "));
            }
            string logFile = App._dir.Path + "/log.txt";
            App.LogText = System.IO.File.Exists(logFile) ? System.IO.File.ReadAllText(logFile) : "";
            string pin = prefs.GetString("PinCode", "");
            if (pin != "")
            {
                new System.Threading.Thread(() => StaticVoids.ActPC(pin)).Start();
            }
            ListItemClicked(1);
        }

        protected override void OnResume()
        {
            base.OnResume();
            App.MainActivityVisible = true;
            Android.Nfc.NfcAdapter.GetDefaultAdapter(this)?.EnableForegroundDispatch(this, PendingIntent.GetActivity(this, 0, new Intent(this, typeof(MainActivity)).SetFlags(ActivityFlags.SingleTop), 0), null, null);
        }

        protected override void OnPause()
        {
            base.OnPause();
            App.MainActivityVisible = false;
            Android.Nfc.NfcAdapter.GetDefaultAdapter(this)?.DisableForegroundDispatch(this);
            if (App.KioskMode)
            {
                App._ThreadAutomatics = new System.Threading.Thread(Automatics.ExpandApp);
                App._ThreadAutomatics.Start();
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            try
            {
                byte[] tagId = intent.GetByteArrayExtra(Android.Nfc.NfcAdapter.ExtraId);
                if (App.NFCEnable && tagId != null)
                {
                    App.isNFC = true;
                    if (App.CurrentFragmentNumber == 1)
                    {
                        App._FragmentMain.AutoRegistration(BitConverter.ToString(tagId).Replace("-", ""));
                    }
                }
            }
            catch (Exception ex)
            {
                StaticVoids.SaveLog("Error NFC: " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        public static void ListItemClicked(int position, bool passed = false)
        {
            if (!passed && position > 1 && position < 5 && !string.IsNullOrEmpty(App.PrefPassword))
            {
                AskPassword(position);
                return;
            }
            Android.Support.V4.App.Fragment fragment;
            switch (position)
            {
                case 1:
                    fragment = FragmentMain.NewInstance();
                    break;
                case 2:
                    fragment = FragmentSettings.NewInstance();
                    break;
                case 3:
                    fragment = FragmentLog.NewInstance();
                    break;
                case 4:
                    fragment = new FragmentPrefMain();
                    break;
                default:
                    return;
            }
            App.fragManager.PopBackStack(null, Android.Support.V4.App.FragmentManager.PopBackStackInclusive);
            App.fragManager.BeginTransaction().Replace(Resource.Id.content_frame, fragment).Commit();
            drawerLayout.CloseDrawers();
        }

        static void AskPassword(int position)
        {
            Android.Widget.EditText password = new Android.Widget.EditText(App.MainActivity) { Id = Resource.Id.PasswordEditText, InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword };
            App.IsLoginPageShow = true;
            Android.Support.V7.App.AlertDialog dialog = new Android.Support.V7.App.AlertDialog.Builder(App.MainActivity)
                .SetTitle(Resource.String.pref_PrefPassword)
                .SetView(password)
                .SetPositiveButton(Resource.String.recheck, (sender, e) =>
                {
                    App.IsLoginPageShow = false;
                    if (password.Text == App.PrefPassword)
                    {
                        ListItemClicked(position, true);
                    }
                    else
                    {
                        StaticVoids.ShowToast(App.MainActivity.GetString(Resource.String.WrongPassword));
                    }
                })
                .SetNegativeButton(Resource.String.Cancel, (sender, e) => { App.IsLoginPageShow = false; })
                .Create();
            dialog.CancelEvent += (sender, e) => { App.IsLoginPageShow = false; };
            dialog.Show();
            drawerLayout.CloseDrawers();
        }

        public static void verifyStoragePermissions(Activity activity, string kind)
        {
            string[] permissions = kind == "camera" ? App.PERMISSIONS_CAMERA : kind == "location" ? App.PERMISSIONS_LOCATION : App.PERMISSIONS_STORAGE;
            foreach (string permission in permissions)
            {
                if (ContextCompat.CheckSelfPermission(activity, permission) != Permission.Granted)
                {
                    ActivityCompat.RequestPermissions(activity, permissions, App.REQUEST_EXTERNAL_STORAGE);
                    return;
                }
            }
        }
    }
}
