/*
 * A modal picker that lists member options, preselects the first one and reports the chosen Id.
 * Double-click and the Select button both go through SelectCurrent; Cancel returns false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MemberOrganizationSystem.ViewModels;

namespace MemberOrganizationSystem.Views;

public partial class MemberChooserWindow : Window
{
    /// <summary>
    /// Stays 0 unless a choice is confirmed, so read it only when ShowDialog returned true.
    /// </summary>
    public int SelectedMemberId { get; private set; }

    public MemberChooserWindow(IReadOnlyCollection<MemberOption> members)
    {
        InitializeComponent();
        MemberListBox.ItemsSource = members;

        if (members.Count > 0)
        {
            MemberListBox.SelectedIndex = 0;
        }
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        SelectCurrent();
    }

    private void MemberListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        SelectCurrent();
    }

    private void SelectCurrent()
    {
        // With nothing selected, such as an empty list, the dialog stays open.
        if (MemberListBox.SelectedItem is not MemberOption member)
        {
            return;
        }

        SelectedMemberId = member.Id;
        // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog returns this
        // value.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
