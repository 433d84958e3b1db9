/*
 * Base of the service tests: each test gets a new data folder in the temporary folder, with the
 * database created and seeded as the start does it, and a few helpers that add rows directly. The
 * data folder is one static setting, so the tests run one at a time.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemberOrganizationSystem.Tests;

public abstract class DatabaseTest : IAsyncLifetime
{
    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "MemberOrganizationTests", Guid.NewGuid().ToString("N"));
    protected SystemUser Admin { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        AppDbContext.DataFolder = Folder;
        await AppDbContext.InitializeAsync();
        Admin = await FindUserAsync("admin");
    }

    public Task DisposeAsync()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
        return Task.CompletedTask;
    }

    protected static async Task<SystemUser> FindUserAsync(string username)
    {
        await using var db = new AppDbContext();
        return await db.SystemUsers.SingleAsync(x => x.Username == username);
    }

    protected static async Task<Member> AddMemberAsync(string memberNo, Member? sponsor = null, Member? placement = null, string? side = null)
    {
        await using var db = new AppDbContext();
        var member = new Member
        {
            MemberNo = memberNo,
            Name = "會員" + memberNo,
            SponsorMemberId = sponsor?.Id,
            PlacementMemberId = placement?.Id,
            PlacementSide = side
        };
        db.Members.Add(member);
        await db.SaveChangesAsync();
        return member;
    }

    protected static async Task<Product> AddProductAsync(string productNo, decimal price, decimal pv, int stock)
    {
        await using var db = new AppDbContext();
        var product = new Product { ProductNo = productNo, Name = "商品" + productNo, Price = price, PV = pv, StockQuantity = stock };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product;
    }

    protected static async Task<Member> GetMemberAsync(int id)
    {
        await using var db = new AppDbContext();
        return await db.Members.SingleAsync(x => x.Id == id);
    }

    protected static async Task<int> GetStockAsync(int productId)
    {
        await using var db = new AppDbContext();
        return (await db.Products.SingleAsync(x => x.Id == productId)).StockQuantity;
    }
}
