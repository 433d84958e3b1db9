/*
 * The role names that the program checks. Admin manages the system; Engineer is the maker's
 * account, the only one that can clear test data before delivery. MainWindow also knows Viewer,
 * and any other role is an operator.
 */
namespace MemberOrganizationSystem.Models;

public static class UserRoles
{
    public const string Admin = "Admin";
    public const string Engineer = "Engineer";
}
