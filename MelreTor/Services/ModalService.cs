using System;

namespace MelreTor.Services;

/// <summary>
/// Centralized service for managing modal dialogs across the application.
/// This service provides a clean API for showing loading modals, progress updates, and completion messages.
/// </summary>
public class ModalService
{
    /// <summary>
    /// Created lazily on first access to Instance, and never replaced after that.
    /// </summary>
    private static ModalService? _instance;
    private static readonly object _lock = new();
    /// <summary>
    /// Set only by this class. Only ShowModal, ShowActionModal and ShowTripleActionModal set it to
    /// true, and HideModal and ResetModalState clear it.
    /// </summary>
    private bool _modalShowing = false;

    /// <summary>
    /// Gets the singleton instance of the ModalService
    /// </summary>
    public static ModalService Instance
    {
        get
        {
            // Checked again inside the lock so that two threads racing past this test still create
            // just one instance.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new ModalService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Event triggered when a modal should be shown
    /// </summary>
    public event Action<string, string>? OnShowModal;
    
    /// <summary>
    /// Event triggered when modal content should be updated
    /// </summary>
    public event Action<string, string>? OnUpdateModal;
    
    /// <summary>
    /// Event triggered when a modal should be hidden
    /// </summary>
    public event Action? OnHideModal;

    /// <summary>
    /// Event triggered when a dismissible modal with a custom button should be shown
    /// </summary>
    public event Action<string, string, string>? OnShowDismissibleModal;

    /// <summary>
    /// Event triggered when an action modal with Yes/No buttons should be shown
    /// </summary>
    public event Action<string, string, string, string, ModalAction?, ModalAction?>? OnShowActionModal;

    /// <summary>
    /// Event triggered when a triple-action modal with Yes/No/Cancel buttons should be shown
    /// </summary>
    public event Action<string, string, string, string, string, ModalAction?, ModalAction?, ModalAction?, bool>? OnShowTripleActionModal;

    /// <summary>
    /// Gets whether a modal is currently showing
    /// </summary>
    public bool IsShowing
    {
        get => _modalShowing;
        private set => _modalShowing = value;
    }

    /// <summary>
    /// Shows a modal that the user can dismiss with a custom button text
    /// </summary>
    /// <param name="mainMessage">The main message to display</param>
    /// <param name="buttonText">Custom text for the dismiss button</param>
    /// <param name="subMessage">Optional sub message text</param>
    public void ShowDismissibleModal(string mainMessage, string buttonText = "Okay", string subMessage = "")
    {
        // The event takes the sub message before the button text, the reverse of this method's
        // parameter order. This modal does not set IsShowing.
        OnShowDismissibleModal?.Invoke(mainMessage, subMessage, buttonText);
    }

    /// <summary>
    /// Shows a modal with the specified content (for loading/processing)
    /// </summary>
    /// <param name="mainMessage">The main message to display</param>
    /// <param name="subMessage">The sub message to display (optional)</param>
    public void ShowModal(string mainMessage, string subMessage = "")
    {
        OnShowModal?.Invoke(mainMessage, subMessage);
        // The flag is set after the event even when nothing is subscribed. That means IsShowing
        // can be true with no modal on screen.
        _modalShowing = true;
    }

    /// <summary>
    /// Updates the currently showing modal's content
    /// </summary>
    /// <param name="mainMessage">The new main message to display</param>
    /// <param name="subMessage">The new sub message to display (optional)</param>
    public void UpdateModal(string mainMessage, string subMessage = "")
    {
        // Only changes the content. IsShowing is left alone, so an update with no modal showing
        // does not mark one as showing.
        OnUpdateModal?.Invoke(mainMessage, subMessage);
    }

    /// <summary>
    /// Shows an action modal with Yes/No buttons
    /// </summary>
    /// <param name="mainMessage">The main message to display</param>
    /// <param name="subMessage">Optional sub message text</param>
    /// <param name="positiveButtonText">Text for the positive button (default: "Yes")</param>
    /// <param name="negativeButtonText">Text for the negative button (default: "No")</param>
    /// <param name="positiveAction">Action to execute when positive button is clicked</param>
    /// <param name="negativeAction">Action to execute when negative button is clicked</param>
    public void ShowActionModal(string mainMessage, string subMessage = "", string positiveButtonText = "Yes", string negativeButtonText = "No", ModalAction? positiveAction = null, ModalAction? negativeAction = null)
    {
        // A null positive or negative action is passed through unchanged. It is up to the
        // subscriber to decide what a button with no action does.
        OnShowActionModal?.Invoke(mainMessage, subMessage, positiveButtonText, negativeButtonText, positiveAction, negativeAction);
        _modalShowing = true;
    }

    /// <summary>
    /// Shows a triple-action modal with Yes/No/Cancel buttons
    /// </summary>
    /// <param name="mainMessage">The main message to display</param>
    /// <param name="subMessage">Optional sub message text</param>
    /// <param name="primaryButtonText">Text for the primary button</param>
    /// <param name="neutralButtonText">Text for the neutral button</param>
    /// <param name="negativeButtonText">Text for the negative button</param>
    /// <param name="primaryAction">Action to execute when primary button is clicked</param>
    /// <param name="neutralAction">Action to execute when neutral button is clicked</param>
    /// <param name="negativeAction">Action to execute when negative button is clicked</param>
    /// <param name="enableNeutralButton">Whether the neutral button is enabled (default: true)</param>
    public void ShowTripleActionModal(string mainMessage, string subMessage, string primaryButtonText, string neutralButtonText, string negativeButtonText, 
        ModalAction? primaryAction, ModalAction? neutralAction, ModalAction? negativeAction, bool enableNeutralButton = true)
    {
        // The nine arguments are passed in the exact order the event declares. Reordering them
        // here would swap labels or actions in the subscriber.
        OnShowTripleActionModal?.Invoke(mainMessage, subMessage, primaryButtonText, neutralButtonText, negativeButtonText, primaryAction, neutralAction, negativeAction, enableNeutralButton);
        _modalShowing = true;
    }

    /// <summary>
    /// Hides the currently showing modal
    /// </summary>
    public void HideModal()
    {
        // The flag is cleared before subscribers run, so a handler that checks IsShowing already
        // sees false.
        _modalShowing = false;
        OnHideModal?.Invoke();
    }

    /// <summary>
    /// Resets the modal state (for internal use)
    /// </summary>
    internal void ResetModalState()
    {
        // Clears the flag without raising OnHideModal, so any visible modal stays on screen.
        _modalShowing = false;
    }
}
