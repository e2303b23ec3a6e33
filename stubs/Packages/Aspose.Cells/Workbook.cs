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

    public void Save(Stream stream, SaveFormat saveFormat)
    {
        foreach (var worksheet in Worksheets.Sheets)
            worksheet.Apply();
        _workbook.SaveAs(stream);
    }
}

public class WorksheetCollection
{
    internal List<Worksheet> Sheets { get; } = [];

    /// <summary>
    /// Like a new Aspose workbook, a new collection holds one sheet.
    /// </summary>
    internal WorksheetCollection(XLWorkbook workbook)
    {
        Sheets.Add(new Worksheet(workbook.AddWorksheet("Sheet1")));
    }

    public Worksheet this[int index] => Sheets[index];
}

public class Worksheet
{
    internal Worksheet(IXLWorksheet sheet)
    {
        Sheet = sheet;
        Cells = new Cells(sheet);
        ListObjects = new ListObjectCollection();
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

    /// <summary>
    /// Tables are written at save time, as their options may change after they are added.
    /// </summary>
    internal void Apply()
    {
        foreach (var listObject in ListObjects.Items)
        {
            var table = Sheet.Range(listObject.FirstRow + 1, listObject.FirstColumn + 1, listObject.LastRow + 1, listObject.LastColumn + 1)
                .CreateTable();
            table.ShowHeaderRow = listObject.HasHeaders;
            table.EmphasizeFirstColumn = listObject.ShowTableStyleFirstColumn;
        }
    }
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

public class ListObjectCollection
{
    internal List<ListObject> Items { get; } = [];

    public ListObject this[int index] => Items[index];

    /// <summary>
    /// Zero-based, inclusive bounds; returns the index of the new table.
    /// </summary>
    public int Add(int firstRow, int firstColumn, int totalRows, int totalColumns, bool hasHeaders)
    {
        if (totalRows < firstRow || totalColumns < firstColumn)
            throw new ArgumentException("The table range is empty.");
        Items.Add(new ListObject(firstRow, firstColumn, totalRows, totalColumns, hasHeaders));
        return Items.Count - 1;
    }
}

public class ListObject(int firstRow, int firstColumn, int lastRow, int lastColumn, bool hasHeaders)
{
    internal int FirstRow { get; } = firstRow;
    internal int FirstColumn { get; } = firstColumn;
    internal int LastRow { get; } = lastRow;
    internal int LastColumn { get; } = lastColumn;
    internal bool HasHeaders { get; } = hasHeaders;

    public bool ShowTableStyleFirstColumn { get; set; }
}
