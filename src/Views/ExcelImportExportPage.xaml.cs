/*
 * Drives the Excel page in three parts. The template buttons write blank workbooks. A choose
 * button validates the selected file into the preview grid, and only a validated file can be
 * committed. The chosen path and type wait in _pendingPath and _pendingType between validation and
 * commit, so commit imports the file that was last validated. Commit takes a backup before
 * importing. All exports share one save-dialog helper that writes an audit entry for each finished
 * export.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Helpers;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.Win32;

namespace MemberOrganizationSystem.Views;

public partial class ExcelImportExportPage : UserControl
{
    private readonly SystemUser _currentUser;
    /// <summary>
    /// Bound once as the grid's ItemsSource in the constructor, so later code clears and refills it
    /// rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<ImportPreviewRow> _previewRows = [];
    /// <summary>
    /// Set only once the open dialog returns a file, and cleared after a successful commit; commit
    /// does nothing while either pending value is null or blank.
    /// </summary>
    private string? _pendingPath;
    private string? _pendingType;

    public ExcelImportExportPage(SystemUser currentUser)
    {
        InitializeComponent();
        _currentUser = currentUser;
        PreviewDataGrid.ItemsSource = _previewRows;
    }

    private void MemberTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx", FileName = "會員匯入範本.xlsx" };
        if (dialog.ShowDialog() != true) return;
        try { ExcelService.CreateMemberTemplate(dialog.FileName); MessageBox.Show("會員匯入範本已建立。", "完成", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception ex) { ShowError("建立範本失敗", ex); }
    }

    private void ProductTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx", FileName = "商品匯入範本.xlsx" };
        if (dialog.ShowDialog() != true) return;
        try { ExcelService.CreateProductTemplate(dialog.FileName); MessageBox.Show("商品匯入範本已建立。", "完成", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception ex) { ShowError("建立範本失敗", ex); }
    }

    private async void ChooseMemberImportButton_Click(object sender, RoutedEventArgs e)
    {
        await ChooseAndValidateAsync("會員");
    }

    private async void ChooseProductImportButton_Click(object sender, RoutedEventArgs e)
    {
        await ChooseAndValidateAsync("商品");
    }

    /// <summary>
    /// The type label chooses the validator here and the importer in commit; any label other than
    /// the member one takes the product path.
    /// </summary>
    private async Task ChooseAndValidateAsync(string type)
    {
        var dialog = new OpenFileDialog { Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        // Pending state is set before validation runs, but the commit button stays disabled until
        // validation succeeds, so a file that fails or throws cannot be committed.
        _pendingPath = dialog.FileName; _pendingType = type;
        SelectedFileTextBlock.Text = $"{type}匯入檔案：{dialog.FileName}";
        CommitImportButton.IsEnabled = false;
        _previewRows.Clear();
        PreviewSummaryTextBlock.Text = "正在驗證…";
        try
        {
            var result = type == "會員"
                ? await ExcelService.ValidateMemberImportAsync(dialog.FileName)
                : await ExcelService.ValidateProductImportAsync(dialog.FileName);
            foreach (var row in result.Rows) _previewRows.Add(row);
            PreviewSummaryTextBlock.Text = $"可匯入／更新 {result.ValidCount:N0} 筆｜錯誤 {result.ErrorCount:N0} 筆";
            // Commit needs a valid result and at least one importable row; a file with zero rows
            // and zero errors leaves it disabled.
            CommitImportButton.IsEnabled = result.IsValid && result.ValidCount > 0;
            if (result.ErrorCount > 0) MessageBox.Show("驗證發現錯誤，請依預覽訊息修正 Excel 後重新選擇。", "匯入驗證", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) { PreviewSummaryTextBlock.Text = "驗證失敗"; ShowError("驗證失敗", ex); }
    }

    private async void CommitImportButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_pendingPath) || string.IsNullOrWhiteSpace(_pendingType)) return;
        if (MessageBox.Show($"確定將 {_pendingType} Excel 寫入資料庫嗎？\n同編號資料會更新，建議先確認自動備份。", "確認匯入", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Disabled during the awaits so a second click cannot start a duplicate import; the catch
        // re-enables it and keeps the pending file for a retry.
        CommitImportButton.IsEnabled = false;
        try
        {
            // The backup runs first; if it throws, the import is skipped and the error is shown.
            await BackupService.CreateBackupAsync(reason: "BeforeImport");
            var count = _pendingType == "會員"
                ? await ExcelService.ImportMembersAsync(_pendingPath, _currentUser)
                : await ExcelService.ImportProductsAsync(_pendingPath, _currentUser);
            MessageBox.Show($"匯入完成，共處理 {count:N0} 筆資料。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
            SelectedFileTextBlock.Text = "匯入完成，可重新選擇檔案。";
            _pendingPath = null; _pendingType = null;
            CommitImportButton.IsEnabled = false;
        }
        catch (Exception ex) { ShowError("匯入失敗", ex); CommitImportButton.IsEnabled = true; }
    }

    private async void ExportMembersButton_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync($"會員名冊_{DateTime.Now:yyyyMMdd}.xlsx", ExcelService.ExportMembersAsync, "會員名冊");

    private async void ExportProductsButton_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync($"商品資料_{DateTime.Now:yyyyMMdd}.xlsx", ExcelService.ExportProductsAsync, "商品資料");

    /// <summary>
    /// The lambda passes only the chosen path, to fit the single-argument exporter signature.
    /// </summary>
    private async void ExportOrdersButton_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync($"訂單總表_{DateTime.Now:yyyyMMdd}.xlsx", path => ExcelService.ExportOrdersAsync(path), "訂單總表");

    private async void ExportPvButton_Click(object sender, RoutedEventArgs e) =>
        await ExportAsync($"PV異動_{DateTime.Now:yyyyMMdd}.xlsx", path => ExcelService.ExportPvAsync(path), "PV異動");

    /// <summary>
    /// The audit entry is written only after the exporter finishes, so a failed export leaves no
    /// entry; if the audit call throws, the error box shows even though the file was already
    /// written.
    /// </summary>
    private async Task ExportAsync(string fileName, Func<string, Task> exporter, string description)
    {
        var dialog = new SaveFileDialog { Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx", FileName = fileName };
        if (dialog.ShowDialog() != true) return;
        try
        {
            await exporter(dialog.FileName);
            await AuditService.LogAsync(_currentUser, "Excel匯出", description, dialog.FileName);
            MessageBox.Show($"{description}已匯出。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("匯出失敗", ex); }
    }

    private static void ShowError(string title, Exception ex) =>
        MessageBox.Show($"{title}：{ex.Message}", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
}
