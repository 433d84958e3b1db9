/*
 * The Excel page's jobs: templates, validation and import of members and products, and every
 * export read back with ClosedXML.
 */
using ClosedXML.Excel;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace MemberOrganizationSystem.Tests;

public class ExcelServiceTests : DatabaseTest
{
    /// <summary>
    /// The five member import headers in the column order WriteSheet writes them.
    /// </summary>
    private static readonly string[] MemberColumns = ["會員編號", "姓名", "推薦人編號", "安置人編號", "安置位置"];

    /// <summary>
    /// Builds a one-sheet workbook in the test folder: headers in row 1 and each string array as a
    /// row from row 2, every cell written as text, so numeric columns reach the validator as
    /// strings such as "abc" or "1.5".
    /// </summary>
    private string WriteSheet(string name, string[] headers, params string[][] rows)
    {
        var path = Path.Combine(Folder, name);
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("匯入");
        for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
        workbook.SaveAs(path);
        return path;
    }

    /// <summary>
    /// ToDictionary throws on a repeated key, so this helper only suits results whose row keys
    /// differ.
    /// </summary>
    private static Dictionary<string, ImportPreviewRow> ByKey(ImportValidationResult result) => result.Rows.ToDictionary(x => x.Key);

    [Fact]
    public async Task Member_template_validates_and_imports_with_numbers_links_and_recalculated_PV()
    {
        // M0001 gets a 40 PV ledger entry, but the direct add never updates its stored PV fields,
        // so the import has to recalculate them from the ledger.
        var existing = await AddMemberAsync("M0001");
        await using (var db = new AppDbContext())
        {
            db.PvTransactions.Add(new PvTransaction { MemberId = existing.Id, Amount = 40, Type = "人工調整" });
            await db.SaveChangesAsync();
        }
        var path = Path.Combine(Folder, "會員匯入範本.xlsx");
        // The template's own sample rows are the import data for this test.
        ExcelService.CreateMemberTemplate(path);

        var validation = await ExcelService.ValidateMemberImportAsync(path);
        Assert.True(validation.IsValid);
        // M0001 already exists, so its row is an update; the other sample row is given the next
        // free number after M0001.
        Assert.Equal([("M0001", "更新"), ("M0002", "可匯入")], validation.Rows.Select(x => (x.Key, x.Status)));
        Assert.Contains("自動使用 M0002", validation.Rows[1].Message);

        Assert.Equal(2, await ExcelService.ImportMembersAsync(path, Admin));

        await using var check = new AppDbContext();
        var members = await check.Members.OrderBy(x => x.MemberNo).ToListAsync();
        Assert.Equal(["M0001", "M0002"], members.Select(x => x.MemberNo));
        // The update overwrites the existing member's name with the one from the template.
        Assert.Equal("王小明", members[0].Name);
        // The new member hangs under M0001 as both sponsor and placement, on the left side.
        Assert.Equal((existing.Id, existing.Id, "左區"), (members[1].SponsorMemberId!.Value, members[1].PlacementMemberId!.Value, members[1].PlacementSide));
        // Both PV figures come out as 40 from the ledger entry, not from anything in the file.
        Assert.Equal((40m, 40m), (members[0].PersonalPV, members[0].TeamPV));
        Assert.True(await check.AuditLogs.AnyAsync(x => x.Action == "匯入會員"));
    }

    [Fact]
    public async Task Member_validation_flags_broken_links_and_an_import_with_errors_is_refused()
    {
        // M0002 names an unknown sponsor, M0004 asks for the left slot under M0001 that M0003
        // claimed earlier in the file, M0005 has a placement with a blank side, and M0006 and
        // M0007 sponsor each other.
        var links = WriteSheet("links.xlsx", MemberColumns,
            ["M0001", "甲", "", "", ""],
            ["M0002", "乙", "M0099", "", ""],
            ["M0003", "丙", "M0001", "M0001", "左區"],
            ["M0004", "丁", "M0001", "M0001", "左"],
            ["M0005", "戊", "M0001", "M0001", ""],
            ["M0006", "己", "M0007", "", ""],
            ["M0007", "庚", "M0006", "", ""]);

        var rows = ByKey(await ExcelService.ValidateMemberImportAsync(links));
        Assert.Equal("可匯入", rows["M0001"].Status);
        // M0003 is valid because it claims the slot first; the later M0004 gets the conflict.
        Assert.Equal("可匯入", rows["M0003"].Status);
        Assert.Contains("推薦人編號 M0099 不存在", rows["M0002"].Message);
        Assert.Contains("安置位置已被會員 M0003 使用", rows["M0004"].Message);
        Assert.Contains("安置位置必須是左區或右區", rows["M0005"].Message);
        // A sponsor cycle is reported on both members in it.
        Assert.Contains("推薦關係會形成循環", rows["M0006"].Message);
        Assert.Contains("推薦關係會形成循環", rows["M0007"].Message);

        // Member numbers compare without case, so m0001 repeats M0001: the first row stays valid
        // and only the second is the error.
        var repeated = WriteSheet("repeated.xlsx", MemberColumns, ["M0001", "甲", "", "", ""], ["m0001", "乙", "", "", ""]);
        var result = await ExcelService.ValidateMemberImportAsync(repeated);
        Assert.Equal((1, 1), (result.ValidCount, result.ErrorCount));
        Assert.Equal("Excel 內會員編號重複。", result.Rows[1].Message);

        // The import validates again and refuses the whole file while any row has an error, so not
        // even the valid M0001 is written.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ExcelService.ImportMembersAsync(links, Admin));
        Assert.Contains("匯入資料仍有錯誤", error.Message);
        await using (var db = new AppDbContext())
            Assert.Equal(0, await db.Members.CountAsync());

        // Slots held in the database free up when the file places their members elsewhere.
        var parent = await AddMemberAsync("M0001");
        await AddMemberAsync("M0002", parent, parent, "左區");
        await AddMemberAsync("M0003", parent, parent, "右區");
        // M0002 moves from M0001's left to its right, which M0003 frees by moving under M0002, so
        // M0001's left slot is free for M0004.
        var moved = WriteSheet("moved.xlsx", MemberColumns,
            ["M0002", "乙", "M0001", "M0001", "右區"],
            ["M0003", "丙", "M0001", "M0002", "左區"],
            ["M0004", "丁", "M0001", "M0001", "左區"]);
        Assert.True((await ExcelService.ValidateMemberImportAsync(moved)).IsValid);
        var taken = WriteSheet("taken.xlsx", MemberColumns, ["M0005", "戊", "", "M0001", "左區"]);
        // With no move in the file, the database member holding the slot still blocks it.
        Assert.Contains("安置位置已被會員 M0002 使用", (await ExcelService.ValidateMemberImportAsync(taken)).Rows[0].Message);
    }

    [Fact]
    public async Task Product_template_imports_as_an_upsert_and_bad_numbers_are_flagged()
    {
        await AddProductAsync("P0001", 1, 1, 1);
        var path = Path.Combine(Folder, "商品匯入範本.xlsx");
        ExcelService.CreateProductTemplate(path);
        // Row 3 of the template is changed to existing P0001 with a new name, price 250 and, in
        // column 6, the text the import reads as inactive.
        using (var workbook = new XLWorkbook(path))
        {
            var ws = workbook.Worksheet(1);
            ws.Cell(3, 1).Value = "P0001";
            ws.Cell(3, 2).Value = "改名商品";
            ws.Cell(3, 3).Value = 250;
            ws.Cell(3, 6).Value = "停用";
            workbook.Save();
        }

        var validation = await ExcelService.ValidateProductImportAsync(path);
        // Rows follow file order: the template's sample row comes in as new P0002, then the edited
        // P0001 as an update.
        Assert.Equal([("P0002", "可匯入"), ("P0001", "更新")], validation.Rows.Select(x => (x.Key, x.Status)));
        Assert.Equal(2, await ExcelService.ImportProductsAsync(path, Admin));

        await using (var db = new AppDbContext())
        {
            var products = await db.Products.OrderBy(x => x.ProductNo).ToListAsync();
            // The update takes name, price and the inactive state from row 3.
            Assert.Equal(("P0001", "改名商品", 250m, false), (products[0].ProductNo, products[0].Name, products[0].Price, products[0].IsActive));
            Assert.Equal(("P0002", "範例商品", 1000m, 100m, 10, true), (products[1].ProductNo, products[1].Name, products[1].Price, products[1].PV, products[1].StockQuantity, products[1].IsActive));
        }

        // Every cell is text: "abc" is not a number, "-5" is below zero and "1.5" is not whole;
        // the all-blank row is skipped and P0010 has no name.
        var bad = WriteSheet("bad.xlsx", ["商品編號", "商品名稱", "售價", "商品PV", "庫存數量"],
            ["P0009", "壞資料", "abc", "-5", "1.5"], ["", "", "", "", ""], ["P0010", "", "1", "1", "1"]);
        var result = await ExcelService.ValidateProductImportAsync(bad);
        Assert.Equal(2, result.ErrorCount);
        // All errors of a row are joined in column order into one message.
        Assert.Equal("售價必須是大於或等於 0 的數字。 商品PV必須是大於或等於 0 的數字。 庫存數量必須是大於或等於 0 的整數。", result.Rows[0].Message);
        Assert.Equal("商品名稱為必填。", result.Rows[1].Message);
    }

    [Fact]
    public async Task Exports_write_every_row_within_their_date_range()
    {
        var sponsor = await AddMemberAsync("M0001");
        var member = await AddMemberAsync("M0002", sponsor, sponsor, "右區");
        var product = await AddProductAsync("P0001", 100, 10, 50);
        var line = new List<OrderLineEdit> { new() { ProductId = product.Id, Quantity = 2, UnitPrice = 100, UnitPV = 10 } };
        await OrderService.SaveOrderAsync(null, "", member.Id, new DateTime(2026, 11, 1), "", "成立", "", line, Admin);
        await OrderService.SaveOrderAsync(null, "", member.Id, new DateTime(2026, 12, 18), "", "成立", "", line, Admin);
        await using (var db = new AppDbContext())
        {
            // The first ledger entry, from the November order, is back-dated to 1 November so the
            // PV date filter has something to exclude.
            var november = await db.PvTransactions.OrderBy(x => x.Id).FirstAsync();
            november.CreatedAt = new DateTime(2026, 11, 1, 9, 0, 0);
            await db.SaveChangesAsync();
        }
        var december = new DateTime(2026, 12, 1);
        var path = (string name) => Path.Combine(Folder, name);

        await ExcelService.ExportMembersAsync(path("members.xlsx"));
        await ExcelService.ExportProductsAsync(path("products.xlsx"));
        // Orders from 1 to 18 December; the order dated on the end date is included.
        await ExcelService.ExportOrdersAsync(path("orders.xlsx"), december, new DateTime(2026, 12, 18));
        // A null end leaves the PV range open at the top.
        await ExcelService.ExportPvAsync(path("pv.xlsx"), december, null);
        await ExcelService.ExportReportsAsync(path("report.xlsx"),
            [new MemberReportRow { MemberNo = "M0002", TeamPV = 40 }],
            [new OrderRow { OrderNo = "SO1", TotalAmount = 200 }],
            [new PvSummaryReportRow { MemberNo = "M0001", RightCount = 1, RightPV = 40 }]);

        using (var members = new XLWorkbook(path("members.xlsx")))
        {
            var ws = members.Worksheet("會員名冊");
            Assert.Equal(["M0002", "M0001", "M0001", "右區"], new[] { 1, 9, 10, 11 }.Select(c => ws.Cell(3, c).GetString()));
            // 40 is the PV of M0002's two orders, 20 each.
            Assert.Equal(40m, ws.Cell(3, 14).GetValue<decimal>());
        }
        var roster = await ExcelService.ValidateMemberImportAsync(path("members.xlsx"));
        // The exported roster reads back as a valid import file in which both members are updates.
        Assert.Equal(["更新", "更新"], roster.Rows.Select(x => x.Status));
        using (var products = new XLWorkbook(path("products.xlsx")))
            Assert.Equal(("P0001", 46, "啟用"), (products.Worksheet(1).Cell(2, 1).GetString(), products.Worksheet(1).Cell(2, 5).GetValue<int>(), products.Worksheet(1).Cell(2, 6).GetString()));
        using (var orders = new XLWorkbook(path("orders.xlsx")))
        {
            // Only the December order is listed; the November one falls before the range.
            Assert.Equal(["SO20261218001"], orders.Worksheet("訂單總表").RowsUsed().Skip(1).Select(r => r.Cell(1).GetString()));
            var detail = orders.Worksheet("訂單明細").Row(2);
            // Line PV 20 is quantity 2 times unit PV 10.
            Assert.Equal(("P0001", 2, 20m), (detail.Cell(4).GetString(), detail.Cell(6).GetValue<int>(), detail.Cell(10).GetValue<decimal>()));
        }
        using (var pv = new XLWorkbook(path("pv.xlsx")))
        {
            var rows = pv.Worksheet("PV異動明細").RowsUsed().Skip(1).ToList();
            // One PV row remains, since the back-dated November entry falls before 1 December.
            Assert.Equal(("M0002", "SO20261218001", 20m), (Assert.Single(rows).Cell(2).GetString(), rows[0].Cell(4).GetString(), rows[0].Cell(5).GetValue<decimal>()));
        }
        using var report = new XLWorkbook(path("report.xlsx"));
        // The report workbook writes the given rows as they are, one sheet per list in argument
        // order.
        Assert.Equal(["會員報表", "訂單報表", "PV統計"], report.Worksheets.Select(x => x.Name));
        Assert.Equal(40m, report.Worksheet("會員報表").Cell(2, 8).GetValue<decimal>());
        Assert.Equal(200m, report.Worksheet("訂單報表").Cell(2, 5).GetValue<decimal>());
        Assert.Equal((1, 40m), (report.Worksheet("PV統計").Cell(2, 6).GetValue<int>(), report.Worksheet("PV統計").Cell(2, 8).GetValue<decimal>()));
    }
}
