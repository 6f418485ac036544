using System;

namespace MelreTor.Services;

/// <summary>
/// Centralized service for managing toast notifications across the application.
/// </summary>
public class ToastService
{
    /// <summary>
    /// Created lazily on first access to Instance, using the same locked double check as
    /// ModalService.
    /// </summary>
    private static ToastService? _instance;
    private static readonly object _lock = new();

    /// <summary>
    /// Gets the singleton instance of the ToastService
    /// </summary>
    public static ToastService Instance
    {
        get
        {
            if (_instance == null)
            {
                // Checked again inside the lock so that threads racing past the outer test still
                // share a single instance.
                lock (_lock)
                {
                    _instance ??= new ToastService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Event triggered when a toast should be shown
    /// </summary>
    public event Action<string, string, ToastType, string?, ToastAction?>? OnShowToast;

    /// <summary>
    /// Event triggered when the current toast should be hidden
    /// </summary>
    public event Action? OnHideToast;

    /// <summary>
    /// Shows a toast notification at the bottom right of the main window.
    /// </summary>
    /// <param name="title">The bold title text</param>
    /// <param name="message">The detailed message text</param>
    /// <param name="type">The type of notification (Success, Info, Warning, Error)</param>
    public void ShowToast(string title, string message, ToastType type = ToastType.Info)
    {
        // Passes a null button text and a null action, so the toast has no action button.
        OnShowToast?.Invoke(title, message, type, null, null);
    }

    /// <summary>
    /// Shows a toast notification at the bottom right of the main window with an action button.
    /// </summary>
    /// <param name="title">The bold title text</param>
    /// <param name="message">The detailed message text</param>
    /// <param name="type">The type of notification (Success, Info, Warning, Error)</param>
    /// <param name="actionButtonText">The text to display on the action button</param>
    /// <param name="action">The action to perform when the button is clicked</param>
    public void ShowToastWithAction(string title, string message, ToastType type = ToastType.Info, string? actionButtonText = null, ToastAction? action = null)
    {
        OnShowToast?.Invoke(title, message, type, actionButtonText, action);
    }

    /// <summary>
    /// Shows a toast notification with a standardized QuickBooks transaction opening action.
    /// </summary>
    /// <param name="title">The bold title text</param>
    /// <param name="message">The detailed message text</param>
    /// <param name="type">The type of notification (Success, Info, Warning, Error)</param>
    /// <param name="qbDisplayType">The QB display type for opening the transaction</param>
    /// <param name="qbDisplayId">The QB display ID for opening the transaction</param>
    public void ShowToastWithTransaction(string title, string message, ToastType type = ToastType.Info, string? qbDisplayType = null, string? qbDisplayId = null)
    {
        ToastAction? action = null;
        // The action is built only when both the display type and the id are non-empty. If either
        // is missing, no transaction can be opened.
        if (!string.IsNullOrEmpty(qbDisplayType) && !string.IsNullOrEmpty(qbDisplayId))
        {
            // The null-forgiving operators are backed by the IsNullOrEmpty check just above.
            action = () => MelreTor.Data.Services.QuickBooksService.OpenQuickbooksTransaction(qbDisplayType!, qbDisplayId!);
        }
        
        // The button text depends only on qbDisplayType being non-null. An empty type, or a
        // missing id, still gives an "Open" label while the action is null.
        OnShowToast?.Invoke(title, message, type, qbDisplayType != null ? "Open" : null, action);
    }

    /// <summary>
    /// Hides the currently showing toast notification.
    /// </summary>
    public void HideToast()
    {
        OnHideToast?.Invoke();
    }
}
