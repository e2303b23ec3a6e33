/*
 * Builds an xlsx file in memory with Aspose.Cells: the jagged string array is written into the
 * first worksheet and wrapped in a table whose first row is the header. Column widths are then
 * fitted, and the workbook is returned as bytes.
 */
using Aspose.Cells;

namespace dalrimex.Core.Helpers;

public static class ExcelHelpers
{
    public const string MimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public static byte[] GenerateWorkBook(string sheetName, string[][] cells)
    {
        var workbook = new Workbook();

        var worksheet = workbook.Worksheets[0];
        worksheet.Name = sheetName;

        worksheet.AddTable(cells);
        worksheet.AutoFitColumns();

        return workbook.SaveToBytes();
    }

    private static void AddTable(this Worksheet sheet, string[][] cells)
    {
        int cellsLength = 0;

        for (int i = 0; i < cells.Length; i++)
        {
            for (int j = 0; j < cells[i].Length; j++)
            {
                // Null entries are written as empty strings, and rows may differ in length.
                sheet.Cells[i, j].PutValue(cells[i][j] ?? string.Empty);

                if (cells[i].Length > cellsLength)
                {
                    cellsLength = cells[i].Length;
                }
            }
        }

        // The table spans every row and the widest row. For example, 3 rows with lengths 2, 4 and
        // 1 give the range (0,0) to (2,3). The true flag marks the first row as headers.
        ListObject table = sheet.ListObjects[sheet.ListObjects.Add(0, 0, cells.Length - 1, cellsLength - 1, true)];
        table.ShowTableStyleFirstColumn = true;
    }

    private static byte[] SaveToBytes(this Workbook workbook)
    {
        using MemoryStream stream = new();

        // Xlsx is the format that MimeType describes.
        workbook.Save(stream, SaveFormat.Xlsx);
        return stream.ToArray();
    }
}
