// Stand-in for Aspose.Cells (a paid product, not used here): the members ExcelHelpers calls, handing on to
// ClosedXML, which writes a real .xlsx.
using ClosedXML.Excel;

namespace Aspose.Cells;

public enum SaveFormat
{
    Xlsx
}

public class Workbook
{
    private readonly XLWorkbook _workbook = new();

    public Workbook()
    {
        Worksheets = new WorksheetCollection(_workbook);
    }

    public WorksheetCollection Worksheets { get; }

    public void Save(Stream stream, SaveFormat saveFormat) => _workbook.SaveAs(stream);
}

public class WorksheetCollection
{
    private readonly List<Worksheet> _sheets = [];

    /// <summary>
    /// Like a new Aspose workbook, a new collection holds one sheet.
    /// </summary>
    internal WorksheetCollection(XLWorkbook workbook)
    {
        _sheets.Add(new Worksheet(workbook.AddWorksheet("Sheet1")));
    }

    public Worksheet this[int index] => _sheets[index];
}

public class Worksheet
{
    internal Worksheet(IXLWorksheet sheet)
    {
        Sheet = sheet;
        Cells = new Cells(sheet);
        ListObjects = new ListObjectCollection(sheet);
    }

    internal IXLWorksheet Sheet { get; }

    public string Name
    {
        get => Sheet.Name;
        set => Sheet.Name = value;
    }

    public Cells Cells { get; }

    public ListObjectCollection ListObjects { get; }

    public void AutoFitColumns() => Sheet.Columns().AdjustToContents();
}

public class Cells(IXLWorksheet sheet)
{
    /// <summary>
    /// Zero-based, as in Aspose; ClosedXML counts from one.
    /// </summary>
    public Cell this[int row, int column] => new(sheet.Cell(row + 1, column + 1));
}

public class Cell(IXLCell cell)
{
    public void PutValue(string value) => cell.Value = value;
}

public class ListObjectCollection(IXLWorksheet sheet)
{
    private readonly List<ListObject> _items = [];

    public ListObject this[int index] => _items[index];

    /// <summary>
    /// Zero-based, inclusive bounds; returns the index of the new table.
    /// </summary>
    public int Add(int firstRow, int firstColumn, int totalRows, int totalColumns, bool hasHeaders)
    {
        if (totalRows < firstRow || totalColumns < firstColumn)
            throw new ArgumentException("The table range is empty.");
        var table = sheet.Range(firstRow + 1, firstColumn + 1, totalRows + 1, totalColumns + 1).CreateTable();
        table.ShowHeaderRow = hasHeaders;
        _items.Add(new ListObject(table));
        return _items.Count - 1;
    }
}

public class ListObject(IXLTable table)
{
    public bool ShowTableStyleFirstColumn
    {
        get => table.EmphasizeFirstColumn;
        set => table.EmphasizeFirstColumn = value;
    }
}
