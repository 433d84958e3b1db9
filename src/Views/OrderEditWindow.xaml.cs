/*
 * Lets staff create or edit one order. On load it uses one database context to read the members,
 * the products and, when editing, the stored order with its lines, and puts them into the controls
 * and an in-memory line list. Line changes go through OrderItemEditWindow dialogs, which get the
 * loaded product list. This window refuses duplicate products and recomputes the totals after each
 * change. Nothing is written until Save, which checks the member and the lines and then passes
 * everything to OrderService.SaveOrderAsync.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace MemberOrganizationSystem.Views;

public partial class OrderEditWindow : Window
{
    /// <summary>
    /// Null means a new order. A value means editing the order with that Id, which sets the title
    /// and whether LoadAsync reads an existing order.
    /// </summary>
    private readonly int? _orderId;
    private readonly SystemUser _currentUser;
    /// <summary>
    /// Bound to the grid in the constructor, so adds, removes and replacements show at once. It is
    /// the only source for the totals and for the lines sent on save.
    /// </summary>
    private readonly ObservableCollection<OrderLineEdit> _lines = [];
    /// <summary>
    /// Filled by LoadAsync and handed to every line dialog. It stays empty until loading finishes,
    /// so Add refuses to open a dialog before then.
    /// </summary>
    private List<ProductOption> _products = [];

    public OrderEditWindow(int? orderId, SystemUser currentUser)
    {
        InitializeComponent();
        _orderId = orderId;
        _currentUser = currentUser;
        ItemDataGrid.ItemsSource = _lines;
        Title = orderId.HasValue ? "修改訂單" : "新增訂單";
        // Data loads after the window is shown, so the controls exist when LoadAsync fills them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await using var db = new AppDbContext();

        // Read first so the member filter below can still include this order's member when that
        // member no longer has the status the filter matches.
        var currentOrderMemberId = default(int?);
        if (_orderId.HasValue)
        {
            currentOrderMemberId = await db.Orders
                .Where(x => x.Id == _orderId.Value)
                .Select(x => x.MemberId)
                .FirstOrDefaultAsync();
        }

        // Takes members with the filtered status plus the edited order's own member, so an
        // existing order never loses its member from the list.
        var members = await db.Members
            .AsNoTracking()
            .Where(x => x.Status == "啟用" || (currentOrderMemberId.HasValue && x.Id == currentOrderMemberId.Value))
            .OrderBy(x => x.MemberNo)
            .Select(x => new MemberOption
            {
                Id = x.Id,
                MemberNo = x.MemberNo,
                Name = x.Name
            })
            .ToListAsync();
        MemberComboBox.ItemsSource = members;

        _products = await db.Products
            .AsNoTracking()
            .OrderBy(x => x.ProductNo)
            .Select(x => new ProductOption
            {
                Id = x.Id,
                ProductNo = x.ProductNo,
                Name = x.Name,
                Price = x.Price,
                PV = x.PV,
                StockQuantity = x.StockQuantity
            })
            .ToListAsync();

        // Defaults for a new order: today, the first payment status and the second order status.
        // An edited order overwrites them below.
        OrderDatePicker.SelectedDate = DateTime.Today;
        PaymentStatusComboBox.SelectedIndex = 0;
        OrderStatusComboBox.SelectedIndex = 1;

        if (!_orderId.HasValue)
        {
            // Preselects the first member by MemberNo. With no members the box stays empty and
            // Save then asks for a member.
            if (members.Count > 0)
                MemberComboBox.SelectedIndex = 0;
            return;
        }

        var order = await db.Orders
            .AsNoTracking()
            .Include(x => x.Items)
            .ThenInclude(x => x.Product)
            .FirstOrDefaultAsync(x => x.Id == _orderId.Value);

        // The order was not found, so the dialog closes with a false result.
        if (order == null)
        {
            DialogResult = false;
            return;
        }

        OrderNoTextBox.Text = order.OrderNo;
        OrderDatePicker.SelectedDate = order.OrderDate;
        MemberComboBox.SelectedValue = order.MemberId;
        PaymentStatusComboBox.Text = order.PaymentStatus;
        OrderStatusComboBox.Text = order.Status;
        NotesTextBox.Text = order.Notes;

        foreach (var item in order.Items)
        {
            // Lines keep the stored price and PV, not the product's current ones. A line whose
            // product is missing shows an empty number and name.
            _lines.Add(new OrderLineEdit
            {
                ProductId = item.ProductId,
                ProductNo = item.Product?.ProductNo ?? string.Empty,
                ProductName = item.Product?.Name ?? string.Empty,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                UnitPV = item.UnitPV
            });
        }

        UpdateTotals();
    }

    private void AddItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_products.Count == 0)
        {
            MessageBox.Show("目前沒有商品資料，請先到商品管理新增商品。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new OrderItemEditWindow(_products) { Owner = this };
        if (window.ShowDialog() != true || window.Result == null)
            return;

        // One line per product: a repeat is refused rather than merged.
        if (_lines.Any(x => x.ProductId == window.Result.ProductId))
        {
            MessageBox.Show("此商品已在訂單中，請直接修改原明細。", "重複商品", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _lines.Add(window.Result);
        UpdateTotals();
    }

    private void EditItemButton_Click(object sender, RoutedEventArgs e)
    {
        EditSelectedItem();
    }

    private void ItemDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        EditSelectedItem();
    }

    private void EditSelectedItem()
    {
        if (ItemDataGrid.SelectedItem is not OrderLineEdit selected)
        {
            MessageBox.Show("請先選擇要修改的明細。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new OrderItemEditWindow(_products, selected) { Owner = this };
        if (window.ShowDialog() != true || window.Result == null)
            return;

        // The selected line is skipped by reference, so keeping the same product passes. Switching
        // to a product that another line already has is refused, and the original line stays
        // unchanged.
        if (_lines.Any(x => !ReferenceEquals(x, selected) && x.ProductId == window.Result.ProductId))
        {
            MessageBox.Show("此商品已在訂單中。", "重複商品", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var index = _lines.IndexOf(selected);
        // Replacing at the same index keeps the line's position in the grid.
        _lines[index] = window.Result;
        UpdateTotals();
    }

    private void RemoveItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemDataGrid.SelectedItem is not OrderLineEdit selected)
            return;

        _lines.Remove(selected);
        UpdateTotals();
    }

    /// <summary>
    /// Recomputed from all lines each time. With no lines both totals show 0.00.
    /// </summary>
    private void UpdateTotals()
    {
        TotalAmountTextBlock.Text = _lines.Sum(x => x.Subtotal).ToString("N2");
        TotalPvTextBlock.Text = _lines.Sum(x => x.SubtotalPV).ToString("N2");
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;

        // SelectedValue is the member's Id because of SelectedValuePath. Having no selection fails
        // this check.
        if (MemberComboBox.SelectedValue is not int memberId)
        {
            ShowError("請選擇會員。 ");
            return;
        }

        if (_lines.Count == 0)
        {
            ShowError("訂單至少需要一筆商品明細。 ");
            return;
        }

        // Disabled while awaiting so a second click cannot start another save. The finally block
        // enables it again whether the save succeeds or throws.
        SaveButton.IsEnabled = false;
        try
        {
            await OrderService.SaveOrderAsync(
                _orderId,
                OrderNoTextBox.Text,
                memberId,
                OrderDatePicker.SelectedDate ?? DateTime.Today,
                GetComboText(PaymentStatusComboBox),
                GetComboText(OrderStatusComboBox),
                NotesTextBox.Text,
                _lines.ToList(),
                _currentUser);

            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any failure from the service is shown inline, and the dialog stays open with the
            // user's input.
            ShowError(ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Prefers the selected item's content and falls back to the trimmed typed text.
    /// </summary>
    private static string GetComboText(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? string.Empty;
        return comboBox.Text.Trim();
    }

    private void ShowError(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
