/*
 * Edits a single order line in a modal dialog. The user picks a product, a quantity, a unit price
 * and a PV, and sees a live subtotal. On confirm, a validated OrderLineEdit is placed in Result
 * for the calling window. Nothing is written to storage here.
 */
using MemberOrganizationSystem.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MemberOrganizationSystem.Views;

public partial class OrderItemEditWindow : Window
{
    private readonly IReadOnlyCollection<ProductOption> _products;
    private readonly bool _isEdit;
    /// <summary>
    /// True while the constructor copies an existing line into the controls, so the selection
    /// handler does not overwrite the line's stored price and PV with the product's values.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Stays null until Confirm passes validation. Callers read it only after a true dialog result.
    /// </summary>
    public OrderLineEdit? Result { get; private set; }

    public OrderItemEditWindow(IReadOnlyCollection<ProductOption> products, OrderLineEdit? existing = null)
    {
        InitializeComponent();
        _products = products;
        _isEdit = existing != null;

        ProductComboBox.ItemsSource = products;

        if (existing != null)
        {
            _loading = true;
            ProductComboBox.SelectedValue = existing.ProductId;
            QuantityTextBox.Text = existing.Quantity.ToString();
            UnitPriceTextBox.Text = existing.UnitPrice.ToString("0.##");
            UnitPvTextBox.Text = existing.UnitPV.ToString("0.##");
            _loading = false;
            UpdateSummary();
        }
        else if (products.Count > 0)
        {
            // Selecting the first product fires SelectionChanged, which fills the price and PV
            // from that product.
            ProductComboBox.SelectedIndex = 0;
        }
    }

    private void ProductComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ProductComboBox.SelectedItem is not ProductOption product)
            return;

        // Result is still null while the dialog is open, so this branch runs for new and edited
        // lines alike and resets the price and PV to the chosen product's values.
        if (!_isEdit || Result == null)
        {
            UnitPriceTextBox.Text = product.Price.ToString("0.##");
            UnitPvTextBox.Text = product.PV.ToString("0.##");
        }

        UpdateSummary();
    }

    private void ValueTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The XAML Text="1" raises TextChanged during InitializeComponent, before the later text
        // boxes and the summary exist. These checks skip that call.
        if (!IsInitialized || QuantityTextBox == null || UnitPriceTextBox == null ||
            UnitPvTextBox == null || SummaryTextBlock == null)
        {
            return;
        }

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        if (QuantityTextBox == null || UnitPriceTextBox == null || UnitPvTextBox == null || SummaryTextBlock == null)
            return;

        // Unparsable input counts as zero so the preview never fails. For example, quantity 3 and
        // price 12.5 show 37.50.
        if (!int.TryParse(QuantityTextBox.Text, out var quantity))
            quantity = 0;
        if (!decimal.TryParse(UnitPriceTextBox.Text, out var price))
            price = 0;
        if (!decimal.TryParse(UnitPvTextBox.Text, out var pv))
            pv = 0;

        SummaryTextBlock.Text = $"小計：{quantity * price:N2}｜PV：{quantity * pv:N2}";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;

        if (ProductComboBox.SelectedItem is not ProductOption product)
        {
            ShowError("請選擇商品。 ");
            return;
        }

        // Text is trimmed before parsing. The quantity must be a positive integer, while the price
        // and PV may be zero but not negative.
        if (!int.TryParse(QuantityTextBox.Text.Trim(), out var quantity) || quantity <= 0)
        {
            ShowError("數量必須是大於 0 的整數。 ");
            return;
        }

        if (!decimal.TryParse(UnitPriceTextBox.Text.Trim(), out var unitPrice) || unitPrice < 0)
        {
            ShowError("單價必須是大於或等於 0 的數字。 ");
            return;
        }

        if (!decimal.TryParse(UnitPvTextBox.Text.Trim(), out var unitPv) || unitPv < 0)
        {
            ShowError("單項PV必須是大於或等於 0 的數字。 ");
            return;
        }

        // Built from the selected product's number and name, so the grid shows the product's
        // current labels.
        Result = new OrderLineEdit
        {
            ProductId = product.Id,
            ProductNo = product.ProductNo,
            ProductName = product.Name,
            Quantity = quantity,
            UnitPrice = unitPrice,
            UnitPV = unitPv
        };

        DialogResult = true;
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
