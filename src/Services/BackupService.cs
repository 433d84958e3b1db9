/*
 * Copies the live SQLite database with SQLite's online backup, so a backup is consistent even
 * while the program has the database open. A backup without a target goes to the backup folder
 * under a timestamped name that carries its reason (BeforeImport, BeforeCleanup, Manual, Auto).
 * Restoring copies a backup over the live database the same way.
 */
using System.IO;
using MemberOrganizationSystem.Data;
using Microsoft.Data.Sqlite;

namespace MemberOrganizationSystem.Services;

public static class BackupService
{
    public static async Task<string> CreateBackupAsync(string? targetPath = null, bool createdManually = false, string? reason = null)
    {
        reason ??= createdManually ? "Manual" : "Auto";
        var path = targetPath ?? Path.Combine(AppDbContext.BackupFolder, $"MemberOrganization_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{reason}.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (File.Exists(path)) File.Delete(path);
        await CopyDatabaseAsync(AppDbContext.DatabasePath, path);
        return path;
    }

    /// <summary>
    /// Puts the backup at path in place of the live database. The file must be an SQLite database
    /// that holds the program's tables, or nothing is changed.
    /// </summary>
    public static async Task RestoreAsync(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("找不到備份檔案。", path);
        await using (var source = Open(path, SqliteOpenMode.ReadOnly))
        {
            await source.OpenAsync();
            await using var command = source.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'Members'";
            if (Convert.ToInt64(await command.ExecuteScalarAsync()) == 0)
                throw new InvalidDataException("選擇的檔案不是本系統的資料庫備份。");
        }
        await CopyDatabaseAsync(path, AppDbContext.DatabasePath);
    }

    private static async Task CopyDatabaseAsync(string sourcePath, string targetPath)
    {
        await using (var source = Open(sourcePath, SqliteOpenMode.ReadOnly))
        await using (var target = Open(targetPath, SqliteOpenMode.ReadWriteCreate))
        {
            await source.OpenAsync();
            await target.OpenAsync();
            source.BackupDatabase(target);
        }
        // Pooled connections would keep the files open; clearing them lets the copy be moved or
        // deleted and makes the next context read the new content.
        SqliteConnection.ClearAllPools();
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
        => new(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
}
