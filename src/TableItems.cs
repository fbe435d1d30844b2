/*
 * Plain property holders with no logic. One is a history row with a row id, times, type, photo and
 * an in flag. The other is a user entry with photo bytes, column and row.
 */
using Android.Graphics;

namespace WorkTime
{

	public class TableItemHistory
	{
		public long _RowId { get; set; }
		public string CheckTime { get; set; }
		public string Time { get; set; }
		public bool TimeTV { get; set; }
		public string Type { get; set; }
		public Bitmap Photo { get; set; }
		public bool In { get; set; }
	}

	public class TableItemUsersLoad
	{
		public string User { get; set; }
		public string Code { get; set; }
		public byte[] byteArrayPhoto { get; set; }
		public int Column { get; set; }
		public int Row { get; set; }
	}
}
