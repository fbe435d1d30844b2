/*
 * Runs a four-page wizard that asks for storage, camera and location permissions before opening
 * MainActivity, and skips straight to MainActivity when storage and camera are already granted.
 * OnCreate decides whether the wizard is needed, wires the Back and Next buttons, and shows page
 * 1. The buttons only change CurrentPage; SetPageViews then reads it to set the text and button
 * states and to request the permission for that page. Permission dialogs are answered through
 * OnRequestPermissionsResult, which hands the result back to the permissions plugin.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Widget;
using Android.OS;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Permission = Plugin.Permissions.Abstractions.Permission;

namespace WorkTime
{
    /// <summary>
    /// Listing these configuration changes makes Android deliver rotation, keyboard and navigation
    /// changes to the running activity instead of recreating it, so CurrentPage and the wiring done
    /// in OnCreate survive a rotation.
    /// </summary>
    [Activity(Label = "@string/app_name", MainLauncher = true, WindowSoftInputMode = Android.Views.SoftInput.StateAlwaysHidden, ConfigurationChanges=ConfigChanges.Orientation|ConfigChanges.ScreenSize|ConfigChanges.Keyboard|ConfigChanges.KeyboardHidden|ConfigChanges.Navigation)]
    public class PermissionWizardActivity : Activity
    {
        /// <summary>
        /// Wizard page from 1 to 4: 1 is the introduction, 2 is storage, 3 is camera and 4 is
        /// location.
        /// </summary>
        int CurrentPage = 1;
        EditText EditTextPermissionWizardMain;
        Button ButtonPermissionWizardBack;
        Button ButtonPermissionWizardNext;
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Passes the system's answer to the permissions plugin, which completes the
            // RequestPermissionsAsync task awaited in SetPageViews; without this call that await
            // would not get the user's choice.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Gives the current-activity plugin this activity, which the permissions plugin uses
            // to show its request dialogs.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);
            try
            {
                var NeedWizard = GetNeedPermissionWizard();
                // Reading Result blocks the UI thread until both checks finish. If nothing is
                // missing, MainActivity opens and this activity finishes. Any exception is
                // swallowed, so a failed check leaves the wizard showing.
                if (NeedWizard.Result == false)
                {
                    StartActivity(new Intent(Application.Context, typeof(MainActivity)));
                    Finish();
                }
            }
            catch (Exception)
            { }
            SetContentView(Resource.Layout.PermissionWizardLayout);
            EditTextPermissionWizardMain = FindViewById<EditText>(Resource.Id.EditTextPermissionWizardMain);
            ButtonPermissionWizardBack = FindViewById<Button>(Resource.Id.ButtonPermissionWizardBack);
            ButtonPermissionWizardNext = FindViewById<Button>(Resource.Id.ButtonPermissionWizardNext);
            // Each creation starts the wizard at the introduction page.
            CurrentPage = 1;
            ButtonPermissionWizardBack.Click += delegate
            {
                // Back stops at page 1 and then redraws whatever page is current.
                if (CurrentPage != 1)
                {
                    CurrentPage--;
                }
                SetPageViews();
            };
            ButtonPermissionWizardNext.Click += delegate
            {
                // Next stops at page 4. On page 3 it moves to 4, and SetPageViews relabels the
                // button to Done. A second press on page 4 leaves the page unchanged, finds the
                // Done label and opens MainActivity.
                if (CurrentPage != 4)
                {
                    CurrentPage++;
                }
                // The Done label, set only by page 4, is the signal that the wizard is finished,
                // so the check reads the button's text rather than the page number.
                if (ButtonPermissionWizardNext.Text == GetString(Resource.String.Done))
                {
                    StartActivity(new Intent(Application.Context, typeof(MainActivity)));
                    Finish();
                }
                SetPageViews();
            };
            SetPageViews();
        }
        /// <summary>
        /// Returns true when storage or camera is not granted; location is not checked here. For
        /// example, storage granted and camera denied gives true. If a check throws, the result so
        /// far is returned, so a failure on the first check gives false.
        /// </summary>
        async Task<bool> GetNeedPermissionWizard()
        {
            List<Plugin.Permissions.Abstractions.Permission> Permissions = new List<Permission>() { Permission.Storage, Permission.Camera };
            bool IsNeed = false;
            try
            {
                foreach (Plugin.Permissions.Abstractions.Permission P in Permissions)
                {
                    var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(P);
                    if (status != PermissionStatus.Granted)
                    {
                        IsNeed = true;
                    }
                }
            }
            catch (Exception)
            { }
            return IsNeed;
        }
        /// <summary>
        /// Redraws the page for CurrentPage and, on pages 2 to 4, requests that page's permission
        /// when it is missing. It is async void, so the button handlers go on without waiting for
        /// it.
        /// </summary>
        async void SetPageViews()
        {
            ButtonPermissionWizardNext.Text = GetString(Resource.String.Next);
            // Next starts disabled and is enabled again by each page's branch, so an exception
            // before that point leaves the user unable to go forward.
            ButtonPermissionWizardNext.Enabled = false;
            try
            {
                PermissionStatus status;
                switch (CurrentPage)
                {
                    case 1:
                        EditTextPermissionWizardMain.Text = GetString(Resource.String.StartPermissionWizardDescribe);
                        ButtonPermissionWizardBack.Enabled = false;
                        ButtonPermissionWizardNext.Enabled = true;
                        break;
                    case 2:
                        status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                        if (status != PermissionStatus.Granted)
                        {
                            // Asks only for storage. If the plugin's result has no entry for it,
                            // the status read by the earlier check is kept.
                            Dictionary<Permission, PermissionStatus> results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
                            if (results.ContainsKey(Permission.Storage))
                            {
                                status = results[Permission.Storage];
                            }
                            // Unknown counts as granted here, so the user can continue when the
                            // plugin cannot tell the state.
                            if (status == PermissionStatus.Granted || status == PermissionStatus.Unknown)
                            {
                                EditTextPermissionWizardMain.Text = GetString(Resource.String.StoragePermissionWizardDescribe);
                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;
                            }
                            else
                            {
                                EditTextPermissionWizardMain.Text = GetString(Resource.String.WarningPermissionWizardDescribe3);
                                ButtonPermissionWizardBack.Enabled = true;
                                // A refused storage permission keeps Next disabled, so the wizard
                                // cannot move past this page until it is granted.
                                ButtonPermissionWizardNext.Enabled = false;
                            }
                        }
                        else
                        {
                            EditTextPermissionWizardMain.Text = GetString(Resource.String.StoragePermissionWizardDescribe);
                            ButtonPermissionWizardBack.Enabled = true;
                            ButtonPermissionWizardNext.Enabled = true;
                        }
                        break;
                    case 3:
                        status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
                        if (status != PermissionStatus.Granted)
                        {
                            Dictionary<Permission, PermissionStatus> results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Camera });
                            if (results.ContainsKey(Permission.Camera))
                            {
                                status = results[Permission.Camera];
                            }
                            if (status == PermissionStatus.Granted || status == PermissionStatus.Unknown)
                            {
                                EditTextPermissionWizardMain.Text = GetString(Resource.String.CameraPermissionWizardDescribe);
                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;
                                // GetCamRes is called with this activity and true only once camera
                                // permission is granted or unknown, on either branch.
                                StaticVoids.GetCamRes(this, true);
                            }
                            else
                            {
                                EditTextPermissionWizardMain.Text = GetString(Resource.String.WarningPermissionWizardDescribe1);
                                ButtonPermissionWizardBack.Enabled = true;
                                // As with storage, a refused camera permission blocks Next.
                                ButtonPermissionWizardNext.Enabled = false;
                            }
                        }
                        else
                        {
                            EditTextPermissionWizardMain.Text = GetString(Resource.String.CameraPermissionWizardDescribe);
                            ButtonPermissionWizardBack.Enabled = true;
                            ButtonPermissionWizardNext.Enabled = true;
                            StaticVoids.GetCamRes(this, true);
                        }
                        break;
                    case 4:
                        status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                        if (status != PermissionStatus.Granted)
                        {
                            Dictionary<Permission, PermissionStatus> results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                            if (results.ContainsKey(Permission.Location))
                            {
                                status = results[Permission.Location];
                            }
                            if (status == PermissionStatus.Granted || status == PermissionStatus.Unknown)
                            {
                                EditTextPermissionWizardMain.Text = GetString(Resource.String.GPSPermissionWizardDescribe);
                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;
                            }
                            else
                            {
                                EditTextPermissionWizardMain.Text = GetString(Resource.String.WarningPermissionWizardDescribe2);
                                ButtonPermissionWizardBack.Enabled = true;
                                // Unlike storage and camera, a refused location permission still
                                // leaves Next enabled, so the wizard can finish without it.
                                ButtonPermissionWizardNext.Enabled = true;
                            }
                        }
                        else
                        {
                            EditTextPermissionWizardMain.Text = GetString(Resource.String.GPSPermissionWizardDescribe);
                            ButtonPermissionWizardBack.Enabled = true;
                            ButtonPermissionWizardNext.Enabled = true;
                        }
                        // The Done label is set on page 4 whatever the location result, and the
                        // Next handler checks for it to leave the wizard.
                        ButtonPermissionWizardNext.Text = GetString(Resource.String.Done);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            { }
        }
    }
}
