/*
 * Manages the employee list shown on the settings screen, held in the shared App.tableItemsUsers
 * as three-string rows of name, code and a profession marker. When that shared list is empty, the
 * screen fills it from the SQLite Users table. Rows can be typed into one field, pasted as many
 * lines, or loaded from a text or Excel file, and the selected row can be edited or deleted. Excel
 * import also fills App.tableItemUsersLoad with name, code, sheet row and embedded photo bytes,
 * and EditRow keeps that entry in step with renames. Selection lives in App.SelectedItem and
 * App.ListSelected, which ListViewClick sets and which EditRow and DeleteRow need before they act.
 * Saving checks the row count against a limit chosen by App.UCount, then calls
 * StaticVoids.SaveUsers and navigates away.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Text.Util;
using Android.Views;
using Android.Widget;
using Java.IO;
using Mono.Data.Sqlite;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Implementation.Shapes;
using Xamarin.Essentials;
using AlertDialog = Android.App.AlertDialog;
using DataTable = System.Data.DataTable;
using File = System.IO.File;
using Fragment = Android.Support.V4.App.Fragment;

namespace WorkTime.Fragments
{
    public class FragmentSettings : Fragment
    {
        private ListView UserslistView;
        private EditText UsersEditTextListUsers;
        private EditText UsersEditTextUser;
        private string UserNameBlank;
        /// <summary>
        /// Bound to App.tableItemsUsers; every method here that changes that list calls
        /// NotifyDataSetChanged on this adapter afterwards so the ListView redraws.
        /// </summary>
        private HomeScreenAdapterUsers UsersAdapter;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public static FragmentSettings NewInstance()
        {
            // Arguments is set to an empty bundle, so the fragment takes no start-up parameters.
            var fragment = new FragmentSettings
            {
                Arguments = new Bundle()
            };

            return fragment;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.pageSettings, container, false);

            // Marks the second entry (index 1) of the shared navigation menu as checked while this
            // screen is shown.
            App.navigationView.Menu.GetItem(1).SetChecked(true);

            UsersEditTextListUsers = view.FindViewById<EditText>(Resource.Id.UserslistText);
            // A scrolling movement method lets a long pasted or imported list scroll inside the
            // multi-line field.
            UsersEditTextListUsers.MovementMethod = new ScrollingMovementMethod();
            UsersEditTextListUsers.ScrollBarStyle = ScrollbarStyles.InsideInset;
            UsersEditTextListUsers.HorizontalScrollBarEnabled = true;
            UsersEditTextUser = view.FindViewById<EditText>(Resource.Id.UsernameEditText);
            // The single-user field is also published through App so code outside this fragment
            // can reach it.
            App.UsersEditTextUser = UsersEditTextUser;
            UserslistView = view.FindViewById<ListView>(Resource.Id.Users_list);
            UserslistView.ChoiceMode = ChoiceMode.Single;

            var settingsButton = view.FindViewById<Button>(Resource.Id.btnSaveSettings);
            var closeButton = view.FindViewById<Button>(Resource.Id.btnClose);
            var UsersbtnSave = view.FindViewById<Button>(Resource.Id.UsersbtnSave);
            var UsersbtnEdit = view.FindViewById<Button>(Resource.Id.UsersbtnEdit);
            var UsersbtnDelete = view.FindViewById<Button>(Resource.Id.UsersbtnDelete);
            var UsersHelpbtn = view.FindViewById<ImageButton>(Resource.Id.UsersHelpbtn);
            var UsersLoadbtn = view.FindViewById<ImageButton>(Resource.Id.UsersLoadbtn);

            // Passing an empty file name makes GetUserListFromFile open the file picker instead of
            // reading a given path.
            UsersHelpbtn.Click += delegate
            {
                GetUserListFromFile("");
            };

            UsersLoadbtn.Click += delegate
            {
                try
                {
                    // The export runs on a background thread kept in App._ThreadMakeReport, so the
                    // UI stays responsive while StaticVoids.SaveUsersList builds the spreadsheet
                    // stream.
                    App._ThreadMakeReport = new Thread(() =>
                    {
                        MemoryStream ms = null;

                        ms = StaticVoids.SaveUsersList();

                        if (ms == null)
                        {
                            // The toast is posted through RunOnUiThread because this code runs on
                            // the background thread.
                            App.MainActivity.RunOnUiThread(() =>
                            {
                                Toast.MakeText(App.MainActivity, GetString(Resource.String.noworker), ToastLength.Long).Show();
                            });
                            return;
                        }

                        // FileMode.Create below overwrites any users.xls left in the temp
                        // directory by an earlier export.
                        string FileLocal = App._tempdir.Path + "/users.xls";

                        using (var file = new FileStream(FileLocal, FileMode.Create, FileAccess.Write))
                        {
                            ms.CopyTo(file);
                        }

                        var share = new ShareFileRequest()
                        {
                            Title = FileLocal,
                            File = new ShareFile(FileLocal)
                        };

                        // The share sheet is requested without awaiting it, so the thread ends as
                        // soon as the request is started.
                        Share.RequestAsync(share);
                    });

                    App._ThreadMakeReport.Start();

                    // Runs right after Start and does not wait for the thread, so the scan can
                    // happen before users.xls is written.
                    Android.Media.MediaScannerConnection.ScanFile(App.MainActivity, new string[] { App._tempdir.Path }, null, null);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Line breaks are flattened to spaces so the error stays on one log line.
                        StaticVoids.SaveLog("Error save Employee list: " + ex.Message.Trim().Replace("\r\n", " "));
                    }
                    catch { }

                }
            };

            var UsersbtnClear = view.FindViewById<Button>(Resource.Id.UsersbtnClear);
            UsersbtnClear.Click += delegate
            {
                try
                {
                    // Clears both in-memory lists and the selection. The database is not touched;
                    // only SaveSettings passes the list on for saving.
                    App.tableItemsUsers.Clear();
                    App.tableItemUsersLoad.Clear();
                    App.ListSelected = false;
                    UsersAdapter.NotifyDataSetChanged();
                }
                catch { }
            };


            UsersAdapter = new HomeScreenAdapterUsers(App.MainActivity, App.tableItemsUsers);

            UsersbtnSave.Click += AddRow;
            UsersbtnEdit.Click += EditRow;
            UsersbtnDelete.Click += DeleteRow;
            closeButton.Click += Cancel;
            settingsButton.Click += SaveSettings;
            UserNameBlank = Resources.GetString(Resource.String.UserNameBlank);

            this.UserslistView.RequestFocus();
            this.UserslistView.Adapter = UsersAdapter;

            UserslistView.ItemClick += ListViewClick;

            // The database is read only when the shared list is empty, so unsaved edits survive
            // when the view is rebuilt. This must come after the adapter is created because
            // FillListview calls NotifyDataSetChanged on it.
            if (App.tableItemsUsers.Count == 0)
            FillListview();

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            App.CurrentFragmentNumber = 2;

            // Clears the shared NFC flag whenever this screen comes back to the foreground.
            if (App.isNFC)
            {
                App.isNFC = false;
            }



        }

        /// <summary>
        /// Given an empty name, this opens a picker limited to Excel and plain-text MIME types.
        /// Cancelling the picker yields null, and the resulting exception is caught below, so the
        /// method returns without changes.
        /// </summary>
        private async void GetUserListFromFile(string FileName)
        {
            try
            {
                System.IO.FileInfo fileInfo;

                if (FileName == "")
                {
                    var pickedFile = await FilePicker.PickAsync(new PickOptions
                    {
                        PickerTitle = "Select a files",
                        FileTypes = new FilePickerFileType(
                        new Dictionary<DevicePlatform, IEnumerable<string>>
                        {
                            { DevicePlatform.Android, new string[]{
                                    "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "text/plain"
                                } }
                        })
                    });

                    FileName = pickedFile.FullPath;
                }

                fileInfo = new System.IO.FileInfo(FileName);

                // small than 100 Mb
                if (fileInfo.Length > 100000000)
                {
                    Toast.MakeText(App.MainActivity, GetString(Resource.String.filetoobig), ToastLength.Long).Show();
                    return;
                }

                // The text box is emptied before any branch runs, so a file whose extension
                // matches neither branch leaves it blank.
                UsersEditTextListUsers.Text = "";

                // The extension comparison is case-sensitive, so ".TXT" or ".XLS" matches neither
                // branch.
                if (Path.GetExtension(FileName) == ".txt")
                {
                    // Ude guesses the charset from the whole file. If detection fails or throws,
                    // Encoding.Default is used.
                    Encoding enc = Encoding.Default;
                    try
                    {
                        using (var fstream = File.OpenRead(FileName))
                        {
                            var detector = new Ude.CharsetDetector();
                            detector.Feed(fstream);
                            detector.DataEnd();
                            if (detector.Charset != null)
                            {
                                enc = Encoding.GetEncoding(detector.Charset);
                            }
                        }
                    }
                    catch (Exception) { }

                    using (var file = File.OpenRead(FileName))
                    using (var reader = new StreamReader(file, enc, true, 4096))
                    {
                        try
                        {
                            // Peek returns -1 at end of file, which ends the loop; a next
                            // character with code 0 would also end it.
                            while (reader.Peek() > 0)
                            {
                                string st = reader.ReadLine();
                                // Empty lines and lines of 255 characters or more are skipped.
                                // Kept lines get "\r\n", and AddRow later splits on '\n' and trims
                                // away the '\r'.
                                if (st.Length < 255 && st != "")
                                {
                                    UsersEditTextListUsers.Text += st + "\r\n";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
                            return;
                        }
                    }
                }

                if (Path.GetExtension(FileName) == ".xls" || Path.GetExtension(FileName) == ".xlsx")
                {
                    // Excel data is appended to the same text box and also fills
                    // App.tableItemUsersLoad with photos.
                    ParseAllListFromExcel(FileName);
                }

            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Reads the first worksheet into a DataTable whose column names come from the first sheet
        /// row, so DataTable row 0 is sheet row 2. Column 0 supplies the name and column 1 the
        /// code.
        /// </summary>
        private void ParseAllListFromExcel(string fileName)
        {

            // Entries and photos from an earlier import are dropped first.
            App.tableItemUsersLoad.Clear();

            using ExcelEngine excelEngine = new ExcelEngine();
            IApplication application = excelEngine.Excel;
            List<string> list = new List<string>();

            using (FileStream DestinationStream = System.IO.File.Open(fileName, FileMode.Open))
            {

                IWorkbook workbook = application.Workbooks.Open(DestinationStream);
                IWorksheet workSheet = workbook.Worksheets[0];

                string FIO = "";
                string Code = "";

                string professionАп1 = GetString(Resource.String.professionАп1);
                string professionАп2 = GetString(Resource.String.professionАп2);
                string professionmr1 = GetString(Resource.String.professionmr1);
                string professionmr2 = GetString(Resource.String.professionmr2);

                DataTable drData = workSheet.ExportDataTable(workSheet.Range, ExcelExportDataTableOptions.ColumnNames);

                // Every DataTable row has the same column count, so a one-column sheet leaves Code
                // empty for all rows. A blank cell reads as DBNull, whose ToString is empty, so
                // that row is skipped.
                foreach (DataRow row in drData.Rows)
                {
                    if (row.ItemArray.Length != 0)
                    {
                        FIO = row[0].ToString();
                    }
                    if (row.ItemArray.Length > 1)
                    {
                        Code = row[1].ToString();
                    }

                    if (FIO != null && FIO != "")
                    {
                        // The text box gets the name as it appears in the cell, before the
                        // profession strings are removed below. AddRow later parses this
                        // "name;code" text.
                        UsersEditTextListUsers.Text += FIO + ";" + Code.Trim() + "\r\n";

                        var userLoad = new TableItemUsersLoad();

                        FIO = FIO.Replace(professionАп1, "").Replace(professionАп2, "").Replace(professionАп1.ToLower(), "").Replace(professionАп2.ToLower(), "");
                        FIO = FIO.Replace(professionmr1, "").Replace(professionmr2, "").Replace(professionmr1.ToLower(), "").Replace(professionmr2.ToLower(), "");

                        userLoad.User = FIO;
                        userLoad.Code = Code;

                        // The entry remembers its DataTable row index, and every photo is expected
                        // in sheet column 3, which is column C in XlsIO's 1-based numbering.
                        userLoad.Row = drData.Rows.IndexOf(row);
                        userLoad.Column = 3;

                        App.tableItemUsersLoad.Add(userLoad);
                    }

                }

                foreach (IPictureShape pic in workSheet.Pictures)
                {
                    ShapeImpl s = pic as ShapeImpl;
                    foreach (TableItemUsersLoad item in App.tableItemUsersLoad)
                    {
                        // The minus 2 covers the header row and XlsIO's 1-based rows. For example,
                        // a picture with TopRow 5 matches DataTable row 3 when its LeftColumn is
                        // 3.
                        if (s.TopRow - 2 == item.Row && s.LeftColumn == item.Column)
                        {
                            byte[] imageData = pic.Picture.ImageData;
                            item.byteArrayPhoto = imageData;
                        }
                    }
                }
            }



        }

        /// <summary>
        /// Rebuilds App.tableItemsUsers from every row of the Users table as [UserName, Value1,
        /// Value2]. A NULL Value2 becomes "", so column 2 is never null for the sort below.
        /// </summary>
        public void FillListview()
        {
            App.tableItemsUsers.Clear();

            using (SqliteConnection dbConn = new SqliteConnection(App.connectionString))
            {
                dbConn.Open();
                using (SqliteCommand dbCmd = dbConn.CreateCommand())
                {

                    dbCmd.CommandText = "SELECT * FROM Users";
                    dbCmd.CommandType = CommandType.Text;

                    SqliteDataReader reader = dbCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        App.tableItemsUsers.Add(new string[]
                        {
                        (string)reader["UserName"],
                        (string)reader["Value1"],
                        reader["Value2"] == DBNull.Value?"":(string)reader["Value2"]
                        }
                        );
                    }

                    reader.Close();
                }

                dbConn.Close();


                // Rows with a non-empty marker in column 2 sort first, then rows are ordered by
                // name. For example, [B,,X], [C,,], [A,,] becomes B, A, C.
                App.tableItemsUsers.Sort(delegate (string[] a, string[] b)
                {
                    int result = b[2].CompareTo(a[2]);    // Sort string in descending 
                    if (result != 0)
                        return result;

                    return a[0].CompareTo(b[0]);          // and string in ascending
                });


                UsersAdapter.NotifyDataSetChanged();
            }
        }

        private void ListViewClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var listView = sender as ListView;

            // Stores the index and the row itself in shared state. EditRow and DeleteRow act on
            // App.SelectedItem only while App.ListSelected is true.
            var item = App.tableItemsUsers[e.Position];
            App.SelectedItem = e.Position;
            App.ListSelected = true;

            App.CurrentUser = item;

            UsersAdapter.NotifyDataSetChanged();

            // Shows "name" or "name,code"; EditRow turns the comma back into the ';' separator.
            if (item[1] == "")
            {
                UsersEditTextUser.Text = item[0];
            }
            else
            {
                UsersEditTextUser.Text = item[0] + "," + item[1];
            }

            if (item[2] != "")
            {
                // Prefixes the profession string to a marked row, so EditRow detects it, keeps the
                // marker and strips the string from the name again.
                UsersEditTextUser.Text = GetString(Resource.String.professionАп2) + UsersEditTextUser.Text;
            }

        }

        void AddRow(object senderbutton, EventArgs e)
        {

            // The limit depends on App.UCount: 0 allows 10, 1 allows 25, 2 allows 50, 3 allows
            // 100000 and any other value 9. The check runs once, on the count before this click
            // adds anything.
            if (App.tableItemsUsers.Count > (App.UCount == 0 ? 10 : (App.UCount == 1 ? 25 : (App.UCount == 2 ? 50 : (App.UCount == 3 ? 100000 : 9)))))
            {
                var notCorrect_KeyString = GetString(Resource.String.Notcorrect_key);

                var messageText1 = new SpannableString(notCorrect_KeyString);
                // Linkify turns any URLs in the message into links, and LinkMovementMethod makes
                // those links respond to taps.
                Linkify.AddLinks(messageText1, MatchOptions.All);

                var textView = new TextView(this.Activity) { TextFormatted = messageText1 };
                textView.SetPadding(20, 20, 20, 20);
                textView.MovementMethod = LinkMovementMethod.Instance;

                var builder = new AlertDialog.Builder(this.Activity);
                builder.SetView(textView)
                    .SetPositiveButton("OK", (sender1, args) =>
                    {

                    });
                var dialog = builder.Create();
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.StateUnchanged);
                dialog.Show();

                // If the dialog has a view with the standard message id, its links are made
                // tappable as well.
                TextView messageTextView = (TextView)dialog.FindViewById(Resource.Id.message);
                if (messageTextView != null)
                {
                    messageTextView.MovementMethod = LinkMovementMethod.Instance;
                }
                return;

            }

            // The single field is handled first, then each line of the multi-line box. Each field
            // is cleared only if it had text.
            if (UsersEditTextUser.Text != "")
            {
                AddUserToList(UsersEditTextUser.Text);
                UsersAdapter.NotifyDataSetChanged();
                UsersEditTextUser.Text = "";

            }

            if (UsersEditTextListUsers.Text != "")
            {
                foreach (string value in UsersEditTextListUsers.Text.Split('\n'))
                {
                    if (value.Trim() != "")
                        AddUserToList(value);
                }

                UsersAdapter.NotifyDataSetChanged();
                UsersEditTextListUsers.Text = "";

            }


        }

        void EditRow(object sender, EventArgs e)
        {

            // Needs both text in the field and a selected row. Note that the non-short-circuit &
            // evaluates both operands.
            if (UsersEditTextUser.Text != "" & App.ListSelected)
            {

                // The shown "name,code" format becomes "name;code". Any profession string found,
                // in any case, sets the marker to the professionАп1 text and is removed from the
                // name.
                string _UserNameValue = UsersEditTextUser.Text.Replace(",", ";").Trim();

                string professionАп1 = GetString(Resource.String.professionАп1);
                string professionАп2 = GetString(Resource.String.professionАп2);
                string professionmr1 = GetString(Resource.String.professionmr1);
                string professionmr2 = GetString(Resource.String.professionmr2);

                string profession = "";

                if (_UserNameValue.ToLower().Contains(professionАп1.ToLower()) || _UserNameValue.ToLower().Contains(professionАп2.ToLower()) ||
                    _UserNameValue.ToLower().Contains(professionmr1.ToLower()) || _UserNameValue.ToLower().Contains(professionmr2.ToLower()))
                {
                    profession = GetString(Resource.String.professionАп1);

                    _UserNameValue = _UserNameValue.Replace(professionАп1, "").Replace(professionАп2, "").Replace(professionАп1.ToLower(), "").Replace(professionАп2.ToLower(), "");
                    _UserNameValue = _UserNameValue.Replace(professionmr1, "").Replace(professionmr2, "").Replace(professionmr1.ToLower(), "").Replace(professionmr2.ToLower(), "");
                }


                TableItemUsersLoad userLoad = null;
                try
                {
                    // The matching import entry is found by the row's old name and code, compared
                    // trimmed and case-insensitively, before the row is overwritten below. This
                    // lets the photo follow a rename. If the lookup throws, userLoad stays null.
                    userLoad = App.tableItemUsersLoad.Where(x => (x.User.Trim().ToLower() == App.tableItemsUsers[App.SelectedItem][0].Trim().ToLower())
                                                          && x.Code.Trim().ToLower() == App.tableItemsUsers[App.SelectedItem][1].Trim().ToLower()).FirstOrDefault();
                }
                catch
                {

                }


                // For example, "Ivan, 42" becomes "Ivan; 42", which gives ["Ivan", "42"]. Fields
                // after the second are ignored, and if nothing is left after the split the row
                // keeps its values. Unlike AddUserToList, no duplicate check is made.
                var sp = _UserNameValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                if (sp.Length == 1)
                {
                    sp[0] = sp[0].Trim();

                    App.tableItemsUsers[App.SelectedItem][0] = sp[0];
                    App.tableItemsUsers[App.SelectedItem][1] = "";
                    App.tableItemsUsers[App.SelectedItem][2] = profession;
                }
                else if (sp.Length > 1)
                {
                    sp[0] = sp[0].Trim();
                    sp[1] = sp[1].Trim();

                    App.tableItemsUsers[App.SelectedItem][0] = sp[0];
                    App.tableItemsUsers[App.SelectedItem][1] = sp[1];
                    App.tableItemsUsers[App.SelectedItem][2] = profession;
                }

                if (userLoad != null)
                {
                    userLoad.User = App.tableItemsUsers[App.SelectedItem][0];
                    userLoad.Code = App.tableItemsUsers[App.SelectedItem][1];
                }


                UsersAdapter.NotifyDataSetChanged();
                // The selection stays set, so another edit applies to the same row.
                UsersEditTextUser.Text = "";
            }
        }

        void DeleteRow(object sender, EventArgs e)
        {
            if (App.ListSelected)
            {
                try
                {
                    // Only the visible row is removed; any matching entry in
                    // App.tableItemUsersLoad stays. The catch covers a stored index that is out of
                    // range.
                    App.tableItemsUsers.RemoveAt(App.SelectedItem);
                    App.ListSelected = false;
                    UsersAdapter.NotifyDataSetChanged();
                }
                catch { }
            }
        }

        void Cancel(object sender, EventArgs e)
        {
            // Unsaved changes are discarded. Because the list is left empty, the next visit to
            // this screen reloads it from the database.
            App.tableItemsUsers.Clear();
            App.tableItemUsersLoad.Clear();
            MainActivity.ListItemClicked(1);
        }

        void SaveSettings(object senderbutton, EventArgs e)
        {
            // The same limit as in AddRow, except that an unknown App.UCount allows 10 here rather
            // than 9.
            if (App.tableItemsUsers.Count > (App.UCount == 0 ? 10 : (App.UCount == 1 ? 25 : (App.UCount == 2 ? 50 : (App.UCount == 3 ? 100000 : 10)))))
            {
                var notCorrect_KeyString = GetString(Resource.String.Notcorrect_key);

                var messageText1 = new SpannableString(notCorrect_KeyString);
                Linkify.AddLinks(messageText1, MatchOptions.All);

                var textView = new TextView(this.Activity) { TextFormatted = messageText1 };
                textView.SetPadding(20, 20, 20, 20);
                textView.MovementMethod = LinkMovementMethod.Instance;

                var builder = new AlertDialog.Builder(this.Activity);
                builder.SetView(textView)
                    .SetPositiveButton("OK", (sender1, args) =>
                    {

                    });
                var dialog = builder.Create();
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.StateUnchanged);
                dialog.Show();

                TextView messageTextView = (TextView)dialog.FindViewById(Resource.Id.message);
                if (messageTextView != null)
                {
                    messageTextView.MovementMethod = LinkMovementMethod.Instance;
                }
                return;

            }

            if (App.tableItemsUsers.Count == 0)
            {
                Toast.MakeText(App.MainActivity, Resources.GetString(Resource.String.NoUser), ToastLength.Long).Show();
                return;
            }

            try
            {
                // Exceptions from saving are shown as a toast, and the screen stays open.
                StaticVoids.SaveUsers();

                Toast.MakeText(App.MainActivity, Resources.GetString(Resource.String.Notification_SaveSettings), ToastLength.Long).Show();

                // App.tableItemsUsers is not cleared here, so the next visit shows the in-memory
                // list without reading the database.
                App.tableItemUsersLoad.Clear();

                MainActivity.ListItemClicked(1);

            }
            catch (Exception ex)
            {
                Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();

            }
        }


        /// <summary>
        /// Parses "name" or "name,code" (';' also works) into a new row, strips profession strings
        /// and records the marker.
        /// </summary>
        private void AddUserToList(string _UserNameValue)
        {

            _UserNameValue = _UserNameValue.Replace(",", ";").Trim();

            string professionАп1 = GetString(Resource.String.professionАп1);
            string professionАп2 = GetString(Resource.String.professionАп2);
            string professionmr1 = GetString(Resource.String.professionmr1);
            string professionmr2 = GetString(Resource.String.professionmr2);

            string profession = "";

            // Detection lowercases both sides, but removal replaces only the stored form and its
            // lowercase form, so another casing sets the marker yet stays in the name.
            if (_UserNameValue.ToLower().Contains(professionАп1.ToLower()) || _UserNameValue.ToLower().Contains(professionАп2.ToLower()) ||
                _UserNameValue.ToLower().Contains(professionmr1.ToLower()) || _UserNameValue.ToLower().Contains(professionmr2.ToLower())
                )
            {
                profession = GetString(Resource.String.professionАп1);

                _UserNameValue = _UserNameValue.Replace(professionАп1, "").Replace(professionАп2, "").Replace(professionАп1.ToLower(), "").Replace(professionАп2.ToLower(), "");
                _UserNameValue = _UserNameValue.Replace(professionmr1, "").Replace(professionmr2, "").Replace(professionmr1.ToLower(), "").Replace(professionmr2.ToLower(), "");
            }


            var sp = _UserNameValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            if (sp.Length == 0 || sp[0].Trim() == "")
                return;


            if (sp.Length == 1)
            {
                sp[0] = sp[0].Trim();

                // A name-only entry counts as a duplicate only when it matches an existing name
                // exactly, case included.
                var existUser = App.tableItemsUsers.Find(bk => { if (bk[0] == sp[0]) { return true; } else { return false; } });
                if (existUser == null)
                {
                    App.tableItemsUsers.Add(new string[]
                    {
                      sp[0],
                      "",
                      profession
                    }
                    );
                }

            }
            else if (sp.Length > 1)
            {
                sp[0] = sp[0].Trim();
                sp[1] = sp[1].Trim();

                // With a code, a row is rejected if either its name or its code already exists.
                // For example, with [Ivan, 42] present, both "Petr,42" and "Ivan,7" are ignored
                // without any message.
                var existUser = App.tableItemsUsers.Find(bk => { if ((bk[1] == sp[1] || bk[0] == sp[0])) { return true; } else { return false; } });
                if (existUser == null)
                {
                    App.tableItemsUsers.Add(new string[]
                    {
                      sp[0],
                      sp[1],
                      profession
                    }
                    );
                }

            }
            else
            {
                return;
            }
        }

    }



}
