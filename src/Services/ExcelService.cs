/*
 * Builds spreadsheets with ClosedXML for templates, exports and imports of members and products,
 * reading the database through a new AppDbContext in each call. Exports query the data read-only,
 * write one row per entity under a styled header row, then set number and date formats and column
 * widths. Imports run in two stages over the first worksheet. A Validate method reads the rows
 * into records and preview rows, fills in blank codes and checks them against the database. The
 * matching Import method runs that validation again, stops if any row failed, then reads the file
 * again and writes the records. Preview rows collect status and messages through AddError.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Services;

public static class ExcelService
{
    /// <summary>
    /// Column order sets the template and export layout; the readers find columns by header text
    /// instead, so only the wording must match what ReadMemberRecords looks up.
    /// </summary>
    private static readonly string[] MemberHeaders =
    [
        "會員編號", "姓名", "身分證字號", "手機", "Email", "地址", "加入日期", "會員等級",
        "推薦人編號", "安置人編號", "安置位置", "狀態", "備註"
    ];

    private static readonly string[] ProductHeaders =
    [
        "商品編號", "商品名稱", "售價", "商品PV", "庫存數量", "啟用狀態", "備註"
    ];

    /// <summary>
    /// Writes one sample row with a typed code and one with a blank code that links to the first
    /// row as referrer and left-side placement, so the sample shows both auto-numbering and links
    /// inside one file.
    /// </summary>
    public static void CreateMemberTemplate(string path)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("會員匯入範本");
        WriteHeaders(ws, MemberHeaders);
        ws.Cell(2, 1).Value = "M0001";
        ws.Cell(2, 2).Value = "王小明";
        ws.Cell(2, 4).Value = "0912345678";
        ws.Cell(2, 7).Value = DateTime.Today;
        ws.Cell(2, 7).Style.DateFormat.Format = "yyyy/MM/dd";
        ws.Cell(2, 8).Value = "一般會員";
        ws.Cell(2, 12).Value = "啟用";
        // The blank member number in this row is the case that AssignAutoMemberNumbers fills in
        // during validation and import.
        ws.Cell(3, 1).Value = string.Empty;
        ws.Cell(3, 2).Value = "陳小華";
        ws.Cell(3, 9).Value = "M0001";
        ws.Cell(3, 10).Value = "M0001";
        ws.Cell(3, 11).Value = "左區";
        ws.Cell(3, 12).Value = "啟用";
        // The instruction sheet is added after the template sheet, so the template stays worksheet
        // 1, which is the only sheet the import readers open.
        AddInstructionSheet(workbook, "會員匯入說明", new[]
        {
            "姓名為必填；會員編號可留白，留白時會自動產生 M0001、M0002…，自行填寫且重複時會更新原資料。",
            "推薦人編號、安置人編號必須是系統內或同一份檔案中的會員編號。",
            "安置位置只可填左區、右區或留白；填寫安置人時必須填安置位置。",
            "系統會檢查推薦及安置循環，也會檢查同一安置位置是否重複。",
            "日期建議使用 yyyy/MM/dd，狀態可填啟用或停用。"
        });
        AutoFormat(ws, MemberHeaders.Length);
        workbook.SaveAs(path);
    }

    public static void CreateProductTemplate(string path)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("商品匯入範本");
        WriteHeaders(ws, ProductHeaders);
        // A blank product code here means a code is generated on import.
        ws.Cell(2, 1).Value = string.Empty;
        ws.Cell(2, 2).Value = "範例商品";
        ws.Cell(2, 3).Value = 1000;
        ws.Cell(2, 4).Value = 100;
        ws.Cell(2, 5).Value = 10;
        ws.Cell(2, 6).Value = "啟用";
        AddInstructionSheet(workbook, "商品匯入說明", new[]
        {
            "商品名稱為必填；商品編號可留白，留白時會自動產生 P0001、P0002…，自行填寫且重複時會更新原資料。",
            "售價、商品PV與庫存數量不可小於 0。",
            "啟用狀態可填啟用、停用、是、否、TRUE 或 FALSE。"
        });
        AutoFormat(ws, ProductHeaders.Length);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// The referrer and placement navigations are loaded so that their member numbers, not their
    /// Ids, go into columns 9 and 10. Because the headers reuse MemberHeaders, the importer can
    /// read this roster back; it ignores the extra PV and timestamp columns.
    /// </summary>
    public static async Task ExportMembersAsync(string path)
    {
        await using var db = new AppDbContext();
        var members = await db.Members
            .AsNoTracking()
            .Include(x => x.SponsorMember)
            .Include(x => x.PlacementMember)
            .OrderBy(x => x.MemberNo)
            .ToListAsync();
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("會員名冊");
        // The four extra columns go after the 13 import columns, at positions 14 to 17, which the
        // row loop and the number formats below rely on.
        var headers = MemberHeaders.Concat(["個人PV", "團隊PV", "建立時間", "最後修改"]).ToArray();
        WriteHeaders(ws, headers);
        var row = 2;
        foreach (var member in members)
        {
            ws.Cell(row, 1).Value = member.MemberNo;
            ws.Cell(row, 2).Value = member.Name;
            ws.Cell(row, 3).Value = member.IdNumber ?? string.Empty;
            ws.Cell(row, 4).Value = member.Mobile ?? string.Empty;
            ws.Cell(row, 5).Value = member.Email ?? string.Empty;
            ws.Cell(row, 6).Value = member.Address ?? string.Empty;
            ws.Cell(row, 7).Value = member.JoinDate;
            ws.Cell(row, 8).Value = member.Level;
            // A member with no referrer or no placement parent gets an empty cell, which the
            // importer reads as "no link".
            ws.Cell(row, 9).Value = member.SponsorMember?.MemberNo ?? string.Empty;
            ws.Cell(row, 10).Value = member.PlacementMember?.MemberNo ?? string.Empty;
            ws.Cell(row, 11).Value = member.PlacementSide ?? string.Empty;
            ws.Cell(row, 12).Value = member.Status;
            ws.Cell(row, 13).Value = member.Notes ?? string.Empty;
            ws.Cell(row, 14).Value = member.PersonalPV;
            ws.Cell(row, 15).Value = member.TeamPV;
            ws.Cell(row, 16).Value = member.CreatedAt;
            ws.Cell(row, 17).Value = member.UpdatedAt;
            row++;
        }
        ws.Column(7).Style.DateFormat.Format = "yyyy/MM/dd";
        ws.Columns(14, 15).Style.NumberFormat.Format = "#,##0.00";
        ws.Columns(16, 17).Style.DateFormat.Format = "yyyy/MM/dd HH:mm";
        AutoFormat(ws, headers.Length);
        workbook.SaveAs(path);
    }

    public static async Task ExportProductsAsync(string path)
    {
        await using var db = new AppDbContext();
        var products = await db.Products.AsNoTracking().OrderBy(x => x.ProductNo).ToListAsync();
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("商品資料");
        WriteHeaders(ws, ProductHeaders);
        var row = 2;
        foreach (var product in products)
        {
            ws.Cell(row, 1).Value = product.ProductNo;
            ws.Cell(row, 2).Value = product.Name;
            ws.Cell(row, 3).Value = product.Price;
            ws.Cell(row, 4).Value = product.PV;
            ws.Cell(row, 5).Value = product.StockQuantity;
            // Writes the active flag as 啟用 or 停用, and ParseActive maps both back to the same
            // boolean on re-import.
            ws.Cell(row, 6).Value = product.IsActive ? "啟用" : "停用";
            ws.Cell(row, 7).Value = product.Notes ?? string.Empty;
            row++;
        }
        ws.Columns(3, 4).Style.NumberFormat.Format = "#,##0.00";
        AutoFormat(ws, ProductHeaders.Length);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Exports the filtered orders to a summary sheet and a line-item sheet, newest first and then
    /// by order number descending.
    /// </summary>
    public static async Task ExportOrdersAsync(string path, DateTime? from = null, DateTime? to = null)
    {
        await using var db = new AppDbContext();
        var query = db.Orders.AsNoTracking()
            .Include(x => x.Member)
            .Include(x => x.Items).ThenInclude(x => x.Product)
            .AsQueryable();
        // Both bounds use the date part only; the lower bound includes orders from midnight of the
        // from day.
        if (from.HasValue) query = query.Where(x => x.OrderDate >= from.Value.Date);
        // The upper bound is midnight of the day after to, with a strict less-than, so every order
        // during the to day is included, even one at 23:59.
        if (to.HasValue) query = query.Where(x => x.OrderDate < to.Value.Date.AddDays(1));
        var orders = await query.OrderByDescending(x => x.OrderDate).ThenByDescending(x => x.OrderNo).ToListAsync();
        using var workbook = new XLWorkbook();

        var orderSheet = workbook.AddWorksheet("訂單總表");
        var orderHeaders = new[] { "訂單編號", "訂單日期", "會員編號", "會員姓名", "總金額", "總PV", "付款狀態", "訂單狀態", "備註" };
        WriteHeaders(orderSheet, orderHeaders);
        var row = 2;
        foreach (var order in orders)
        {
            orderSheet.Cell(row, 1).Value = order.OrderNo;
            orderSheet.Cell(row, 2).Value = order.OrderDate;
            orderSheet.Cell(row, 3).Value = order.Member?.MemberNo ?? string.Empty;
            orderSheet.Cell(row, 4).Value = order.Member?.Name ?? string.Empty;
            orderSheet.Cell(row, 5).Value = order.TotalAmount;
            orderSheet.Cell(row, 6).Value = order.TotalPV;
            orderSheet.Cell(row, 7).Value = order.PaymentStatus;
            orderSheet.Cell(row, 8).Value = order.Status;
            orderSheet.Cell(row, 9).Value = order.Notes ?? string.Empty;
            row++;
        }
        orderSheet.Column(2).Style.DateFormat.Format = "yyyy/MM/dd";
        orderSheet.Columns(5, 6).Style.NumberFormat.Format = "#,##0.00";
        AutoFormat(orderSheet, orderHeaders.Length);

        // The detail sheet repeats the order number, date, member and status on each line item, so
        // every row can be filtered on its own.
        var detailSheet = workbook.AddWorksheet("訂單明細");
        var detailHeaders = new[] { "訂單編號", "訂單日期", "會員編號", "商品編號", "商品名稱", "數量", "單價", "單項PV", "小計", "小計PV", "訂單狀態" };
        WriteHeaders(detailSheet, detailHeaders);
        row = 2;
        foreach (var order in orders)
        {
            // An order with no items gets a summary row but no detail rows.
            foreach (var item in order.Items)
            {
                detailSheet.Cell(row, 1).Value = order.OrderNo;
                detailSheet.Cell(row, 2).Value = order.OrderDate;
                detailSheet.Cell(row, 3).Value = order.Member?.MemberNo ?? string.Empty;
                detailSheet.Cell(row, 4).Value = item.Product?.ProductNo ?? string.Empty;
                detailSheet.Cell(row, 5).Value = item.Product?.Name ?? string.Empty;
                detailSheet.Cell(row, 6).Value = item.Quantity;
                detailSheet.Cell(row, 7).Value = item.UnitPrice;
                detailSheet.Cell(row, 8).Value = item.UnitPV;
                detailSheet.Cell(row, 9).Value = item.Subtotal;
                detailSheet.Cell(row, 10).Value = item.SubtotalPV;
                detailSheet.Cell(row, 11).Value = order.Status;
                row++;
            }
        }
        detailSheet.Column(2).Style.DateFormat.Format = "yyyy/MM/dd";
        detailSheet.Columns(7, 10).Style.NumberFormat.Format = "#,##0.00";
        AutoFormat(detailSheet, detailHeaders.Length);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Exports point-value movements within the optional date range, with the same whole-day bounds
    /// as ExportOrdersAsync, newest first.
    /// </summary>
    public static async Task ExportPvAsync(string path, DateTime? from = null, DateTime? to = null)
    {
        await using var db = new AppDbContext();
        var query = db.PvTransactions.AsNoTracking().Include(x => x.Member).Include(x => x.Order).AsQueryable();
        if (from.HasValue) query = query.Where(x => x.CreatedAt >= from.Value.Date);
        if (to.HasValue) query = query.Where(x => x.CreatedAt < to.Value.Date.AddDays(1));
        var transactions = await query.OrderByDescending(x => x.CreatedAt).ToListAsync();
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("PV異動明細");
        var headers = new[] { "異動時間", "會員編號", "會員姓名", "訂單編號", "異動PV", "類型", "原因" };
        WriteHeaders(ws, headers);
        var row = 2;
        foreach (var item in transactions)
        {
            ws.Cell(row, 1).Value = item.CreatedAt;
            ws.Cell(row, 2).Value = item.Member?.MemberNo ?? string.Empty;
            ws.Cell(row, 3).Value = item.Member?.Name ?? string.Empty;
            ws.Cell(row, 4).Value = item.Order?.OrderNo ?? string.Empty;
            ws.Cell(row, 5).Value = item.Amount;
            ws.Cell(row, 6).Value = item.Type;
            ws.Cell(row, 7).Value = item.Reason ?? string.Empty;
            row++;
        }
        ws.Column(1).Style.DateFormat.Format = "yyyy/MM/dd HH:mm";
        // The second format section shows negative amounts in red with a minus sign; zero and
        // positive amounts use the first section.
        ws.Column(5).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
        AutoFormat(ws, headers.Length);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Writes rows the caller has already built into three sheets and does no database access.
    /// </summary>
    public static async Task ExportReportsAsync(string path,
        IReadOnlyCollection<MemberReportRow> memberRows,
        IReadOnlyCollection<OrderRow> orderRows,
        IReadOnlyCollection<PvSummaryReportRow> pvRows)
    {
        // Makes the caller get control back before the workbook is built, so the rest of the
        // method runs as a continuation.
        await Task.Yield();
        using var workbook = new XLWorkbook();
        var memberSheet = workbook.AddWorksheet("會員報表");
        var memberHeaders = new[] { "會員編號", "姓名", "等級", "推薦人", "安置人", "位置", "個人PV", "團隊PV", "狀態" };
        WriteHeaders(memberSheet, memberHeaders);
        var row = 2;
        foreach (var item in memberRows)
        {
            memberSheet.Cell(row, 1).Value = item.MemberNo;
            memberSheet.Cell(row, 2).Value = item.Name;
            memberSheet.Cell(row, 3).Value = item.Level;
            memberSheet.Cell(row, 4).Value = item.Sponsor;
            memberSheet.Cell(row, 5).Value = item.Placement;
            memberSheet.Cell(row, 6).Value = item.PlacementSide;
            memberSheet.Cell(row, 7).Value = item.PersonalPV;
            memberSheet.Cell(row, 8).Value = item.TeamPV;
            memberSheet.Cell(row, 9).Value = item.Status;
            row++;
        }
        memberSheet.Columns(7, 8).Style.NumberFormat.Format = "#,##0.00";
        AutoFormat(memberSheet, memberHeaders.Length);

        var orderSheet = workbook.AddWorksheet("訂單報表");
        var orderHeaders = new[] { "訂單編號", "日期", "會員編號", "會員姓名", "總金額", "總PV", "付款狀態", "訂單狀態" };
        WriteHeaders(orderSheet, orderHeaders);
        row = 2;
        foreach (var item in orderRows)
        {
            orderSheet.Cell(row, 1).Value = item.OrderNo;
            orderSheet.Cell(row, 2).Value = item.OrderDate;
            orderSheet.Cell(row, 3).Value = item.MemberNo;
            orderSheet.Cell(row, 4).Value = item.MemberName;
            orderSheet.Cell(row, 5).Value = item.TotalAmount;
            orderSheet.Cell(row, 6).Value = item.TotalPV;
            orderSheet.Cell(row, 7).Value = item.PaymentStatus;
            orderSheet.Cell(row, 8).Value = item.Status;
            row++;
        }
        orderSheet.Column(2).Style.DateFormat.Format = "yyyy/MM/dd";
        orderSheet.Columns(5, 6).Style.NumberFormat.Format = "#,##0.00";
        AutoFormat(orderSheet, orderHeaders.Length);

        var pvSheet = workbook.AddWorksheet("PV統計");
        var pvHeaders = new[] { "會員編號", "姓名", "個人PV", "推薦團隊PV", "左區人數", "右區人數", "左區PV", "右區PV" };
        WriteHeaders(pvSheet, pvHeaders);
        row = 2;
        foreach (var item in pvRows)
        {
            pvSheet.Cell(row, 1).Value = item.MemberNo;
            pvSheet.Cell(row, 2).Value = item.Name;
            pvSheet.Cell(row, 3).Value = item.PersonalPV;
            pvSheet.Cell(row, 4).Value = item.TeamPV;
            pvSheet.Cell(row, 5).Value = item.LeftCount;
            pvSheet.Cell(row, 6).Value = item.RightCount;
            pvSheet.Cell(row, 7).Value = item.LeftPV;
            pvSheet.Cell(row, 8).Value = item.RightPV;
            row++;
        }
        pvSheet.Columns(3, 4).Style.NumberFormat.Format = "#,##0.00";
        pvSheet.Columns(7, 8).Style.NumberFormat.Format = "#,##0.00";
        AutoFormat(pvSheet, pvHeaders.Length);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Marks each preview row 錯誤, 更新 or 可匯入. The checks run in order: cell-level checks, then links
    /// against existing and file numbers, then taken placement positions, then loops.
    /// </summary>
    public static async Task<ImportValidationResult> ValidateMemberImportAsync(string path)
    {
        var records = ReadMemberRecords(path, out var preview);
        // If any row fails the cell-level checks, the method returns before the database checks,
        // so the user fixes those first and sees no link errors based on bad data.
        if (preview.Any(x => x.Status == "錯誤")) return new ImportValidationResult { Rows = preview };

        await using var db = new AppDbContext();
        var existing = await db.Members.AsNoTracking().ToListAsync();
        var existingMap = existing.ToDictionary(x => x.MemberNo, StringComparer.OrdinalIgnoreCase);
        // Codes are assigned before any link check, so the file and database numbers, generated
        // ones included, form the set that referrer and placement codes are checked against.
        // Passing preview also writes each generated code into that row's Key.
        records = AssignAutoMemberNumbers(records, existingMap.Keys, preview);
        // ToDictionary cannot fail on duplicates here, because the reader already flagged repeated
        // numbers and each generated code is added to the used set.
        var recordMap = records.ToDictionary(x => x.MemberNo, StringComparer.OrdinalIgnoreCase);
        var numbers = existingMap.Keys.Concat(recordMap.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every record has a preview row with the same RowNumber, since the reader adds both in
        // the same loop step, so First always finds it.
        foreach (var record in records)
        {
            var row = preview.First(x => x.RowNumber == record.RowNumber);
            if (!string.IsNullOrWhiteSpace(record.SponsorNo) && !numbers.Contains(record.SponsorNo))
                AddError(row, $"推薦人編號 {record.SponsorNo} 不存在。");
            if (!string.IsNullOrWhiteSpace(record.PlacementNo) && !numbers.Contains(record.PlacementNo))
                AddError(row, $"安置人編號 {record.PlacementNo} 不存在。");
            // The side has already been normalized to 左區, 右區 or empty, so this flags a placement
            // parent given without a recognizable side.
            if (!string.IsNullOrWhiteSpace(record.PlacementNo) && record.PlacementSide is not ("左區" or "右區"))
                AddError(row, "填寫安置人時，安置位置必須是左區或右區。");
            if (string.Equals(record.MemberNo, record.SponsorNo, StringComparison.OrdinalIgnoreCase))
                AddError(row, "不可將自己設為推薦人。");
            if (string.Equals(record.MemberNo, record.PlacementNo, StringComparison.OrdinalIgnoreCase))
                AddError(row, "不可將自己設為安置人。");
        }

        // Maps "parentNo|side" to the member that holds that slot, first from the database members
        // that the file does not place anew and then claimed by file rows in file order.
        var occupied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in existing.Where(x => x.PlacementMemberId.HasValue && !string.IsNullOrWhiteSpace(x.PlacementSide) && !recordMap.ContainsKey(x.MemberNo)))
        {
            var parent = existing.FirstOrDefault(x => x.Id == member.PlacementMemberId!.Value)?.MemberNo;
            // A placement Id that matches no loaded member adds no entry.
            if (parent is not null) occupied[$"{parent}|{member.PlacementSide}"] = member.MemberNo;
        }
        foreach (var record in records.Where(x => !string.IsNullOrWhiteSpace(x.PlacementNo)))
        {
            var key = $"{record.PlacementNo}|{record.PlacementSide}";
            // A row that keeps its own existing slot passes, since a file member's database slot
            // is not entered above. For example, if M0003, absent from the file, already holds
            // M0001|左區, a new row placing another member at M0001 左區 gets an error naming M0003,
            // and any later file row claiming the same slot also fails against the first claimant.
            if (occupied.TryGetValue(key, out var occupant) && !string.Equals(occupant, record.MemberNo, StringComparison.OrdinalIgnoreCase))
                AddError(preview.First(x => x.RowNumber == record.RowNumber), $"安置位置已被會員 {occupant} 使用。");
            else occupied[key] = record.MemberNo;
        }

        // Builds child-to-parent number maps from the database; each lookup scans the full member
        // list for the parent Id.
        var sponsorMap = existing.ToDictionary(x => x.MemberNo, x => x.SponsorMemberId is null ? null : existing.FirstOrDefault(y => y.Id == x.SponsorMemberId)?.MemberNo, StringComparer.OrdinalIgnoreCase);
        var placementMap = existing.ToDictionary(x => x.MemberNo, x => x.PlacementMemberId is null ? null : existing.FirstOrDefault(y => y.Id == x.PlacementMemberId)?.MemberNo, StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            // File rows replace the database links for their members, including clearing a link
            // when the cell is blank, so the loop check sees the tree as it will be after import.
            sponsorMap[record.MemberNo] = NullIfWhiteSpace(record.SponsorNo);
            placementMap[record.MemberNo] = NullIfWhiteSpace(record.PlacementNo);
        }

        // Every file member is walked up both maps. A self-link found earlier also shows up here
        // as a loop, and a row whose chain reaches a loop above it is flagged too.
        foreach (var record in records)
        {
            var row = preview.First(x => x.RowNumber == record.RowNumber);
            if (HasCycle(record.MemberNo, sponsorMap)) AddError(row, "推薦關係會形成循環。");
            if (HasCycle(record.MemberNo, placementMap)) AddError(row, "安置關係會形成循環。");
            // Only rows still free of errors get a final status: 更新 for a number already in the
            // database, 可匯入 otherwise.
            if (row.Status != "錯誤") row.Status = existingMap.ContainsKey(record.MemberNo) ? "更新" : "可匯入";
        }

        return new ImportValidationResult { Rows = preview };
    }

    /// <summary>
    /// Returns the number of rows written. Every change, including the audit entry and the
    /// point-value recalculation, runs inside one database transaction that is committed only at
    /// the end.
    /// </summary>
    public static async Task<int> ImportMembersAsync(string path, SystemUser user)
    {
        var validation = await ValidateMemberImportAsync(path);
        // Validation runs again here, so this method is not allowed to write a file that has
        // errors.
        if (!validation.IsValid) throw new InvalidOperationException("匯入資料仍有錯誤，請先修正。 ");

        // The file is read again here because validation returns only preview rows, not records.
        var records = ReadMemberRecords(path, out _);
        await using var db = new AppDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync();
        // Members are loaded with tracking, so the field assignments below are saved by
        // SaveChangesAsync.
        var existing = await db.Members.ToListAsync();
        var existingMap = existing.ToDictionary(x => x.MemberNo, StringComparer.OrdinalIgnoreCase);

        // Blank codes are generated again, now against this context's members, because the codes
        // chosen during validation are not kept. No preview is passed, so no messages are added.
        records = AssignAutoMemberNumbers(records, existingMap.Keys);
        foreach (var record in records)
        {
            if (!existingMap.TryGetValue(record.MemberNo, out var member))
            {
                member = new Member { MemberNo = record.MemberNo, CreatedAt = DateTime.Now };
                db.Members.Add(member);
                existingMap[record.MemberNo] = member;
            }
            member.Name = record.Name;
            member.IdNumber = NullIfWhiteSpace(record.IdNumber);
            member.Mobile = NullIfWhiteSpace(record.Mobile);
            member.Email = NullIfWhiteSpace(record.Email);
            member.Address = NullIfWhiteSpace(record.Address);
            member.JoinDate = record.JoinDate;
            member.Level = string.IsNullOrWhiteSpace(record.Level) ? "一般會員" : record.Level;
            member.Status = record.Status == "停用" ? "停用" : "啟用";
            member.Notes = NullIfWhiteSpace(record.Notes);
            member.UpdatedAt = DateTime.Now;
        }
        // This first save gives new members their Ids, which the link pass below needs; the links
        // cannot be set in the same pass as the inserts.
        await db.SaveChangesAsync();

        foreach (var record in records)
        {
            var member = existingMap[record.MemberNo];
            // Validation has ensured that each referrer and placement number is in existingMap,
            // which now holds both existing and new members and matches keys without regard to
            // case.
            member.SponsorMemberId = string.IsNullOrWhiteSpace(record.SponsorNo) ? null : existingMap[record.SponsorNo].Id;
            member.PlacementMemberId = string.IsNullOrWhiteSpace(record.PlacementNo) ? null : existingMap[record.PlacementNo].Id;
            // Without a placement parent the side is cleared as well, so a side never stays
            // without a parent.
            member.PlacementSide = member.PlacementMemberId is null ? null : record.PlacementSide;
        }
        AuditService.Add(db, user, "Excel匯入", "匯入會員", $"共 {records.Count:N0} 筆");
        await db.SaveChangesAsync();
        // Recalculation runs on the same context after the links are saved and before commit, so
        // it works on the imported tree, and any failure leaves the transaction uncommitted.
        await OrganizationService.RecalculateAllPvAsync(db);
        await transaction.CommitAsync();
        return records.Count;
    }

    /// <summary>
    /// Product validation has no link checks. After the cell checks, it only fills in blank codes
    /// and marks each row as an update or a new product.
    /// </summary>
    public static async Task<ImportValidationResult> ValidateProductImportAsync(string path)
    {
        var records = ReadProductRecords(path, out var preview);
        if (preview.Any(x => x.Status == "錯誤")) return new ImportValidationResult { Rows = preview };
        await using var db = new AppDbContext();
        // The set of existing codes is also the used set for generation, and
        // AssignAutoProductNumbers copies it before adding to it.
        var numbers = (await db.Products.AsNoTracking().Select(x => x.ProductNo).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        records = AssignAutoProductNumbers(records, numbers, preview);
        foreach (var record in records)
            preview.First(x => x.RowNumber == record.RowNumber).Status = numbers.Contains(record.ProductNo) ? "更新" : "可匯入";
        return new ImportValidationResult { Rows = preview };
    }

    /// <summary>
    /// Upserts products by code, matched without regard to case, and saves them together with the
    /// audit entry in one SaveChangesAsync call.
    /// </summary>
    public static async Task<int> ImportProductsAsync(string path, SystemUser user)
    {
        var validation = await ValidateProductImportAsync(path);
        if (!validation.IsValid) throw new InvalidOperationException("匯入資料仍有錯誤，請先修正。 ");
        var records = ReadProductRecords(path, out _);
        await using var db = new AppDbContext();
        var existing = await db.Products.ToListAsync();
        var map = existing.ToDictionary(x => x.ProductNo, StringComparer.OrdinalIgnoreCase);
        // Codes are generated again against the products loaded here, in the same way as
        // ImportMembersAsync.
        records = AssignAutoProductNumbers(records, map.Keys);
        foreach (var record in records)
        {
            if (!map.TryGetValue(record.ProductNo, out var product))
            {
                product = new Product { ProductNo = record.ProductNo };
                db.Products.Add(product);
                map[record.ProductNo] = product;
            }
            product.Name = record.Name;
            product.Price = record.Price;
            product.PV = record.PV;
            product.StockQuantity = record.Stock;
            product.IsActive = record.IsActive;
            product.Notes = NullIfWhiteSpace(record.Notes);
        }
        AuditService.Add(db, user, "Excel匯入", "匯入商品", $"共 {records.Count:N0} 筆");
        await db.SaveChangesAsync();
        return records.Count;
    }

    /// <summary>
    /// Reads worksheet 1 into records and matching preview rows. A missing 姓名 header throws instead
    /// of producing row errors, while every other missing column simply reads as empty.
    /// </summary>
    private static List<MemberImportRecord> ReadMemberRecords(string path, out List<ImportPreviewRow> preview)
    {
        preview = [];
        using var workbook = new XLWorkbook(path);
        var ws = workbook.Worksheet(1);
        var headers = ReadHeaderMap(ws);
        foreach (var required in new[] { "姓名" })
            if (!headers.ContainsKey(required)) throw new InvalidDataException($"Excel 缺少必要欄位：{required}");
        var records = new List<MemberImportRecord>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no used rows, last falls back to 1 and the loop does not run, which gives empty
        // lists.
        var last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= last; row++)
        {
            var no = GetCell(ws, row, headers, "會員編號");
            var name = GetCell(ws, row, headers, "姓名");
            // A row with both the number and the name blank counts as empty and is skipped, even
            // if other cells hold data.
            if (string.IsNullOrWhiteSpace(no) && string.IsNullOrWhiteSpace(name)) continue;
            // The key stays a placeholder until AssignAutoMemberNumbers replaces it with the
            // generated code.
            var previewRow = new ImportPreviewRow { RowNumber = row, Key = string.IsNullOrWhiteSpace(no) ? "（自動編號）" : no, Name = name, Status = "可匯入" };
            preview.Add(previewRow);
            if (string.IsNullOrWhiteSpace(name)) AddError(previewRow, "姓名為必填。");
            // HashSet.Add returns false on a repeat, so the second and later rows with the same
            // number are flagged and the first is not; "m0001" and "M0001" count as the same
            // number.
            if (!string.IsNullOrWhiteSpace(no) && !keys.Add(no)) AddError(previewRow, "Excel 內會員編號重複。");
            var joinText = GetCell(ws, row, headers, "加入日期");
            var join = DateTime.Today;
            // A blank date defaults to today. A date that cannot be parsed leaves join at
            // DateTime.MinValue, but that row is marked as an error anyway.
            if (!string.IsNullOrWhiteSpace(joinText) && !TryParseDate(joinText, out join)) AddError(previewRow, "加入日期格式錯誤。");
            var side = NormalizeSide(GetCell(ws, row, headers, "安置位置"));
            // The raw cell is read again so that a blank side is allowed while text that is filled
            // in but not recognized is rejected.
            if (!string.IsNullOrWhiteSpace(GetCell(ws, row, headers, "安置位置")) && string.IsNullOrWhiteSpace(side)) AddError(previewRow, "安置位置只可填左區或右區。");
            // Only the number and name are trimmed again here; GetCell has already trimmed every
            // value, and the status is reduced to 啟用 or 停用.
            records.Add(new MemberImportRecord(row, no.Trim(), name.Trim(), GetCell(ws, row, headers, "身分證字號"), GetCell(ws, row, headers, "手機"), GetCell(ws, row, headers, "Email"), GetCell(ws, row, headers, "地址"), join, GetCell(ws, row, headers, "會員等級"), GetCell(ws, row, headers, "推薦人編號"), GetCell(ws, row, headers, "安置人編號"), side, NormalizeStatus(GetCell(ws, row, headers, "狀態")), GetCell(ws, row, headers, "備註")));
        }
        return records;
    }

    /// <summary>
    /// Works the same way as ReadMemberRecords, with the product name as the required header and
    /// numeric cells parsed into the record.
    /// </summary>
    private static List<ProductImportRecord> ReadProductRecords(string path, out List<ImportPreviewRow> preview)
    {
        preview = [];
        using var workbook = new XLWorkbook(path);
        var ws = workbook.Worksheet(1);
        var headers = ReadHeaderMap(ws);
        foreach (var required in new[] { "商品名稱" })
            if (!headers.ContainsKey(required)) throw new InvalidDataException($"Excel 缺少必要欄位：{required}");
        var records = new List<ProductImportRecord>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= last; row++)
        {
            var no = GetCell(ws, row, headers, "商品編號");
            var name = GetCell(ws, row, headers, "商品名稱");
            // As with members, a row is skipped only when both the code and the name are blank.
            if (string.IsNullOrWhiteSpace(no) && string.IsNullOrWhiteSpace(name)) continue;
            var previewRow = new ImportPreviewRow { RowNumber = row, Key = string.IsNullOrWhiteSpace(no) ? "（自動編號）" : no, Name = name, Status = "可匯入" };
            preview.Add(previewRow);
            if (string.IsNullOrWhiteSpace(name)) AddError(previewRow, "商品名稱為必填。");
            if (!string.IsNullOrWhiteSpace(no) && !keys.Add(no)) AddError(previewRow, "Excel 內商品編號重複。");
            // A failed price, point-value or stock parse adds an error to the row and stores 0, so
            // reading goes on and every problem is reported together.
            var price = ParseDecimal(GetCell(ws, row, headers, "售價"), previewRow, "售價");
            var pv = ParseDecimal(GetCell(ws, row, headers, "商品PV"), previewRow, "商品PV");
            var stock = ParseInt(GetCell(ws, row, headers, "庫存數量"), previewRow, "庫存數量");
            records.Add(new ProductImportRecord(row, no.Trim(), name.Trim(), price, pv, stock, ParseActive(GetCell(ws, row, headers, "啟用狀態")), GetCell(ws, row, headers, "備註")));
        }
        return records;
    }

    /// <summary>
    /// 會員編號留白時，於現有編號與匯入檔內編號之外自動遞補下一號。
    /// </summary>
    private static List<MemberImportRecord> AssignAutoMemberNumbers(
        IReadOnlyList<MemberImportRecord> records,
        IEnumerable<string> existingNumbers,
        IReadOnlyCollection<ImportPreviewRow>? preview = null)
    {
        // The used set holds existing numbers and every number typed anywhere in the file, so a
        // generated code never matches a number that appears on a later row.
        var used = existingNumbers
            .Concat(records.Where(x => !string.IsNullOrWhiteSpace(x.MemberNo)).Select(x => x.MemberNo))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The preview is optional: validation passes it so that messages are shown, and import
        // leaves it out.
        var map = preview?.ToDictionary(x => x.RowNumber);
        var result = new List<MemberImportRecord>(records.Count);
        foreach (var record in records)
        {
            var current = record;
            if (string.IsNullOrWhiteSpace(current.MemberNo))
            {
                var generated = NumberGeneratorService.GenerateNextCode("M", 4, used);
                // Each generated code is added to the used set right away, so two blank rows never
                // get the same code.
                used.Add(generated);
                current = current with { MemberNo = generated };
                // The record is replaced with a copy carrying the new number, because the
                // positional record is immutable.
                if (map is not null && map.TryGetValue(current.RowNumber, out var preRow))
                {
                    preRow.Key = generated;
                    preRow.Message = AppendMessage(preRow.Message, $"編號留白，將自動使用 {generated}。");
                }
            }
            result.Add(current);
        }
        return result;
    }

    /// <summary>
    /// 商品編號留白時，於現有編號與匯入檔內編號之外自動遞補下一號。
    /// </summary>
    private static List<ProductImportRecord> AssignAutoProductNumbers(
        IReadOnlyList<ProductImportRecord> records,
        IEnumerable<string> existingNumbers,
        IReadOnlyCollection<ImportPreviewRow>? preview = null)
    {
        // Follows the same rules as AssignAutoMemberNumbers, with the P prefix and product codes.
        var used = existingNumbers
            .Concat(records.Where(x => !string.IsNullOrWhiteSpace(x.ProductNo)).Select(x => x.ProductNo))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var map = preview?.ToDictionary(x => x.RowNumber);
        var result = new List<ProductImportRecord>(records.Count);
        foreach (var record in records)
        {
            var current = record;
            if (string.IsNullOrWhiteSpace(current.ProductNo))
            {
                var generated = NumberGeneratorService.GenerateNextCode("P", 4, used);
                used.Add(generated);
                current = current with { ProductNo = generated };
                if (map is not null && map.TryGetValue(current.RowNumber, out var preRow))
                {
                    preRow.Key = generated;
                    preRow.Message = AppendMessage(preRow.Message, $"編號留白，將自動使用 {generated}。");
                }
            }
            result.Add(current);
        }
        return result;
    }

    /// <summary>
    /// Joins messages with a single space, so a row can show an auto-number note and errors
    /// together.
    /// </summary>
    private static string AppendMessage(string current, string message)
        => string.IsNullOrWhiteSpace(current) ? message : $"{current} {message}";

    /// <summary>
    /// Maps trimmed header text to its column number, without regard to case. Blank header cells
    /// are skipped, and if a header appears twice the later column wins.
    /// </summary>
    private static Dictionary<string, int> ReadHeaderMap(IXLWorksheet ws)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var last = ws.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
        for (var col = 1; col <= last; col++)
        {
            var value = ws.Cell(1, col).GetString().Trim();
            if (!string.IsNullOrWhiteSpace(value)) map[value] = col;
        }
        return map;
    }

    /// <summary>
    /// Returns the cell as Excel displays it, trimmed, or empty when the header is missing. Dates
    /// and numbers therefore arrive as formatted text, which is why the parsers try more than one
    /// culture.
    /// </summary>
    private static string GetCell(IXLWorksheet ws, int row, IReadOnlyDictionary<string, int> headers, string header)
        => headers.TryGetValue(header, out var col) ? ws.Cell(row, col).GetFormattedString().Trim() : string.Empty;

    /// <summary>
    /// Styles row 1 and freezes it. It also puts an auto filter over exactly the header columns, so
    /// callers must pass the full header list for the filter to cover every data column.
    /// </summary>
    private static void WriteHeaders(IXLWorksheet ws, IReadOnlyList<string> headers)
    {
        for (var i = 0; i < headers.Count; i++) ws.Cell(1, i + 1).Value = headers[i];
        var range = ws.Range(1, 1, 1, headers.Count);
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#1769AA");
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.SheetView.FreezeRows(1);
        range.SetAutoFilter();
    }

    private static void AutoFormat(IXLWorksheet ws, int columnCount)
    {
        // Column widths follow the content but stay between 8 and 40 characters, so long notes do
        // not make columns very wide.
        ws.Columns(1, columnCount).AdjustToContents(8, 40);
        ws.Rows().Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(1).Height = 24;
    }

    private static void AddInstructionSheet(XLWorkbook workbook, string title, IReadOnlyList<string> lines)
    {
        var ws = workbook.AddWorksheet(title);
        ws.Cell(1, 1).Value = title;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 16;
        // Instructions start at row 3, leaving row 2 blank under the title, and are numbered from
        // 1.
        for (var i = 0; i < lines.Count; i++) ws.Cell(i + 3, 1).Value = $"{i + 1}. {lines[i]}";
        ws.Column(1).Width = 100;
        ws.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Tries the current culture first and falls back to invariant parsing, so yyyy/MM/dd text and
    /// locale-formatted dates are both accepted.
    /// </summary>
    private static bool TryParseDate(string text, out DateTime value)
        => DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
           || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>
    /// A blank cell gives 0 with no error. Parsing tries the current culture, then invariant, so
    /// "1,000" reads as 1000.
    /// </summary>
    private static decimal ParseDecimal(string text, ImportPreviewRow row, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // The negation and && group before ||, so the row fails when both parses fail or when the
        // parsed value is below 0, for example "-5".
        if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var value)
            && !decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) || value < 0)
        {
            AddError(row, $"{field}必須是大於或等於 0 的數字。");
            return 0;
        }
        return value;
    }

    /// <summary>
    /// NumberStyles.Integer allows a sign and surrounding spaces but no group separators or
    /// decimals, so "1,000" and "10.0" are errors and a blank cell is 0.
    /// </summary>
    private static int ParseInt(string text, ImportPreviewRow row, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) || value < 0)
        {
            AddError(row, $"{field}必須是大於或等於 0 的整數。");
            return 0;
        }
        return value;
    }

    /// <summary>
    /// A blank cell counts as active. Text is upper-cased first, so "yes" and "true" match, and any
    /// other text, such as 停用 or 否, gives inactive.
    /// </summary>
    private static bool ParseActive(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        return text.Trim().ToUpperInvariant() is "啟用" or "是" or "TRUE" or "1" or "Y" or "YES";
    }

    /// <summary>
    /// Anything other than exactly 停用, blank included, becomes 啟用.
    /// </summary>
    private static string NormalizeStatus(string text) => text.Trim() == "停用" ? "停用" : "啟用";
    private static string NormalizeSide(string text)
    {
        // All spaces are removed before the match, so " 左 區 " becomes 左區. The match is exact, so
        // only the upper-case English forms listed are recognized, and any other text returns
        // empty.
        text = text.Trim().Replace(" ", string.Empty);
        return text switch
        {
            "左區" or "LEFT" or "L" or "左" => "左區",
            "右區" or "RIGHT" or "R" or "右" => "右區",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Walks child-to-parent links from start until it reaches a member with no parent or one not
    /// in the map. It reports a loop if the walk returns to start or visits any member twice.
    /// </summary>
    private static bool HasCycle(string start, IReadOnlyDictionary<string, string?> map)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cur = start;
        while (map.TryGetValue(cur, out var parent) && !string.IsNullOrWhiteSpace(parent))
        {
            // Catches a loop above start that does not pass through it: for A→B→C→B, B is seen a
            // second time and the method returns true.
            if (!seen.Add(cur)) return true;
            // Catches a loop back to start: for A→B→A, the walk stops at B when the parent is A.
            if (string.Equals(parent, start, StringComparison.OrdinalIgnoreCase)) return true;
            cur = parent;
        }
        return false;
    }

    private static void AddError(ImportPreviewRow row, string message)
    {
        row.Status = "錯誤";
        // Once a row is set to 錯誤 it stays that way. Later status assignments in validation skip
        // rows already marked 錯誤, and messages build up separated by spaces.
        row.Message = string.IsNullOrWhiteSpace(row.Message) ? message.Trim() : $"{row.Message} {message.Trim()}";
    }

    /// <summary>
    /// Turns blank optional text into null, so blank cells clear the stored value instead of saving
    /// an empty string.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// One parsed member row. RowNumber links it back to its preview row, and the referrer and
    /// placement fields hold member numbers, not Ids.
    /// </summary>
    private sealed record MemberImportRecord(int RowNumber, string MemberNo, string Name, string IdNumber,
        string Mobile, string Email, string Address, DateTime JoinDate, string Level, string SponsorNo,
        string PlacementNo, string PlacementSide, string Status, string Notes);

    /// <summary>
    /// One parsed product row; invalid numbers have already been replaced with 0 and flagged on the
    /// preview row.
    /// </summary>
    private sealed record ProductImportRecord(int RowNumber, string ProductNo, string Name, decimal Price,
        decimal PV, int Stock, bool IsActive, string Notes);
}
