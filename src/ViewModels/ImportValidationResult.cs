/*
 * The preview rows of a validated import file; the file may be imported only when no row is 錯誤.
 */
namespace MemberOrganizationSystem.ViewModels;

public class ImportValidationResult
{
    public List<ImportPreviewRow> Rows { get; set; } = [];
    public int ErrorCount => Rows.Count(x => x.Status == "錯誤");
    public int ValidCount => Rows.Count - ErrorCount;
    public bool IsValid => ErrorCount == 0;
}
