/*
 * Turns in-memory report rows into styled .xlsx workbooks with ClosedXML. Each public export
 * builds a fresh workbook with a single worksheet, writes the three-row title block, puts a header
 * row at row 4 and adds one alternately shaded row per input item from row 5, then saves to the
 * given path. The payroll summary and EMP201 exports add a gold totals row directly under the
 * data, and EMP201 also adds a labelled summary block below that. Every export fits columns and
 * freezes panes only after all cells are written, so widths reflect the final content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace PayrollSystem.Presentation.Services;

/// <summary>
/// Handles all Excel exports using ClosedXML.
/// Formatting follows South African payroll conventions.
/// </summary>
public sealed class ExcelExportService
{
    // ──────────────────────────────────────────────
    // Payroll Summary → Excel
    // ──────────────────────────────────────────────
    public void ExportPayrollSummary(string filePath, string companyName, IReadOnlyList<PayrollSummaryRow> rows)
    {
        // The workbook is disposed when the method returns; if anything throws before SaveAs, this
        // call writes no file.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Payroll Summary");

        // The column count 9 matches the nine headers below, so the merged title rows span exactly
        // the table width.
        WriteTitle(ws, companyName, "PAYROLL SUMMARY REPORT", 9);

        // Rows 1–3 belong to WriteTitle, so headers go on row 4 and FreezeHeader later pins rows 1
        // through 4.
        var headerRow = 4;
        WriteHeaders(ws, headerRow, ["Run Date", "Period", "Employees", "Gross Total (R)", "PAYE (R)", "UIF Employee (R)", "UIF Employer (R)", "SDL (R)", "Net Total (R)"]);

        var row = headerRow + 1;
        // alt flips after each data row, giving white to the 1st, 3rd and 5th rows and AltRow
        // shading to the 2nd, 4th and so on.
        var alt = false;
        foreach (var r in rows)
        {
            var fill = alt ? AltRow : White;
            // The run date is written as formatted text in the stored value's own clock, with no
            // time-zone conversion, so the cell holds text rather than an Excel date.
            SetCell(ws, row, 1, r.RunDateUtc.ToString("yyyy-MM-dd HH:mm"), fill);
            SetCell(ws, row, 2, r.Period, fill);
            // isNumber only centres the cell; the stored type comes from FromObject acting on the
            // int.
            SetCell(ws, row, 3, r.EmployeeCount, fill, isNumber: true);
            SetMoney(ws, row, 4, r.GrossTotal, fill);
            SetMoney(ws, row, 5, r.PayeTotal, fill);
            SetMoney(ws, row, 6, r.UifEmployeeTotal, fill);
            SetMoney(ws, row, 7, r.UifEmployerTotal, fill);
            SetMoney(ws, row, 8, r.SdlTotal, fill);
            SetMoney(ws, row, 9, r.NetTotal, fill);
            row++;
            alt = !alt;
        }

        // Totals row
        WriteTotalsRow(ws, row, [
            rows.Sum(r => r.GrossTotal),
            rows.Sum(r => r.PayeTotal),
            rows.Sum(r => r.UifEmployeeTotal),
            rows.Sum(r => r.UifEmployerTotal),
            rows.Sum(r => r.SdlTotal),
            rows.Sum(r => r.NetTotal),
        ], startCol: 4, labelCol: 1, "TOTALS");

        // The totals row sits right after the last data row, so an empty list puts it on row 5
        // with every sum 0. Its six sums fill columns 4–9 and gold filler covers 2–3. Fitting and
        // freezing then cover the nine table columns.
        AutoFitColumns(ws, 9);
        FreezeHeader(ws, headerRow);
        wb.SaveAs(filePath);
    }

    // ──────────────────────────────────────────────
    // SARS EMP201 → Excel
    // ──────────────────────────────────────────────
    public void ExportEmp201(string filePath, string companyName, string period, IReadOnlyList<Emp201Row> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("EMP201");

        // Seven columns here, which also matches the seven-column banner hard-coded in
        // WriteSummaryBlock.
        WriteTitle(ws, companyName, $"EMP201 RETURN — {period}", 7);

        var headerRow = 4;
        WriteHeaders(ws, headerRow, [
            "Employee No", "Employee Name",
            "Gross Pay (R)", "PAYE (R)",
            "UIF Employee (R)", "UIF Employer (R)",
            "SDL (R)"]);

        var row = headerRow + 1;
        var alt = false;
        foreach (var r in rows)
        {
            var fill = alt ? AltRow : White;
            SetCell(ws, row, 1, r.EmployeeNumber, fill);
            SetCell(ws, row, 2, r.EmployeeName, fill);
            SetMoney(ws, row, 3, r.GrossPay, fill);
            SetMoney(ws, row, 4, r.Paye, fill);
            SetMoney(ws, row, 5, r.UifEmployee, fill);
            SetMoney(ws, row, 6, r.UifEmployer, fill);
            SetMoney(ws, row, 7, r.Sdl, fill);
            row++;
            alt = !alt;
        }

        // Label in column 1, gold filler in column 2, and the five sums in columns 3–7 under Gross
        // Pay through SDL.
        WriteTotalsRow(ws, row, [
            rows.Sum(r => r.GrossPay),
            rows.Sum(r => r.Paye),
            rows.Sum(r => r.UifEmployee),
            rows.Sum(r => r.UifEmployer),
            rows.Sum(r => r.Sdl),
        ], startCol: 3, labelCol: 1, "TOTALS");

        // Summary block (below totals, with gap)
        var summaryRow = row + 2;
        // summaryRow is two below the totals row, leaving one blank row, and the block then takes
        // eight rows. For example, with 3 employees the data is rows 5–7, totals row 8, blank row
        // 9 and the block rows 10–17.
        WriteSummaryBlock(ws, summaryRow, rows);

        AutoFitColumns(ws, 7);
        FreezeHeader(ws, headerRow);
        wb.SaveAs(filePath);
    }

    // ──────────────────────────────────────────────
    // Leave Register → Excel
    // ──────────────────────────────────────────────
    public void ExportLeaveRecords(string filePath, string companyName, IReadOnlyList<Views.LeaveAccrualWindow.LeaveRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Leave Records");

        WriteTitle(ws, companyName, "LEAVE RECORDS REPORT", 7);

        var headerRow = 4;
        WriteHeaders(ws, headerRow, ["Employee", "Leave Type", "Days", "Start Date", "End Date", "Status", "Note"]);

        var row = headerRow + 1;
        var alt = false;
        foreach (var r in rows)
        {
            var fill = alt ? AltRow : White;
            SetCell(ws, row, 1, r.EmployeeName, fill);
            SetCell(ws, row, 2, r.LeaveType, fill);
            // Days is converted to double before boxing, so FromObject sees a double; this report
            // writes no totals row.
            SetCell(ws, row, 3, (double)r.Days, fill, isNumber: true);
            SetCell(ws, row, 4, r.StartDate.ToString("yyyy-MM-dd"), fill);
            SetCell(ws, row, 5, r.EndDate.ToString("yyyy-MM-dd"), fill);
            SetCell(ws, row, 6, r.Status, fill);
            SetCell(ws, row, 7, r.Note, fill);
            row++;
            alt = !alt;
        }

        AutoFitColumns(ws, 7);
        FreezeHeader(ws, headerRow);
        wb.SaveAs(filePath);
    }

    // ──────────────────────────────────────────────
    // Audit Trail → Excel
    // ──────────────────────────────────────────────
    public void ExportAuditTrail(string filePath, string companyName, IReadOnlyList<Views.AuditTrailWindow.AuditRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Audit Trail");

        WriteTitle(ws, companyName, "AUDIT TRAIL REPORT", 5);

        var headerRow = 4;
        WriteHeaders(ws, headerRow, ["Date / Time", "Category", "Action", "User / Module", "Detail"]);

        var row = headerRow + 1;
        var alt = false;
        foreach (var r in rows)
        {
            var fill = alt ? AltRow : White;
            // Timestamps include seconds and are written as text without conversion; the audit
            // report has no totals row.
            SetCell(ws, row, 1, r.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss"), fill);
            SetCell(ws, row, 2, r.Category, fill);
            SetCell(ws, row, 3, r.Action, fill);
            SetCell(ws, row, 4, r.UserOrModule, fill);
            SetCell(ws, row, 5, r.Detail, fill);
            row++;
            alt = !alt;
        }

        AutoFitColumns(ws, 5);
        FreezeHeader(ws, headerRow);
        wb.SaveAs(filePath);
    }

    // ──────────────────────────────────────────────
    // Shared Formatting Helpers
    // ──────────────────────────────────────────────

    // Theme colors — green and gold
    private static readonly XLColor GreenHeader  = XLColor.FromHtml("#006B3C");
    private static readonly XLColor GoldAccent   = XLColor.FromHtml("#FFD700");
    private static readonly XLColor LightGreen   = XLColor.FromHtml("#E8F5EE");
    private static readonly XLColor AltRow       = XLColor.FromHtml("#F0FAF4");
    private static readonly XLColor White        = XLColor.White;
    private static readonly XLColor DarkText     = XLColor.FromHtml("#1A1A1A");

    /// <summary>
    /// Fills rows 1–3 across columns 1..columnCount, merging each row into one banner: company
    /// name, report title, then a generation stamp. Callers must pass the same count as their
    /// header array, or the banners will not match the table width.
    /// </summary>
    private static void WriteTitle(IXLWorksheet ws, string companyName, string reportTitle, int columnCount)
    {
        // Row 1 — Company name banner
        var titleRange = ws.Range(1, 1, 1, columnCount);
        titleRange.Merge();
        titleRange.Value = companyName;
        titleRange.Style.Font.Bold       = true;
        titleRange.Style.Font.FontSize   = 14;
        titleRange.Style.Font.FontColor  = XLColor.White;
        titleRange.Style.Fill.BackgroundColor = GreenHeader;
        titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Row 2 — Report title
        var subRange = ws.Range(2, 1, 2, columnCount);
        subRange.Merge();
        subRange.Value = reportTitle;
        subRange.Style.Font.Bold      = true;
        subRange.Style.Font.FontSize  = 12;
        subRange.Style.Font.FontColor = DarkText;
        subRange.Style.Fill.BackgroundColor = GoldAccent;
        subRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Row 3 — generated date
        var dateRange = ws.Range(3, 1, 3, columnCount);
        dateRange.Merge();
        // The stamp uses local machine time from DateTime.Now, unlike the row timestamps, which
        // are printed as stored.
        dateRange.Value = $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}   {AppInfo.ProductName}";
        dateRange.Style.Font.FontSize  = 9;
        dateRange.Style.Font.FontColor = XLColor.FromHtml("#666666");
        dateRange.Style.Fill.BackgroundColor = LightGreen;
        dateRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // These are fixed heights for the three banner rows; row 4 gets its height from
        // WriteHeaders.
        ws.Row(1).Height = 22;
        ws.Row(2).Height = 18;
        ws.Row(3).Height = 14;
    }

    /// <summary>
    /// headers[i] lands in column i + 1, so the array length decides how many header cells are
    /// styled.
    /// </summary>
    private static void WriteHeaders(IXLWorksheet ws, int row, string[] headers)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold      = true;
            cell.Style.Font.FontColor = GoldAccent;
            cell.Style.Fill.BackgroundColor = GreenHeader;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.BottomBorder       = XLBorderStyleValues.Medium;
            cell.Style.Border.BottomBorderColor  = GoldAccent;
        }
        ws.Row(row).Height = 18;
    }

    /// <summary>
    /// This is the shared body-cell styling for non-money values; the caller passes the fill, so
    /// alternate shading is decided in each export loop.
    /// </summary>
    private static void SetCell(IXLWorksheet ws, int row, int col, object value, XLColor fill, bool isNumber = false)
    {
        var cell = ws.Cell(row, col);
        // FromObject picks the cell type from the runtime value, so strings stay text and numeric
        // values stay numeric.
        cell.Value = XLCellValue.FromObject(value);
        cell.Style.Fill.BackgroundColor = fill;
        cell.Style.Font.FontColor       = DarkText;
        cell.Style.Border.BottomBorder  = XLBorderStyleValues.Thin;
        cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#DDDDDD");
        if (isNumber) cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    /// <summary>
    /// Money cells store the value as a double with a thousands-grouped two-decimal format and
    /// right alignment. For example, 1234567.5 displays as 1,234,567.50 when Excel uses comma
    /// grouping.
    /// </summary>
    private static void SetMoney(IXLWorksheet ws, int row, int col, decimal value, XLColor fill)
    {
        var cell = ws.Cell(row, col);
        cell.Value                = (double)value;
        cell.Style.NumberFormat.Format = "#,##0.00";
        cell.Style.Fill.BackgroundColor = fill;
        cell.Style.Font.FontColor       = DarkText;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        cell.Style.Border.BottomBorder  = XLBorderStyleValues.Thin;
        cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#DDDDDD");
    }

    /// <summary>
    /// Draws the gold totals row: first the label cell, then gold filler for every column strictly
    /// between labelCol and startCol, then totals[i] in column startCol + i. When startCol is
    /// labelCol + 1, no filler is written.
    /// </summary>
    private static void WriteTotalsRow(IXLWorksheet ws, int row, decimal[] totals, int startCol, int labelCol, string label)
    {
        var labelCell = ws.Cell(row, labelCol);
        labelCell.Value = label;
        labelCell.Style.Font.Bold      = true;
        labelCell.Style.Font.FontColor = DarkText;
        labelCell.Style.Fill.BackgroundColor = GoldAccent;
        labelCell.Style.Border.TopBorder = XLBorderStyleValues.Medium;

        // Fill label area gold
        for (int c = labelCol + 1; c < startCol; c++)
        {
            var fill = ws.Cell(row, c);
            fill.Style.Fill.BackgroundColor = GoldAccent;
            fill.Style.Border.TopBorder = XLBorderStyleValues.Medium;
        }

        for (int i = 0; i < totals.Length; i++)
        {
            var cell = ws.Cell(row, startCol + i);
            cell.Value                     = (double)totals[i];
            cell.Style.NumberFormat.Format = "#,##0.00";
            cell.Style.Font.Bold           = true;
            cell.Style.Font.FontColor      = DarkText;
            cell.Style.Fill.BackgroundColor = GoldAccent;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            cell.Style.Border.TopBorder    = XLBorderStyleValues.Medium;
        }
        ws.Row(row).Height = 18;
    }

    /// <summary>
    /// Writes an eight-row block from startRow: a merged banner across columns 1–7, then seven
    /// label/value pairs in columns 1 and 2. The amounts are recomputed from rows rather than read
    /// from the sheet, so they agree with the totals row only because both sum the same fields.
    /// </summary>
    private static void WriteSummaryBlock(IXLWorksheet ws, int startRow, IReadOnlyList<Emp201Row> rows)
    {
        // Header banner
        var bannerR = ws.Range(startRow, 1, startRow, 7);
        bannerR.Merge();
        bannerR.Value = "EMP201 SUBMISSION SUMMARY";
        bannerR.Style.Font.Bold       = true;
        bannerR.Style.Font.FontColor  = XLColor.White;
        bannerR.Style.Fill.BackgroundColor = GreenHeader;
        bannerR.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // This local helper writes the label in column 1 and the value in column 2. The default
        // format puts a literal "R " before a grouped two-decimal number.
        void SummaryLine(int r, string label, decimal value, string format = "\"R \"#,##0.00")
        {
            var lCell = ws.Cell(r, 1);
            lCell.Value                    = label;
            lCell.Style.Font.Bold          = true;
            lCell.Style.Font.FontColor     = XLColor.FromHtml("#004D2B");
            lCell.Style.Fill.BackgroundColor = LightGreen;
            var vCell = ws.Cell(r, 2);
            vCell.Value                     = (double)value;
            vCell.Style.NumberFormat.Format  = format;
            vCell.Style.Font.Bold            = true;
            vCell.Style.Font.FontColor       = GreenHeader;
            vCell.Style.Fill.BackgroundColor = LightGreen;
            vCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        }

        // The count uses format "0", so 3 employees shows as 3 rather than R 3.00.
        SummaryLine(startRow + 1, "Total Employees",           rows.Count, "0");
        SummaryLine(startRow + 2, "Total Gross Remuneration",  rows.Sum(r => r.GrossPay));
        SummaryLine(startRow + 3, "Total PAYE (4102)",         rows.Sum(r => r.Paye));
        SummaryLine(startRow + 4, "Total UIF Employee (4141)", rows.Sum(r => r.UifEmployee));
        SummaryLine(startRow + 5, "Total UIF Employer (4141)", rows.Sum(r => r.UifEmployer));
        SummaryLine(startRow + 6, "Total SDL (4142)",          rows.Sum(r => r.Sdl));
        // Adds each row's PAYE, both UIF parts and SDL, then sums across rows, so it equals the
        // sum of the four amount lines above it.
        SummaryLine(startRow + 7, "Total PAYE + UIF + SDL Due",rows.Sum(r => r.Paye + r.UifEmployee + r.UifEmployer + r.Sdl));
    }

    /// <summary>
    /// Adjusts only columns 1..columnCount from their current contents, so it must run after every
    /// cell in those columns is written.
    /// </summary>
    private static void AutoFitColumns(IXLWorksheet ws, int columnCount)
    {
        for (int c = 1; c <= columnCount; c++)
            ws.Column(c).AdjustToContents();
    }

    private static void FreezeHeader(IXLWorksheet ws, int headerRow)
    {
        // FreezeRows(headerRow) keeps rows 1 through headerRow, which hold the title block and
        // headers, visible while scrolling.
        ws.SheetView.FreezeRows(headerRow);
    }
}

/// <summary>Row passed into payroll summary export.</summary>
public sealed class PayrollSummaryRow
{
    public DateTime RunDateUtc { get; set; }
    public string Period { get; set; } = string.Empty;
    public int EmployeeCount { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal PayeTotal { get; set; }
    public decimal UifEmployeeTotal { get; set; }
    public decimal UifEmployerTotal { get; set; }
    public decimal SdlTotal { get; set; }
    public decimal NetTotal { get; set; }
}

/// <summary>Row passed into EMP201 export.</summary>
public sealed class Emp201Row
{
    public string EmployeeNumber { get; set; } = string.Empty;
    public string EmployeeName { get; set; } = string.Empty;
    public decimal GrossPay { get; set; }
    public decimal Paye { get; set; }
    public decimal UifEmployee { get; set; }
    public decimal UifEmployer { get; set; }
    public decimal Sdl { get; set; }
}
