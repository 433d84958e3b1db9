/*
 * Makes the next code of a kind: the prefix followed by the number after the highest one already
 * used with that prefix, padded to the given digits (M0001, P0002, SO20261218003). Codes of another
 * prefix, or whose rest is not a number, are passed over.
 */
using System.Globalization;
using MemberOrganizationSystem.Data;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Services;

public static class NumberGeneratorService
{
    public static string GenerateNextCode(string prefix, int digits, IEnumerable<string> used)
    {
        var highest = 0L;
        foreach (var code in used)
        {
            if (!code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = code[prefix.Length..];
            if (rest.Length > 0 && rest.All(char.IsAsciiDigit)
                && long.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                && number > highest)
                highest = number;
        }
        return prefix + (highest + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }

    public static async Task<string> GenerateMemberNoAsync(AppDbContext db)
        => GenerateNextCode("M", 4, await db.Members.Select(x => x.MemberNo).Where(x => x.StartsWith("M")).ToListAsync());

    public static async Task<string> GenerateProductNoAsync(AppDbContext db)
        => GenerateNextCode("P", 4, await db.Products.Select(x => x.ProductNo).Where(x => x.StartsWith("P")).ToListAsync());

    public static async Task<string> GenerateOrderNoAsync(AppDbContext db, DateTime date)
    {
        var prefix = "SO" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return GenerateNextCode(prefix, 3, await db.Orders.Select(x => x.OrderNo).Where(x => x.StartsWith(prefix)).ToListAsync());
    }
}
