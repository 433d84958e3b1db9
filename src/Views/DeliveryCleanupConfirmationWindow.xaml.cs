/*
 * The last question before the delivery cleanup: it lists what will be cleared and who clears it,
 * and returns true only when the engineer confirms. Cancel is the default button.
 */
using System.Windows;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;

namespace MemberOrganizationSystem.Views;

public partial class DeliveryCleanupConfirmationWindow : Window
{
    public DeliveryCleanupConfirmationWindow(SystemUser currentUser, TestDataSummary summary)
    {
        InitializeComponent();
        SummaryTextBlock.Text =
            $"會員 {summary.Members:N0} 筆\n商品 {summary.Products:N0} 筆\n訂單 {summary.Orders:N0} 筆\n" +
            $"訂單明細 {summary.OrderItems:N0} 筆\nPV 異動 {summary.PvTransactions:N0} 筆\n" +
            $"操作紀錄 {summary.AuditLogs:N0} 筆\n一般測試帳號 {summary.NonAdminUsers:N0} 筆";
        TotalTextBlock.Text = $"業務資料合計 {summary.BusinessRecordTotal:N0} 筆";
        OperatorTextBlock.Text = $"執行者：{currentUser.DisplayName}（{currentUser.Username}）。此操作無法復原，只能由備份還原。";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
