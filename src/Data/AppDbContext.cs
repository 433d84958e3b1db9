/*
 * The program's SQLite database through EF Core. Every caller opens its own short-lived context
 * with new AppDbContext(). The database, its backups and the licence file live under DataFolder,
 * in the user's local application data; tests point DataFolder at a temporary folder.
 * InitializeAsync creates the folder and the database and seeds the two first accounts; the start
 * calls it before anything else.
 */
using System.IO;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Data;

public class AppDbContext : DbContext
{
    public static string DataFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemberOrganizationSystem");

    public static string DatabasePath => Path.Combine(DataFolder, "MemberOrganization.db");
    public static string BackupFolder => Path.Combine(DataFolder, "Backups");

    public DbSet<Member> Members => Set<Member>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<PvTransaction> PvTransactions => Set<PvTransaction>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<SystemUser> SystemUsers => Set<SystemUser>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.UseSqlite($"Data Source={DatabasePath}");

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Member>().HasIndex(x => x.MemberNo).IsUnique();
        modelBuilder.Entity<Member>().HasOne(x => x.SponsorMember).WithMany()
            .HasForeignKey(x => x.SponsorMemberId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Member>().HasOne(x => x.PlacementMember).WithMany()
            .HasForeignKey(x => x.PlacementMemberId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<Product>().HasIndex(x => x.ProductNo).IsUnique();
        modelBuilder.Entity<Order>().HasIndex(x => x.OrderNo).IsUnique();
        modelBuilder.Entity<OrderItem>().HasOne(x => x.Product).WithMany()
            .HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<SystemUser>().HasIndex(x => x.Username).IsUnique();
    }

    /// <summary>
    /// Creates the data folder and the database when they are missing, and seeds the Admin and the
    /// Engineer account when there is no account at all.
    /// </summary>
    public static async Task InitializeAsync()
    {
        Directory.CreateDirectory(DataFolder);
        await using var db = new AppDbContext();
        await db.Database.EnsureCreatedAsync();
        if (await db.SystemUsers.AnyAsync()) return;
        db.SystemUsers.AddRange(
            new SystemUser { Username = "admin", DisplayName = "系統管理員", PasswordHash = AuthService.HashPassword("admin123"), Role = UserRoles.Admin },
            new SystemUser { Username = "engineer", DisplayName = "TALRAREL 工程帳號", PasswordHash = AuthService.HashPassword("engineer123"), Role = UserRoles.Engineer });
        await db.SaveChangesAsync();
    }
}
