/*
 * Shows a title and a description passed in once at construction, in a plain page with no other
 * behaviour.
 */
using System.Windows.Controls;

namespace MemberOrganizationSystem.Views;

public partial class PlaceholderPage : UserControl
{
    public PlaceholderPage(string title, string description)
    {
        InitializeComponent();
        TitleTextBlock.Text = title;
        DescriptionTextBlock.Text = description;
    }
}
