/*
 * Runs the member add/edit dialog. On load it fills the sponsor and placement pickers from the
 * database and, when editing, copies the stored member into the controls. On save it reads the
 * controls back, runs local checks and then database checks, writes the member and recalculates
 * points. _memberId sets the mode throughout: null means a new member, while a value means edit,
 * and that member is left out of the pickers and the uniqueness checks. Load and save each open
 * their own short-lived AppDbContext, and save re-reads the entity, so no tracked state is shared
 * between them.
 */
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace MemberOrganizationSystem.Views;

public partial class MemberEditWindow : Window
{
    /// <summary>
    /// Null means add mode. A value is the Id of the member being edited.
    /// </summary>
    private readonly int? _memberId;
    private readonly SystemUser _currentUser;

    public MemberEditWindow(int? memberId, SystemUser currentUser)
    {
        InitializeComponent();
        _memberId = memberId;
        _currentUser = currentUser;
        Title = memberId.HasValue ? "修改會員" : "新增會員";
        // Loading waits for Loaded so the database query runs after the window is shown. The
        // constructor stays synchronous.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await using var db = new AppDbContext();

        // Load member options (exclude themselves if editing)
        var options = await db.Members
            .AsNoTracking()
            .Where(x => !_memberId.HasValue || x.Id != _memberId.Value)
            .OrderBy(x => x.MemberNo)
            .Select(x => new MemberOption { Id = x.Id, MemberNo = x.MemberNo, Name = x.Name })
            .ToListAsync();

        // Both pickers share one list instance. The edited member is filtered out of it so it
        // cannot be chosen as its own sponsor or placement parent.
        SponsorComboBox.ItemsSource = options;
        PlacementComboBox.ItemsSource = options;

        // Set defaults for new member
        JoinDatePicker.SelectedDate = DateTime.Today;
        // Index 0 is the only level and status item and the blank side item. In edit mode these
        // defaults are overwritten below.
        LevelComboBox.SelectedIndex = 0;
        StatusComboBox.SelectedIndex = 0;
        PlacementSideComboBox.SelectedIndex = 0;

        if (_memberId.HasValue)
        {
            var member = await db.Members.AsNoTracking().FirstOrDefaultAsync(x => x.Id == _memberId.Value);
            if (member == null)
            {
                MessageBox.Show("找不到會員資料。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                // Setting DialogResult closes a window shown as a dialog, so a missing record ends
                // the dialog instead of leaving an empty form.
                DialogResult = false;
                return;
            }

            MemberNoTextBox.Text       = member.MemberNo;
            NameTextBox.Text            = member.Name;
            IdNumberTextBox.Text        = member.IdNumber;
            MobileTextBox.Text          = member.Mobile;
            EmailTextBox.Text           = member.Email;
            AddressTextBox.Text         = member.Address;
            JoinDatePicker.SelectedDate = member.JoinDate;
            // On these non-editable combos, setting Text selects the item whose text matches.
            // GetComboBoxText falls back to Text when no ComboBoxItem is selected.
            LevelComboBox.Text          = member.Level;
            StatusComboBox.Text         = member.Status;
            SponsorComboBox.SelectedValue  = member.SponsorMemberId;
            PlacementComboBox.SelectedValue = member.PlacementMemberId;
            // A null side becomes the empty string, which selects the blank first item.
            PlacementSideComboBox.Text  = member.PlacementSide ?? string.Empty;
            PersonalPvTextBox.Text      = member.PersonalPV.ToString("N2");
            NotesTextBox.Text           = member.Notes;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationTextBlock.Visibility = Visibility.Collapsed;

        string memberNo  = MemberNoTextBox.Text.Trim();
        string name      = NameTextBox.Text.Trim();

        // Safely extract int selections
        int? sponsorId   = SponsorComboBox.SelectedValue is int sid   ? sid  : null;
        // SelectedValue is an object that is null when nothing is picked, so the pattern match
        // yields null instead of throwing on a cast.
        int? placementId = PlacementComboBox.SelectedValue is int pid ? pid  : null;

        string placementSide = GetComboBoxText(PlacementSideComboBox);
        string level         = GetComboBoxText(LevelComboBox);
        string status        = GetComboBoxText(StatusComboBox);

        if (string.IsNullOrWhiteSpace(name))
        {
            ShowValidation("姓名為必填欄位。 ");
            return;
        }

        // The blank side item reads as an empty string, so choosing a placement parent while
        // leaving the side blank is caught here.
        if (placementId.HasValue && string.IsNullOrWhiteSpace(placementSide))
        {
            ShowValidation("已選擇安置人時，必須選擇左區或右區。 ");
            return;
        }

        // A side without a placement parent is discarded so a stale side is never saved.
        if (!placementId.HasValue)
            placementSide = string.Empty;

        // The button is disabled to block a second click while the await runs. The finally block
        // re-enables it on every path, including the early returns inside try.
        SaveButton.IsEnabled = false;

        try
        {
            await using var db = new AppDbContext();
            await using var transaction = await db.Database.BeginTransactionAsync();

            // Auto-generate member number if blank
            if (string.IsNullOrWhiteSpace(memberNo))
            {
                // The generated number is written back to the textbox so a failed save keeps it
                // visible. It still goes through the duplicate check below.
                memberNo = await NumberGeneratorService.GenerateMemberNoAsync(db);
                MemberNoTextBox.Text = memberNo;
            }

            // Duplicate member number check
            bool duplicate = await db.Members.AnyAsync(x =>
                x.MemberNo == memberNo &&
                (!_memberId.HasValue || x.Id != _memberId.Value));

            if (duplicate)
            {
                ShowValidation("會員編號已存在，請使用不同的會員編號。 ");
                return;
            }

            // Placement slot uniqueness check (only when a valid placement + side selected)
            if (placementId.HasValue)
            {
                // A slot is a placement parent plus a side. Excluding the edited member lets an
                // edit keep its own current slot.
                bool slotTaken = await db.Members.AnyAsync(x =>
                    x.PlacementMemberId == placementId.Value &&
                    x.PlacementSide == placementSide &&
                    (!_memberId.HasValue || x.Id != _memberId.Value));

                if (slotTaken)
                {
                    ShowValidation($"此安置人的「{placementSide}」已有人，請改選其他位置。 ");
                    return;
                }
            }

            // Cycle detection for edits
            if (_memberId.HasValue)
            {
                // Cycles are checked only on edit. A new member has no descendants yet, so linking
                // it under anyone cannot close a loop.
                if (sponsorId.HasValue && await WouldCreateCycleAsync(db, _memberId.Value, sponsorId.Value, true))
                {
                    ShowValidation("推薦關係會形成循環，無法儲存。 ");
                    return;
                }

                if (placementId.HasValue && await WouldCreateCycleAsync(db, _memberId.Value, placementId.Value, false))
                {
                    ShowValidation("安置關係會形成循環，無法儲存。 ");
                    return;
                }
            }

            string action = _memberId.HasValue ? "修改會員" : "新增會員";

            Member member;
            if (_memberId.HasValue)
            {
                member = await db.Members.FirstAsync(x => x.Id == _memberId.Value);
            }
            else
            {
                // CreatedAt is set only when the member is created. UpdatedAt is refreshed on
                // every save.
                member = new Member { CreatedAt = DateTime.Now };
                db.Members.Add(member);
            }

            member.MemberNo           = memberNo;
            member.Name               = name;
            member.IdNumber           = NullIfWhiteSpace(IdNumberTextBox.Text);
            member.Mobile             = NullIfWhiteSpace(MobileTextBox.Text);
            member.Email              = NullIfWhiteSpace(EmailTextBox.Text);
            member.Address            = NullIfWhiteSpace(AddressTextBox.Text);
            member.JoinDate           = JoinDatePicker.SelectedDate ?? DateTime.Today;
            member.Level              = string.IsNullOrWhiteSpace(level)  ? "一般會員" : level;
            member.SponsorMemberId    = sponsorId;
            member.PlacementMemberId  = placementId;
            member.PlacementSide      = string.IsNullOrWhiteSpace(placementSide) ? null : placementSide;
            member.Status             = string.IsNullOrWhiteSpace(status) ? "啟用" : status;
            member.Notes              = NullIfWhiteSpace(NotesTextBox.Text);
            member.UpdatedAt          = DateTime.Now;

            // AuditService.Add is called before SaveChangesAsync, so anything it adds to db is
            // written in the same save.
            AuditService.Add(db, _currentUser, "會員管理", action, $"{memberNo}－{name}");
            await db.SaveChangesAsync();
            // Recalculation runs after SaveChangesAsync so it reads the new sponsor and placement
            // links; if it throws, nothing is committed.
            await OrganizationService.RecalculateAllPvAsync(db);
            await transaction.CommitAsync();

            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowValidation($"儲存失敗：{ex.Message}");
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    // ── Cycle detection helper ────────────────────────────────────────────────
    private static async Task<bool> WouldCreateCycleAsync(AppDbContext db, int currentMemberId, int parentId, bool sponsorTree)
    {
        // Walks upward from the proposed parent through the chosen tree. Reaching currentMemberId
        // means the member would become its own ancestor. Example: editing member 1 with proposed
        // sponsor 3, where 3's sponsor is 2 and 2's sponsor is 1. The cursor goes 3, 2, 1, so the
        // method returns true.
        var visited = new HashSet<int>();
        int? cursor = parentId;

        while (cursor.HasValue)
        {
            if (cursor.Value == currentMemberId)
                return true;

            // The visited set stops an endless walk when the stored links already loop without
            // passing through the edited member.
            if (!visited.Add(cursor.Value))
                return true; // cycle in existing data

            // The query yields null at a root, or when the Id does not exist, and that ends the
            // loop.
            cursor = await db.Members
                .AsNoTracking()
                .Where(x => x.Id == cursor.Value)
                .Select(x => sponsorTree ? x.SponsorMemberId : x.PlacementMemberId)
                .FirstOrDefaultAsync();
        }

        return false;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowValidation(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }

    private static string GetComboBoxText(ComboBox comboBox)
    {
        // Content is read from the selected item. Otherwise Text is used, for example when a
        // stored value matched no item.
        if (comboBox.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString()?.Trim() ?? string.Empty;

        return comboBox.Text.Trim();
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        // " a " becomes "a", while blank or whitespace-only input becomes null, so optional fields
        // are stored as null instead of as empty strings.
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
