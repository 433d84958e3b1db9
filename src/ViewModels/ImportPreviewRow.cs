/*
 * One row of an import preview: the Excel row, its code and name, and a status of 可匯入, 更新 or
 * 錯誤 with the messages that validation gathered.
 */
namespace MemberOrganizationSystem.ViewModels;

public class ImportPreviewRow
{
    public int RowNumber { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
