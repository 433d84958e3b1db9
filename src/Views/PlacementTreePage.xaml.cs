/*
 * Loads every member once into an in-memory list of snapshots, then builds the binary placement
 * tree from that list down to the depth picked in the combo box. Searching narrows the tree to one
 * focused member shown as its root, asking the user to choose when several members match, and
 * show-all clears that focus. Selecting a node computes its left and right downline counts and
 * points from the same cached list. Tree, search and statistics all reflect the last load until
 * refresh reloads the list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MemberOrganizationSystem.Models;
using MemberOrganizationSystem.Services;
using MemberOrganizationSystem.ViewModels;
using MemberOrganizationSystem.Data;
using Microsoft.EntityFrameworkCore;

namespace MemberOrganizationSystem.Views;

public partial class PlacementTreePage : UserControl
{
    /// <summary>
    /// Bound as the tree view's data context, so clearing and adding here redraws the tree.
    /// </summary>
    private readonly ObservableCollection<OrganizationTreeNode> _roots = [];
    private List<OrganizationMemberSnapshot> _members = [];
    /// <summary>
    /// Null means every root member is shown; otherwise only this member's subtree is shown.
    /// </summary>
    private int? _focusedRootId;

    public PlacementTreePage()
    {
        InitializeComponent();
        OrganizationTreeView.DataContext = _roots;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Reads the depth from the selected item's Tag, so the "10 層" item gives 10; falls back to 5
    /// when nothing is selected or the tag is not an integer.
    /// </summary>
    private int MaxDepth
    {
        get
        {
            if (DepthComboBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var depth))
                return depth;
            return 5;
        }
    }

    private async Task LoadAsync()
    {
        await using var db = new AppDbContext();
        // A missing placement side becomes an empty string, so the side comparisons in BuildNode
        // never meet null.
        _members = await db.Members.AsNoTracking()
            .OrderBy(x => x.MemberNo)
            .Select(x => new OrganizationMemberSnapshot(x.Id, x.MemberNo, x.Name, x.Level, x.Status, x.SponsorMemberId, x.PlacementMemberId, x.PlacementSide ?? string.Empty, x.PersonalPV, x.TeamPV))
            .ToListAsync();
        // Rebuilding keeps the current focus and depth, so a refresh does not lose the user's
        // view.
        RebuildTree();
    }

    private void RebuildTree()
    {
        _roots.Clear();

        IEnumerable<OrganizationMemberSnapshot> roots;

        if (_focusedRootId.HasValue)
        {
            roots = _members.Where(x => x.Id == _focusedRootId.Value);
        }
        else
        {
            // A member counts as a root when it has no placement parent or its parent is missing
            // from the list, so such members still appear instead of vanishing.
            roots = _members.Where(x => x.PlacementMemberId is null || !_members.Any(y => y.Id == x.PlacementMemberId!.Value));
        }

        foreach (var root in roots.OrderBy(x => x.MemberNo))
            _roots.Add(BuildNode(root, 1, []));

        HintTextBlock.Text = _roots.Count == 0 ? "目前沒有會員資料。" : "請在左側選擇會員。";
    }

    /// <summary>
    /// Path holds the ids on the chain from the root to this member. If an id repeats, the node is
    /// returned without children, which stops a placement cycle from recursing forever. Each child
    /// gets its own copy, so sibling branches do not block each other.
    /// </summary>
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
            PlacementSide = member.PlacementSide,
            PersonalPV = member.PersonalPV,
            TeamPV = member.TeamPV
        };

        if (!path.Add(member.Id))
            return node;

        // Left-side children come first, then any other side value, each group ordered by member
        // number.
        var children = _members
            .Where(x => x.PlacementMemberId == member.Id)
            .OrderBy(x => x.PlacementSide == "左區" ? 0 : 1)
            .ThenBy(x => x.MemberNo)
            .ToList();

        // The direct child count is recorded even when the depth limit stops those children from
        // being built.
        node.DirectChildrenCount = children.Count;

        // The root has depth 1, so with MaxDepth 3 the tree shows the root, its children and its
        // grandchildren.
        if (depth < MaxDepth)
        {
            foreach (var child in children)
                node.Children.Add(BuildNode(child, depth + 1, new HashSet<int>(path)));
        }

        return node;
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        var keyword = SearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(keyword))
            return;

        // Case-insensitive substring match on either member number or name.
        var matches = _members
            .Where(x => x.MemberNo.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                     || x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 0)
        {
            MessageBox.Show("找不到符合的會員。", "搜尋", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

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

            // Cancelling the chooser leaves the current focus and tree as they are.
            if (dialog.ShowDialog() != true)
                return;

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
        // Skips the rebuild before the page has loaded, because the Loaded handler does the first
        // load and build.
        if (IsLoaded)
            RebuildTree();
    }

    private void OrganizationTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // NewValue is null when the selection is cleared; the previous figures then stay on
        // screen.
        if (e.NewValue is not OrganizationTreeNode node)
            return;

        SelectedMemberTextBlock.Text = $"{node.MemberNo}－{node.Name}";
        var stats = OrganizationService.CalculatePlacementStatistics(node.Id, _members);
        LeftCountTextBlock.Text = stats.LeftCount.ToString("N0");
        RightCountTextBlock.Text = stats.RightCount.ToString("N0");
        LeftPvTextBlock.Text = stats.LeftPV.ToString("N2");
        RightPvTextBlock.Text = stats.RightPV.ToString("N2");
        HintTextBlock.Text = "已選擇會員";
    }
}
