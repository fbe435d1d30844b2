using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using Java.Text;
using Java.Util;
using System.Linq;
using Android.Util;
using Android.Support.V7.App;

namespace WorkTime
{
    public class HomeScreenAdapterUsers : BaseAdapter<string[]>
    {
        public List<string[]> itemsOriginal;
        public List<string[]> items;
        Activity context;
        Java.Text.SimpleDateFormat _df = new Java.Text.SimpleDateFormat("HH:mm");

        public HomeScreenAdapterUsers(Activity context, List<string[]> items)
        {
            this.context = context;
            this.items = items;
            this.itemsOriginal = items;
            Filter = new ContactFilter(this);
        }
        public override long GetItemId(int position)
        {
            return position;
        }
        public override string[] this[int position]
        {
            get { return items[position]; }
        }
        public override int Count
        {
            get { return items.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            string[] item = items[position];
            View view = context.LayoutInflater.Inflate(Resource.Layout.rowitemscustomers, null);
            TextView poz = view.FindViewById<TextView>(Resource.Id.pozitionixml);
            poz.Text = (position+1).ToString();
            TextView name = view.FindViewById<TextView>(Resource.Id.textnamexml);
            name.Text = item[0];
            TextView Committed = view.FindViewById<TextView>(Resource.Id.textCommented);
            Committed.Text = item[1];
            LinearLayout timeblock = view.FindViewById<LinearLayout>(Resource.Id.timeblock);
            TextView timestart = view.FindViewById<TextView>(Resource.Id.timestartcustomer);
            TextView timestop = view.FindViewById<TextView>(Resource.Id.timestopcustomer);
            TextView textGoTime = view.FindViewById<TextView>(Resource.Id.textGoTime);
            ImageView PhotoImage = view.FindViewById<ImageView>(Resource.Id.printimage);
            ImageView Customer = view.FindViewById<ImageView>(Resource.Id.Customer);
            RelativeLayout LayoutPhoto = view.FindViewById<RelativeLayout>(Resource.Id.layout_photo);

            if (Committed.Text == "" || App.CurrentFragmentNumber == 1)
            {
                Committed.Visibility = ViewStates.Gone;
            }
            else
            {
                Committed.Visibility = ViewStates.Visible;
            }
            if (item.Length == 5 && App.WorkPeriod == "1")
            {
                if (item[3] != "")
                {
                    timeblock.Visibility = ViewStates.Visible;
                    try
                    {
                        timestart.Text = _df.Format(new Java.Util.Date((long.Parse(item[3]) - 78319L) * 1000L));
                    }
                    catch { }
                    try
                    {
                        timestop.Text = _df.Format(new Java.Util.Date((long.Parse(item[4]) - 78319L) * 1000L));
                    }
                    catch { }
                }
            }
            TableLayout table = (TableLayout)view.FindViewById(Resource.Id.Table);
            TextView objectisaction = view.FindViewById<TextView>(Resource.Id.objectisaction);
            if (item[2] != "")
            {
                objectisaction.Visibility = ViewStates.Visible;
                objectisaction.Text = App.MainActivity.GetString(Resource.String.objectisaction);
                if (App.ObjectIsAction) objectisaction.Text = App.MainActivity.GetString(Resource.String.reminder);
                table.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.MainColorLight));
            }
            else
            {
                objectisaction.Visibility = ViewStates.Gone;
            }
            if (item == App.CurrentUser && App.ListSelected)
            {
                if (item[2] != "")
                { 
                    table.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.MainColorStrong));
                }
                else
                {
                    table.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.MainColor));
                }
                name.Typeface = Android.Graphics.Typeface.DefaultBold;
                poz.Typeface = Android.Graphics.Typeface.DefaultBold;
                Committed.Typeface = Android.Graphics.Typeface.DefaultBold;
                objectisaction.Typeface = Android.Graphics.Typeface.DefaultBold;
                timestart.Typeface = Android.Graphics.Typeface.DefaultBold;
                timestop.Typeface = Android.Graphics.Typeface.DefaultBold;
                textGoTime.Typeface = Android.Graphics.Typeface.DefaultBold;
                byte[] byteArrayPhoto = null;
                Bitmap Photo = null;
                if (App.CustomersPhoto)
                {
                    if (App.tableItemUsersLoad.Count > 0)
                    {
                        try
                        {
                            byteArrayPhoto = App.tableItemUsersLoad.Where(x => x.User.Trim().ToLower() == item[0].Trim().ToLower() && x.Code.Trim().ToLower()==item[1].Trim().ToLower()).FirstOrDefault().byteArrayPhoto;
                        }
                        catch { }
                    }
                    if (byteArrayPhoto != null)
                    {
                        try
                        {
                            Photo = BitmapFactory.DecodeByteArray(byteArrayPhoto, 0, byteArrayPhoto.Length);
                            byteArrayPhoto = null;
                            PhotoImage.SetImageBitmap(Photo);
                            LayoutPhoto.Visibility = ViewStates.Visible;
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                Customer.Click +=
                    (sender, e) =>
                    {
                        float dp = 1;
                        int pxPerDp = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, dp, App.MainActivity.Resources.DisplayMetrics);
                        LinearLayout Block = new LinearLayout(App.MainActivity);
                        LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(-1,-1,1f);
                        Block.LayoutParameters = layoutParams;
                        ImageView imageView = new ImageView(App.MainActivity);
                        imageView.SetImageBitmap(Photo);
                        int maxHeight = (App.MainDisplay.Height - 70);
                        int maxWidth = (App.MainDisplay.Width - 70);
                        if (maxHeight > maxWidth)
                        {
                            maxHeight = (App.MainDisplay.Height - 50);
                            maxWidth = (App.MainDisplay.Width - 50);
                            layoutParams = new LinearLayout.LayoutParams(maxWidth, (int)(maxWidth * ((double)Photo.Height / Photo.Width)));
                        }
                        else
                        {
                            layoutParams = new LinearLayout.LayoutParams((int)(maxHeight * ((double)Photo.Width / Photo.Height)), maxHeight);
                        }
                        imageView.LayoutParameters = layoutParams;
                        Block.AddView(imageView);
                        var infoDialog = new Android.Support.V7.App.AlertDialog.Builder(App.MainActivity, Resource.Style.AlertDialogCustom)
                        .SetView(Block)
                        .Show();
                };
            }
            return view;
        }
        public Filter Filter { get; }
    }
    public class ContactFilter : Filter
    {

        private readonly HomeScreenAdapterUsers _adapter;

        public ContactFilter(HomeScreenAdapterUsers adapter)
        {
            _adapter = adapter;
        }

        protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
        {
            var returnObj = new FilterResults();
            var filteredContacts = new List<string[]>();
            if (_adapter.itemsOriginal == null)
            {
               _adapter.itemsOriginal = _adapter.items;
            }
            if (constraint == null) return returnObj;

            if (_adapter.itemsOriginal != null && _adapter.itemsOriginal.Any())
            {
                // Compare constraint to all names lowercased. 
                // It they are contained they are added to results.
                filteredContacts.AddRange(
                    _adapter.itemsOriginal.Where(
                        contact => contact[0].ToLower().Contains(constraint.ToString().ToLower()) ||
                        contact[1].ToLower().Contains(constraint.ToString().ToLower())));
            }
            returnObj.Values = FromArray(
                filteredContacts.Select(r => r.ToJavaObject()).ToArray());
            returnObj.Count = filteredContacts.Count;

            constraint.Dispose();

            return returnObj;
        }

        protected override void PublishResults(Java.Lang.ICharSequence constraint,
            FilterResults results)
        {
            using (var values = results.Values)
                _adapter.items = values?.ToArray<Java.Lang.Object>()
                    .Select(r => r.ToNetObject<string[]>()).ToList() ?? _adapter.itemsOriginal;

            _adapter.NotifyDataSetChanged();

            // Don't do this and see GREF counts rising
            constraint?.Dispose();
            results.Dispose();
        }
    }
    public class JavaHolder : Java.Lang.Object
    {
        public readonly object Instance;

        public JavaHolder(object instance)
        {
            Instance = instance;
        }
    }
    public static class ObjectExtensions
    {
        public static Java.Lang.Object ToJavaObject<TObject>(this TObject value)
        {
            if (Object.Equals(value, default(TObject)) && !typeof(TObject).IsValueType)
            {
                return null;
            }
            var o = new JavaHolder(value);
            return o;
        }

        public static TObject ToNetObject<TObject>(this Java.Lang.Object value)
        {
            if (value == null)
            {
                return default(TObject);
            }

            if (!(value is JavaHolder))
            {
                throw new InvalidOperationException(
                    "Unable to convert to .NET object. Only Java.Lang.Object created with .ToJavaObject() can be converted.");
            }

            try
            {
                return (TObject)((JavaHolder)value).Instance;
            }
            finally
            {
                value.Dispose();
            }
        }
    }
}
