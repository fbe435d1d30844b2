/*
 * Shows the app's log text, taken from App.LogText, in an EditText that cannot be typed into. Each
 * view creation marks the third navigation menu item as checked, and each resume sets
 * App.CurrentFragmentNumber to 4.
 */
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;

namespace WorkTime.Resources.layout
{
    public class FragmentLog : Fragment
    {
        EditText EditTextLog;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public static FragmentLog NewInstance()
        {
            FragmentLog frag = new FragmentLog { Arguments = new Bundle() };
            return frag;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_layout_log, container, false);

            App.navigationView.Menu.GetItem(2).SetChecked(true);
            EditTextLog = view.FindViewById<EditText>(Resource.Id.editTextLog); // Журнал
            EditTextLog.Text = App.LogText; // Журнал
            // Puts the cursor after the last character, at the end of the log.
            EditTextLog.SetSelection(EditTextLog.Text.Length);
            // A null KeyListener stops keyboard input, so the text stays read-only.
            EditTextLog.KeyListener = null;

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Set on each resume, not only at creation, so it holds after returning here.
            App.CurrentFragmentNumber = 4; // Фрагмент журнал
        }
    }

}
