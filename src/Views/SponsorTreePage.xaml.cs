/*
 * Shows the sponsor downline as a tree built from an in-memory snapshot of all members. LoadAsync
 * reads the members once into _members. RebuildTree and BuildNode rebuild _roots from that cache
 * whenever focus or depth changes, without touching the database. Search sets _focusedRootId so
 * the tree starts at one member, and Show All clears it. The focus survives Refresh, so a reload
 * keeps the current root.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.ViewModels;

namespace MemberOrganizationSystem.Views;

public partial class SponsorTreePage : UserControl
{
    private List<OrganizationMemberSnapshot> _members = new();
    private readonly ObservableCollection<OrganizationTreeNode> _roots = new();
    private int? _focusedRootId = null;

    public SponsorTreePage()
    {
        InitializeComponent();

        OrganizationTreeView.DataContext = _roots;

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Reads the limit from the selected item's Tag; with nothing selected or a non-integer Tag, it
    /// falls back to 5 levels.
    /// </summary>
    private int MaxDepth
    {
        get
        {
            if (DepthComboBox.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out var depth))
            {
                return depth;
            }

            return 5;
        }
    }

    private async Task LoadAsync()
    {
        using var db = new AppDbContext();

        _members = await db.Members
            .AsNoTracking()
            .OrderBy(x => x.MemberNo)
            .Select(x => new OrganizationMemberSnapshot(
                x.Id,
                x.MemberNo,
                x.Name,
                x.Level,
                x.Status,
                x.SponsorMemberId,
                x.PlacementMemberId,
                x.PlacementSide ?? string.Empty,
                x.PersonalPV,
                x.TeamPV))
            .ToListAsync();

        RebuildTree();
    }

    private void RebuildTree()
    {
        _roots.Clear();

        // Without a focus, the roots are members with no sponsor plus those whose sponsor id is
        // absent from the list, so orphaned branches still appear. If the focused id is gone after
        // a refresh, there are no roots and the empty-data hint shows.
        var rootCandidates = _focusedRootId.HasValue
            ? _members.Where(x => x.Id == _focusedRootId.Value)
            : _members.Where(x =>
                !x.SponsorMemberId.HasValue ||
                !_members.Any(y => y.Id == x.SponsorMemberId.Value));

        foreach (var root in rootCandidates.OrderBy(x => x.MemberNo))
        {
            _roots.Add(BuildNode(root, 1, new HashSet<int>()));
        }

        HintTextBlock.Text = _roots.Count == 0
            ? "目前沒有會員資料。"
            : "請在左側選擇會員。";
    }

    private OrganizationTreeNode BuildNode(
        OrganizationMemberSnapshot member,
        int depth,
        HashSet<int> path)
    {
        var node = new OrganizationTreeNode
        {
            Id = member.Id,
            MemberNo = member.MemberNo,
            Name = member.Name,
            Level = member.Level,
            Status = member.Status,
            PersonalPV = member.PersonalPV,
            TeamPV = member.TeamPV
        };

        // path holds the ids from the root down to here. Meeting an id again means the sponsor
        // links loop, so the node is returned without children or a child count instead of
        // recursing forever.
        if (!path.Add(member.Id))
        {
            return node;
        }

        // Each call scans the whole member list for direct sponsees, so a full rebuild costs about
        // tree nodes times members.
        var children = _members
            .Where(x => x.SponsorMemberId == member.Id)
            .OrderBy(x => x.MemberNo)
            .ToList();

        // This is counted before the depth check, so it includes direct sponsees that the limit
        // hides.
        node.DirectChildrenCount = children.Count;

        // The root is depth 1, so a limit of 3 shows the root, its children and its grandchildren,
        // and the grandchildren get no child nodes.
        if (depth < MaxDepth)
        {
            foreach (var child in children)
            {
                // Each child gets its own copy of the path, so ids from one sibling's branch never
                // count as a loop in another branch.
                node.Children.Add(BuildNode(child, depth + 1, new HashSet<int>(path)));
            }
        }

        return node;
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        var keyword = SearchTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(keyword))
        {
            return;
        }

        var matches = _members
            .Where(x =>
                x.MemberNo.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 0)
        {
            MessageBox.Show("找不到符合的會員。", "搜尋", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Matching is a case-insensitive substring test on number or name. Several matches open a
        // chooser, and cancelling it leaves the current focus unchanged.
        if (matches.Count > 1)
        {
            var dialog = new MemberChooserWindow(matches.Select(x => new MemberOption
            {
                Id = x.Id,
                MemberNo = x.MemberNo,
                Name = x.Name
            }).ToList())
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _focusedRootId = dialog.SelectedMemberId;
        }
        else
        {
            _focusedRootId = matches[0].Id;
        }

        RebuildTree();
    }

    private void ShowAllButton_Click(object sender, RoutedEventArgs e)
    {
        _focusedRootId = null;
        SearchTextBox.Clear();
        RebuildTree();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private void DepthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the markup sets a preselected item, before the page is
        // loaded. LoadAsync builds the tree once loading is done.
        if (IsLoaded)
        {
            RebuildTree();
        }
    }

    private void OrganizationTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // NewValue is null when the selection vanishes, for example when the tree is cleared on
        // rebuild; the previous details then stay on screen.
        if (e.NewValue is not OrganizationTreeNode node)
        {
            return;
        }

        SelectedMemberTextBlock.Text = $"{node.MemberNo}－{node.Name}";
        SelectedLevelTextBlock.Text = node.Level;
        SelectedStatusTextBlock.Text = node.Status;
        SelectedPersonalPvTextBlock.Text = node.PersonalPV.ToString("N2");
        SelectedTeamPvTextBlock.Text = node.TeamPV.ToString("N2");
        SelectedChildrenTextBlock.Text = node.DirectChildrenCount.ToString("N0");

        HintTextBlock.Text = "已選擇會員";
    }
}
