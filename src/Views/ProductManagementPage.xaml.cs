/*
 * Shows the product list from a new database context per query, filtered by the search box text
 * and the status combo selection, and fills an observable collection bound to the grid. Search,
 * refresh, Enter in the search box, a confirmed add or edit dialog and a finished deletion all end
 * by calling LoadAsync, so the grid and summary line match the database again. Deletion checks
 * order lines first and saves the audit entry together with the removal, while export writes the
 * file and then logs in a separate call.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MemberOrganizationSystem.Views;

public partial class ProductManagementPage : UserControl
{
    private readonly SystemUser? _currentUser;
    /// <summary>
    /// The grid is bound to this one collection in the constructor, so LoadAsync refills it in
    /// place rather than replacing ItemsSource.
    /// </summary>
    private readonly ObservableCollection<ProductRow> _rows = new();

    public ProductManagementPage(SystemUser? currentUser)
    {
        InitializeComponent();
        _currentUser = currentUser;
        ProductDataGrid.ItemsSource = _rows;
        // Loaded can fire again when the control is re-added to the visual tree, and each time it
        // reloads the list.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var keyword = SearchTextBox.Text.Trim();
        // With no selection the fallback "全部" matches no case in the switch below, so no status
        // filter is applied.
        var status =
            (StatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? "全部";

        await using var db = new AppDbContext();

        // Entities are not tracked because the query is only projected into display rows.
        var query = db.Products.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query = query.Where(x =>
                x.ProductNo.Contains(keyword)
                || x.Name.Contains(keyword));
        }

        // The strings must equal the ComboBoxItem contents exactly, or the default branch applies
        // no filter. Low stock means 5 or fewer, so zero counts too.
        query = status switch
        {
            "啟用" => query.Where(x => x.IsActive),
            "停用" => query.Where(x => !x.IsActive),
            "低庫存" => query.Where(x => x.StockQuantity <= 5),
            _ => query
        };

        // The projection runs in the database, ordered by product number. A null note becomes an
        // empty string.
        var data = await (
            from x in query.OrderBy(x => x.ProductNo)
            select new ProductRow
            {
                Id = x.Id,
                ProductNo = x.ProductNo,
                Name = x.Name,
                Price = x.Price,
                PV = x.PV,
                StockQuantity = x.StockQuantity,
                StatusText = x.IsActive ? "啟用" : "停用",
                Notes = x.Notes ?? string.Empty,
            }).ToListAsync();

        _rows.Clear();
        foreach (var row in data)
        {
            _rows.Add(row);
        }

        // The totals cover only the filtered rows loaded here, not the whole table. With the "停用"
        // filter the active count is always 0. For stocks 2, 10 and 0, the total reads 12.
        SummaryTextBlock.Text =
            $"共 {data.Count:N0} 項商品｜啟用 {data.Count(x => x.StatusText == "啟用"):N0} 項｜庫存總數 {data.Sum(x => x.StockQuantity):N0}";
    }

    private async void SearchButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void RefreshButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        SearchTextBox.Clear();
        // Index 0 is "全部", so refresh clears both the keyword and the status filter.
        StatusComboBox.SelectedIndex = 0;
        await LoadAsync();
    }

    private async void SearchTextBox_KeyDown(
        object sender,
        System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await LoadAsync();
        }
    }

    private async void AddButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        var dialog = new ProductEditWindow(
            productId: null,
            currentUser: _currentUser)
        {
            Owner = Window.GetWindow(this)
        };

        // The list reloads only when the dialog returns true. Cancelling leaves the grid as it
        // was.
        if (dialog.ShowDialog() == true)
        {
            await LoadAsync();
        }
    }

    private async void EditButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await EditSelectedAsync();
    }

    private async void ProductDataGrid_MouseDoubleClick(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        await EditSelectedAsync();
    }

    /// <summary>
    /// The edit button and a double-click on the grid both call this. A double-click with no row
    /// selected shows the prompt.
    /// </summary>
    private async Task EditSelectedAsync()
    {
        if (ProductDataGrid.SelectedItem is not ProductRow selected)
        {
            MessageBox.Show(
                "請先選擇要修改的商品。",
                "提示",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new ProductEditWindow(
            productId: selected.Id,
            currentUser: _currentUser)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadAsync();
        }
    }

    private async void DeleteButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (ProductDataGrid.SelectedItem is not ProductRow selected)
        {
            MessageBox.Show(
                "請先選擇要刪除的商品。",
                "提示",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            $"確定刪除商品「{selected.ProductNo}－{selected.Name}」嗎？",
            "確認刪除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await using var db = new AppDbContext();

        // Any order line that refers to the product blocks the deletion, and nothing is removed.
        var hasOrders =
            await db.OrderItems.AnyAsync(
                x => x.ProductId == selected.Id);

        if (hasOrders)
        {
            MessageBox.Show(
                "此商品已有訂單歷史，不可刪除。請改為停用。",
                "無法刪除",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // If the product was deleted after the grid loaded, this returns null and the method exits
        // without reloading or logging.
        var product = await db.Products.FindAsync(selected.Id);

        if (product is null)
        {
            return;
        }

        db.Products.Remove(product);

        // The entry is added to the same context, so one SaveChangesAsync saves both the removal
        // and the audit record. It uses the number and name from the grid row.
        AuditService.Add(
            db,
            _currentUser,
            "商品管理",
            "刪除商品",
            $"{selected.ProductNo}－{selected.Name}");

        await db.SaveChangesAsync();
        await LoadAsync();
    }

    private async void ExportButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel 活頁簿 (*.xlsx)|*.xlsx",
            FileName = $"商品資料_{DateTime.Now:yyyyMMdd}.xlsx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The export gets only the file name, so the page's current keyword and status filter
            // are not passed to it.
            await ExcelService.ExportProductsAsync(dialog.FileName);

            // The audit entry is written only after the export succeeds. An exception from either
            // call shows its message in the error box.
            await AuditService.LogAsync(
                _currentUser,
                "商品管理",
                "匯出Excel",
                dialog.FileName);

            MessageBox.Show(
                "商品資料已匯出。",
                "完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"匯出失敗：{ex.Message}",
                "錯誤",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
