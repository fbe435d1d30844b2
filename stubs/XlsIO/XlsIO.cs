// Stand-in for Syncfusion.XlsIO (paid): the workbook, sheet, range and picture members the app calls, done on NPOI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Syncfusion.XlsIO.Implementation.Shapes;
using NBook = NPOI.SS.UserModel.IWorkbook;
using NPicture = NPOI.SS.UserModel.IPicture;

namespace Syncfusion.XlsIO
{
	public enum ExcelVersion { Excel97to2003, Excel2007, Excel2010, Excel2013, Excel2016, Xlsx }
	public enum ExcelExportDataTableOptions { None, ColumnNames }

	public interface IApplication { IWorkbooks Workbooks { get; } ExcelVersion DefaultVersion { get; set; } }
	public interface IWorkbooks { IWorkbook Open(Stream stream); IWorkbook Create(int worksheets); }
	public interface IWorkbook { IWorksheets Worksheets { get; } void SaveAs(Stream stream); void Close(); }
	public interface IWorksheets { IWorksheet this[int index] { get; } }
	public interface IStyle { IFont Font { get; } }
	public interface IFont { bool Bold { get; set; } }
	public interface IPicture { byte[] ImageData { get; } }

	public interface IWorksheet
	{
		string Name { get; set; }
		IRange Range { get; }
		IRange UsedRange { get; }
		IPictures Pictures { get; }
		DataTable ExportDataTable(IRange range, ExcelExportDataTableOptions options);
		int ImportDataTable(DataTable table, bool isFieldNameShown, int firstRow, int firstColumn);
		void Protect(string password);
		void SetColumnWidth(int column, double width);
		void SetRowHeightInPixels(int row, double height);
	}

	public interface IRange
	{
		IRange this[int row, int column] { get; }
		IRange this[string a1] { get; }
		string Text { get; set; }
		string Value { get; set; }
		double Number { get; set; }
		int Row { get; }
		int Column { get; }
		int LastRow { get; }
		int LastColumn { get; }
		IStyle CellStyle { get; }
		void AutofitColumns();
	}

	public interface IPictures : IEnumerable
	{
		int Count { get; }
		IPictureShape this[int index] { get; }
		IPictureShape AddPicture(int topRow, int leftColumn, Stream image);
	}

	public interface IPictureShape
	{
		IPicture Picture { get; }
		int Width { get; set; }
		int Height { get; set; }
		int TopRow { get; }
		int LeftColumn { get; }
	}

	public class ExcelEngine : IDisposable
	{
		public IApplication Excel { get; } = new Application();
		public void Dispose() { }
	}

	class Application : IApplication, IWorkbooks
	{
		public IWorkbooks Workbooks => this;
		public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;

		public IWorkbook Open(Stream stream) => new Book(WorkbookFactory.Create(stream));

		public IWorkbook Create(int worksheets)
		{
			NBook b = DefaultVersion == ExcelVersion.Excel97to2003 ? new HSSFWorkbook() : (NBook)new XSSFWorkbook();
			for (int i = 1; i <= worksheets; i++)
				b.CreateSheet("Sheet" + i);
			return new Book(b);
		}
	}

	class Book : IWorkbook, IWorksheets
	{
		readonly NBook b;
		public Book(NBook b) { this.b = b; }
		public IWorksheets Worksheets => this;
		public IWorksheet this[int index] => new Sheet(b.GetSheetAt(index));
		public void Close() => b.Close();

		public void SaveAs(Stream stream)
		{
			var m = new MemoryStream();
			b.Write(m, true);
			var a = m.ToArray();
			stream.Write(a, 0, a.Length);
		}
	}

	class Sheet : IWorksheet, IPictures
	{
		readonly ISheet s;
		public Sheet(ISheet s) { this.s = s; }

		public string Name { get => s.SheetName; set => s.Workbook.SetSheetName(s.Workbook.GetSheetIndex(s), value); }
		public IRange Range => UsedRange;
		public IPictures Pictures => this;
		public void Protect(string password) => s.ProtectSheet(password);
		public void SetColumnWidth(int column, double width) => s.SetColumnWidth(column - 1, (int)(width * 256));
		public void SetRowHeightInPixels(int row, double height) => (s.GetRow(row - 1) ?? s.CreateRow(row - 1)).HeightInPoints = (float)(height * 0.75);

		public IRange UsedRange
		{
			get
			{
				var rows = Enumerable.Range(s.FirstRowNum, s.LastRowNum - s.FirstRowNum + 1).Select(s.GetRow).Where(r => r != null && r.FirstCellNum >= 0).ToList();
				return rows.Count == 0 ? new Range(s, 1, 1, 0, 0) : new Range(s, rows[0].RowNum + 1, rows.Min(r => r.FirstCellNum) + 1, rows.Last().RowNum + 1, rows.Max(r => r.LastCellNum));
			}
		}

		public DataTable ExportDataTable(IRange range, ExcelExportDataTableOptions options)
		{
			var t = new DataTable();
			int r = range.Row;
			for (int c = range.Column; c <= range.LastColumn; c++)
			{
				string n = options == ExcelExportDataTableOptions.ColumnNames ? range[r, c].Text : "";
				t.Columns.Add(t.Columns.Contains(n) ? "" : n);
			}
			if (options == ExcelExportDataTableOptions.ColumnNames)
				r++;
			// A number that is no date comes whole (a 13-digit code), any other cell as it shows.
			for (; r <= range.LastRow; r++)
				t.Rows.Add(Enumerable.Range(range.Column, t.Columns.Count).Select(c => Syncfusion.XlsIO.Range.Cell(s, r, c, false) is ICell n && n.CellType == CellType.Numeric && !DateUtil.IsCellDateFormatted(n)
					? n.NumericCellValue.ToString("0.###############", CultureInfo.InvariantCulture) : (object)range[r, c].Text).ToArray());
			return t;
		}

		public int ImportDataTable(DataTable table, bool isFieldNameShown, int firstRow, int firstColumn)
		{
			var date = s.Workbook.CreateCellStyle();
			date.DataFormat = 22;
			if (isFieldNameShown)
			{
				foreach (DataColumn c in table.Columns)
					XlsIO.Range.Cell(s, firstRow, firstColumn + c.Ordinal, true).SetCellValue(c.ColumnName);
				firstRow++;
			}
			foreach (DataRow row in table.Rows)
			{
				for (int i = 0; i < table.Columns.Count; i++)
				{
					var v = row[i];
					var cell = XlsIO.Range.Cell(s, firstRow, firstColumn + i, true);
					var k = Type.GetTypeCode(v.GetType());
					if (k == TypeCode.DateTime)
					{
						cell.SetCellValue((DateTime)v);
						cell.CellStyle = date;
					}
					else if (k >= TypeCode.SByte && k <= TypeCode.Decimal)
						cell.SetCellValue(Convert.ToDouble(v));
					else if (k != TypeCode.DBNull && !(v is byte[]))
						cell.SetCellValue(v.ToString());
				}
				firstRow++;
			}
			return table.Rows.Count;
		}

		List<ShapeImpl> List() => (s.DrawingPatriarch is XSSFDrawing x ? x.GetShapes() : (IEnumerable)s.DrawingPatriarch ?? new object[0]).OfType<NPicture>().Select(p => new ShapeImpl(s, p)).ToList();
		public int Count => List().Count;
		public IPictureShape this[int index] => List()[index];
		public IEnumerator GetEnumerator() => List().GetEnumerator();

		public IPictureShape AddPicture(int topRow, int leftColumn, Stream image)
		{
			var m = new MemoryStream();
			image.CopyTo(m);
			var data = m.ToArray();
			var a = s.Workbook.GetCreationHelper().CreateClientAnchor();
			a.Row1 = topRow - 1;
			a.Col1 = leftColumn - 1;
			var p = new ShapeImpl(s, s.CreateDrawingPatriarch().CreatePicture(a, s.Workbook.AddPicture(data, data[0] == 0x89 ? PictureType.PNG : PictureType.JPEG)));
			var size = SixLabors.ImageSharp.Image.Identify(data);
			p.Width = size.Width;
			p.Height = size.Height;
			return p;
		}
	}

	class Range : IRange, IStyle, IFont
	{
		readonly ISheet s;
		public Range(ISheet s, int row, int column, int lastRow, int lastColumn)
		{
			this.s = s;
			Row = row;
			Column = column;
			LastRow = lastRow;
			LastColumn = lastColumn;
		}

		public int Row { get; }
		public int Column { get; }
		public int LastRow { get; }
		public int LastColumn { get; }
		public IStyle CellStyle => this;
		public IFont Font => this;
		public IRange this[int row, int column] => new Range(s, row, column, row, column);

		public IRange this[string a1]
		{
			get
			{
				var a = CellRangeAddress.ValueOf(a1);
				return new Range(s, a.FirstRow + 1, a.FirstColumn + 1, a.LastRow + 1, a.LastColumn + 1);
			}
		}

		internal static ICell Cell(ISheet s, int row, int column, bool create)
		{
			var r = s.GetRow(row - 1) ?? (create ? s.CreateRow(row - 1) : null);
			return r?.GetCell(column - 1) ?? (create ? r.CreateCell(column - 1) : null);
		}

		ICell First => Cell(s, Row, Column, false);

		IEnumerable<ICell> Cells()
		{
			for (int r = Row; r <= LastRow; r++)
				for (int c = Column; c <= LastColumn; c++)
					yield return Cell(s, r, c, true);
		}

		public string Text
		{
			get
			{
				var c = First;
				return c == null ? "" : new DataFormatter().FormatCellValue(c, c.CellType == CellType.Formula ? s.Workbook.GetCreationHelper().CreateFormulaEvaluator() : null);
			}
			set { foreach (var c in Cells()) c.SetCellValue(value); }
		}

		public string Value
		{
			get => Text;
			set { foreach (var c in Cells()) if (double.TryParse(value, out double d)) c.SetCellValue(d); else c.SetCellValue(value); }
		}

		public double Number
		{
			get => First?.CellType == CellType.Numeric ? First.NumericCellValue : double.NaN;
			set { foreach (var c in Cells()) c.SetCellValue(value); }
		}

		public bool Bold
		{
			get => First?.CellStyle.GetFont(s.Workbook).IsBold == true;
			set
			{
				var made = new Dictionary<short, ICellStyle>();
				foreach (var c in Cells())
				{
					if (!made.TryGetValue(c.CellStyle.Index, out var st))
					{
						var old = c.CellStyle.GetFont(s.Workbook);
						var f = s.Workbook.CreateFont();
						f.FontName = old.FontName;
						f.FontHeight = old.FontHeight;
						f.IsBold = value;
						st = made[c.CellStyle.Index] = s.Workbook.CreateCellStyle();
						st.CloneStyleFrom(c.CellStyle);
						st.SetFont(f);
					}
					c.CellStyle = st;
				}
			}
		}

		public void AutofitColumns()
		{
			for (int c = Column; c <= LastColumn; c++)
				try { s.AutoSizeColumn(c - 1); } catch (Exception) { }
		}
	}
}

namespace Syncfusion.XlsIO.Implementation.Shapes
{
	public class ShapeImpl : IPictureShape, IPicture
	{
		readonly ISheet s;
		readonly NPicture p;
		internal ShapeImpl(ISheet s, NPicture p) { this.s = s; this.p = p; }

		IClientAnchor A => p.ClientAnchor;
		bool H => A is HSSFClientAnchor;
		double Col(int c) => s.GetColumnWidthInPixels(c);
		double Row(int r) => (s.GetRow(r)?.HeightInPoints ?? s.DefaultRowHeightInPoints) / 0.75;

		public IPicture Picture => this;
		public byte[] ImageData => p.PictureData.Data;
		public int TopRow => A.Row1 + 1;
		public int LeftColumn => A.Col1 + 1;

		public int Width
		{
			get => Span(A.Col1, A.Dx1, A.Col2, A.Dx2, Col, 1024);
			set { var a = A; a.Col2 = End(a.Col1, a.Dx1, value, Col, 1024, out int d); a.Dx2 = d; }
		}

		public int Height
		{
			get => Span(A.Row1, A.Dy1, A.Row2, A.Dy2, Row, 256);
			set { var a = A; a.Row2 = End(a.Row1, a.Dy1, value, Row, 256, out int d); a.Dy2 = d; }
		}

		// Offsets inside a cell are EMUs in xlsx and fractions of the cell (1/1024 of a column, 1/256 of a row) in xls.
		double Offset(int cell, int d, Func<int, double> px, int parts) => H ? d * px(cell) / parts : d / 9525.0;

		int Span(int first, int d1, int last, int d2, Func<int, double> px, int parts)
		{
			double w = Offset(last, d2, px, parts) - Offset(first, d1, px, parts);
			for (int i = first; i < last; i++)
				w += px(i);
			return (int)Math.Round(w);
		}

		int End(int first, int d1, int size, Func<int, double> px, int parts, out int d)
		{
			double rest = size + Offset(first, d1, px, parts);
			while (rest >= px(first))
				rest -= px(first++);
			d = (int)Math.Round(H ? rest * parts / px(first) : rest * 9525);
			return first;
		}
	}
}
