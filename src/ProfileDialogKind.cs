/*
 * Five kinds of profile dialog: info, success, warning, danger and error.
 */
namespace Quotation_Generator
{
    public enum ProfileDialogKind
    {
        Info,
        Success,
        Warning,
        Danger,
        Error
    }
}
