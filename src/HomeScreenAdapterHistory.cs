/*
 * Backs an Android list of history entries with an in-memory list of TableItemHistory, building
 * each row from an optional photo and a "type: time" label and tinting the row that is
 * App.CurrentItemHistory. Remove writes to the TimeSheet table first, then drops the entry and
 * refreshes the list, while updateHistoryList swaps in a whole new list. Row-building errors are
 * only logged, and removal errors are logged and shown in a toast.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Mono.Data.Sqlite;
using System.IO;

namespace WorkTime
{
    class HomeScreenAdapterHistory : BaseAdapter<TableItemHistory>
    {
        /// <summary>
        /// Public and shared: Remove mutates it in place, and updateHistoryList replaces it.
        /// </summary>
        public List<TableItemHistory> items;
        Activity context;
        public HomeScreenAdapterHistory(Activity context, List<TableItemHistory> items) : base()
        {
            this.context = context;
            this.items = items;
        }
        public override long GetItemId(int position)
        {
            // The id is the list position, not the database row id, so it shifts after a removal.
            return position;
        }
        public override TableItemHistory this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A fresh row is inflated on every call because convertView is not reused. If filling
            // it throws, the partly filled row is still returned.
            View view = context.LayoutInflater.Inflate(Resource.Layout.row_history, null);
            try
            {
                TableItemHistory tableItemHistory = items[position];
                ImageView photo = view.FindViewById<ImageView>(Resource.Id.photoHistory);
                TextView text = view.FindViewById<TextView>(Resource.Id.valueHistory);
                TableLayout Layout = (TableLayout)view.FindViewById(Resource.Id.rowhistory);

                photo.SetImageBitmap(tableItemHistory.Photo);
                // Hiding the image when there is no bitmap lets the row collapse to the text.
                if (tableItemHistory.Photo == null) { photo.Visibility = ViewStates.Gone; }
                else { photo.Visibility = ViewStates.Visible; }

                text.Text = tableItemHistory.Type + ": " + tableItemHistory.Time;
                if (tableItemHistory.TimeTV) text.Text = text.Text + "(" + App.MainActivity.GetString(Resource.String.text_timetv) + ")";
                // This is a reference comparison, so only that exact instance gets the error
                // colour.
                if (tableItemHistory == App.CurrentItemHistory)
                {
                    try { Layout.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.color_history_sendinfoError)); }
                    catch { }
                }
            }
            catch (Exception e) { StaticVoids.SaveLog("Error history row: " + e.Message.Trim().Replace("\r\n", " ")); }
            return view;
        }

        public virtual void Remove(TableItemHistory RemoveItem)
        {
            try
            {
                using (var connection = new SqliteConnection(App.connectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // An In entry deletes the whole row.
                        if (RemoveItem.In)
                        {
                            command.CommandText = "DELETE FROM TimeSheet WHERE _id = @id";
                        }
                        else if (!RemoveItem.In)
                        {
                            // Otherwise only the end-of-work columns are cleared and Sent is reset
                            // to '0', so the row's start data stays.
                            command.CommandText = "UPDATE TimeSheet SET WorkEnd = @WorkEnd, ExactTimeEnd = @ExactTimeEnd, Sent = '0', Value3 = @Value3, " + 
                                "PhotoEnd = @PhotoEnd WHERE _id =  @id";
                            command.Parameters.Add("@WorkEnd", System.Data.DbType.Int32).Value = DBNull.Value;
                            command.Parameters.Add("@ExactTimeEnd", System.Data.DbType.Int32).Value = DBNull.Value;
                            command.Parameters.Add("@Value3", System.Data.DbType.String).Value= DBNull.Value;
                            command.Parameters.Add("@PhotoEnd", System.Data.DbType.Byte).Value = DBNull.Value;
                        }
                        command.Parameters.Add("@id", System.Data.DbType.Int32).Value = RemoveItem._RowId;
                        command.ExecuteNonQuery();
                    }
                }
                // The list changes only after the database call succeeds, so on failure the row
                // stays visible.
                items.Remove(RemoveItem);
                NotifyDataSetChanged();
            }
            catch (Exception e)
            {
                StaticVoids.SaveLog("Error remove history row: " + e.Message.Trim().Replace("\r\n", " "));
                Toast.MakeText(context, e.Message, ToastLength.Long).Show();
            }
        }

        public void updateHistoryList(System.Collections.Generic.List<TableItemHistory> _items)
        {
            // Keeps the caller's list reference without copying it, so later changes by the caller
            // show up here.
            items = _items;
            NotifyDataSetChanged();
        }
    }
}
