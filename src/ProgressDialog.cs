/*
 * Supplies listeners for an Android ProgressDialog. The cancel listener stores the context and
 * activity it is given, and its OnCancel has an empty body. The show listener keeps the dialog
 * and, once the dialog appears, tints the spinning progress bar grey.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using System;
namespace WorkTime
{
    public class ProgressDialogCancel : Java.Lang.Object, IDialogInterfaceOnCancelListener
    {
        Context _context = null;
        readonly Android.App.Activity _activity = null;
        public ProgressDialogCancel(Context context, Android.App.Activity activity) : base()
        {
            _context = context;
            _activity = activity;
        }
        public void OnCancel(IDialogInterface dialog)
        {

        }
    }
    public class ProgressDialogShow : Java.Lang.Object, IDialogInterfaceOnShowListener
    {
        Context _context = null;
        readonly Android.App.Activity _activity = null;
        Android.App.ProgressDialog _ProgressDialog = null;
        public ProgressDialogShow(Context context, Android.App.Activity activity, Android.App.ProgressDialog progressDialog) : base()
        {
            _context = context;
            _activity = activity;
            _ProgressDialog = progressDialog;
        }
        public void OnShow(IDialogInterface dialog)
        {
            // Looks up the platform's built-in progress bar inside the dialog, which exists only
            // after the dialog has been shown.
            Android.Widget.ProgressBar ProgressBar = (Android.Widget.ProgressBar)_ProgressDialog.FindViewById(Android.Resource.Id.Progress);
            // Multiply combines the spinner's own colour with RGB (133, 133, 133), giving a darker
            // grey version of the original drawable.
            ProgressBar.IndeterminateDrawable.SetColorFilter(new Color(133, 133, 133), PorterDuff.Mode.Multiply);
        }
    }
}
