using System;
using Android.Content;
using Android.OS;
using Android.Provider;
using static Android.OS.PowerManager;
using static WorkTime.StaticVoids;
namespace WorkTime
{
    public static class Automatics
    {
        internal static void ExpandApp()
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                wakeDevice();
                if (!App.MainActivityVisible)
                    App.MainActivity.RunOnUiThread(() =>
                    {
                        Intent startMain = new Intent(App.MainActivity, typeof(MainActivity));
                        startMain.SetAction(Intent.ActionMain);
                        startMain.SetFlags(ActivityFlags.NewTask);
                        startMain.AddCategory(Intent.CategoryLauncher);
                        App.MainActivity.StartActivity(startMain);
                    });
            }
            catch (Exception)
            {
            }
        }

        internal static void wakeDevice()
        {
            try
            {
                PowerManager pm = (PowerManager)App.MainActivity.GetSystemService(global::Android.Content.Context.PowerService);
                int screenBrightWakeLock = (int)pm.Class.GetField("SCREEN_BRIGHT_WAKE_LOCK").GetInt(null);
                int fullWakeLock = (int)pm.Class.GetField("FULL_WAKE_LOCK").GetInt(null);
                int acquireCausesWakeup = (int)pm.Class.GetField("ACQUIRE_CAUSES_WAKEUP").GetInt(null);
                WakeLock wl = pm.NewWakeLock((WakeLockFlags)(screenBrightWakeLock | fullWakeLock | acquireCausesWakeup), "ScreenWakeLock");
                wl.Acquire();
                wl.Release();
            }
            catch (Exception)
            {
            }
        }
    }
}
