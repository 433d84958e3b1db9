using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Views;

public partial class ProductEditWindow : Window
{
    private readonly int? _productId;
    private readonly SystemUser _currentUser;

    public ProductEditWindow(int? productId, SystemUser currentUser)
    {
        InitializeComponent();
        _productId = productId;
        _currentUser = currentUser;
        Title = productId.HasValue ? "修改商品" : "新增商品";
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A new product has nothing to load, so the fields keep their XAML defaults, with active
        // checked.
        if (_productId is null)
            return;

        await using var db = new AppDbContext();
        var product = await db.Products.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == _productId.Value);

        // The product no longer exists, so the dialog closes with a false result.
        if (product is null)
        {
            DialogResult = false;
            return;
        }

        ProductNoTextBox.Text = product.ProductNo;
        NameTextBox.Text = product.Name;
        // "0.##" drops trailing zeros, so a price of 12.50 shows as 12.5.
        PriceTextBox.Text = product.Price.ToString("0.##");
        PvTextBox.Text = product.PV.ToString("0.##");
        StockTextBox.Text = product.StockQuantity.ToString();
        ActiveCheckBox.IsChecked = product.IsActive;
        NotesTextBox.Text = product.Notes;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;

        // The product number may be left blank; only the name is required.
        var no = ProductNoTextBox.Text.Trim();
        var name = NameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowError("商品名稱為必填。 ");
            return;
        }

        if (!decimal.TryParse(PriceTextBox.Text.Trim(), out var price) || price < 0)
        {
            ShowError("售價必須是大於或等於 0 的數字。 ");
            return;
        }

        if (!decimal.TryParse(PvTextBox.Text.Trim(), out var pv) || pv < 0)
        {
            ShowError("商品PV必須是大於或等於 0 的數字。 ");
            return;
        }

        if (!int.TryParse(StockTextBox.Text.Trim(), out var stock) || stock < 0)
        {
            ShowError("庫存數量必須是大於或等於 0 的整數。 ");
            return;
        }

        // Disabled so a second click cannot start another save while this one awaits; the finally
        // block re-enables it on every path, including the duplicate return.
        SaveButton.IsEnabled = false;

        try
        {
            await using var db = new AppDbContext();

            // The generated number is written back to the box, so it stays there if the save later
            // fails.
            if (string.IsNullOrWhiteSpace(no))
            {
                no = await NumberGeneratorService.GenerateProductNoAsync(db);
                ProductNoTextBox.Text = no;
            }

            // When editing, the product's own row is excluded, so keeping its current number is
            // not a duplicate.
            var dup = await db.Products.AnyAsync(x => x.ProductNo == no && (!_productId.HasValue || x.Id != _productId.Value));
            if (dup)
            {
                ShowError("商品編號已存在。 ");
                return;
            }

            var action = _productId.HasValue ? "修改商品" : "新增商品";

            Product product;
            if (_productId.HasValue)
            {
                // FirstAsync throws if the product was deleted since loading; the catch below
                // shows that as a save error.
                product = await db.Products.FirstAsync(x => x.Id == _productId.Value);
            }
            else
            {
                product = new Product();
                db.Products.Add(product);
            }

            product.ProductNo = no;
            product.Name = name;
            product.Price = price;
            product.PV = pv;
            product.StockQuantity = stock;
            product.IsActive = ActiveCheckBox.IsChecked ?? false;
            // Notes that are empty or only whitespace are stored as null.
            product.Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim();

            AuditService.Add(db, _currentUser, "商品管理", action, $"{no}－{name}");
            await db.SaveChangesAsync();

            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The window stays open with the message shown, so the user can correct the input and
            // retry.
            ShowError("儲存失敗：" + ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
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
