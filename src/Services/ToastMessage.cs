/*
 * One toast's text, empty by default, and its type, which defaults to Success.
 */
namespace CallCenter.Windows.Services;

public class ToastMessage
{
    public string Message { get; set; } = string.Empty;
    public ToastType Type { get; set; }
}
