/*
 * The kinds of toast; Success is the zero value, so an unset Type reads as Success.
 */
namespace CallCenter.Windows.Services;

public enum ToastType
{
    Success,
    Error,
    Warning,
    Info
}
