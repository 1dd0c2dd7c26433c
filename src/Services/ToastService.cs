/*
 * Each Show method wraps its text and type in a new ToastMessage and raises OnShow for the toast
 * component to display; with no subscriber the message is dropped.
 */
namespace CallCenter.Windows.Services;

/// <summary>Hands short messages to the ToastNotification component.</summary>
public class ToastService
{
    public event Action<ToastMessage>? OnShow;

    public void ShowSuccess(string message) => Show(message, ToastType.Success);
    public void ShowError(string message) => Show(message, ToastType.Error);
    public void ShowWarning(string message) => Show(message, ToastType.Warning);
    public void ShowInfo(string message) => Show(message, ToastType.Info);

    /// <summary>
    /// Handlers run synchronously on the caller's thread, and nothing is queued for a handler that
    /// attaches later.
    /// </summary>
    private void Show(string message, ToastType type) => OnShow?.Invoke(new ToastMessage { Message = message, Type = type });
}
