using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelreTor.Services;
using MaterialDesignThemes.Wpf;

namespace MelreTor.Controls
{
	/// <summary>
	/// Toast notification control that displays messages with auto-dismiss functionality.
	/// </summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public partial class Toast : UserControl
	{
		/// <summary>
		/// Timer for auto-dismissing the toast.
		/// </summary>
		private DispatcherTimer _timer;

		/// <summary>
		/// Action to invoke when the (optional) action button is clicked.
		/// </summary>
		private ToastAction _action;

		/// <summary>
		/// Set while a fade-out is under way, so a show during it can take the toast back.
		/// </summary>
		private bool _fadingOut;

		/// <summary>
		/// Number of seconds before automatic dismissal.
		/// </summary>
		private const int DisplaySeconds = 7;

		/// <summary>
		/// Initializes a new instance of the <see cref="Toast"/> class.
		/// </summary>
		public Toast()
		{
			// The XAML starts the control Collapsed, so it stays hidden until the first ShowToast
			// call.
			this.InitializeComponent();
			_timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(DisplaySeconds)
			};
			// One timer per control; each tick hides the toast, which also stops the timer, so it
			// fires at most once per show.
			_timer.Tick += Timer_Tick;
			// Added once here rather than on each hide, so handlers do not pile up on the shared
			// storyboard. A toast shown again during the fade is not collapsed.
			((Storyboard)this.FindResource("FadeOut")).Completed += (s, e) =>
			{
				if (_fadingOut) this.Visibility = Visibility.Collapsed;
			};
			// Update clip once layout is ready so the rounded inner edge matches the accent corner
			this.Loaded += (_, _) => UpdateToastContentClip();
		}

		private void ToastContentGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateToastContentClip();
		}

		/// <summary>
		/// Clips content so corners align with the accent's inner (curved) corner and sides.
		/// </summary>
		private void UpdateToastContentClip()
		{
			if (ToastContentGrid == null || ToastBorder == null)
				return;
			double w = ToastContentGrid.ActualWidth;
			double h = ToastContentGrid.ActualHeight;
			// Before layout, the sizes are 0, so the clip is cleared rather than set to an empty
			// rectangle.
			if (w <= 0 || h <= 0)
			{
				ToastContentGrid.Clip = null;
				return;
			}
			double accentWidth = ToastBorder.BorderThickness.Left;
			double outerRadius = ToastBorder.CornerRadius.TopLeft;
			// Inner radius is the outer radius minus the accent width, e.g. 8 − 6 = 2; Max keeps
			// it at 0 when the accent is wider than the radius. The TopLeft radius is used for
			// every corner.
			double innerRadius = Math.Max(0, outerRadius - accentWidth);
			ToastContentGrid.Clip = new RectangleGeometry(
				new Rect(0, 0, w, h),
				innerRadius,
				innerRadius);
		}

		/// <summary>
		/// Timer tick event handler that hides the toast after the display duration.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		private void Timer_Tick(object sender, EventArgs e)
		{
			HideToast();
		}

		/// <summary>
		/// Shows the toast notification with the specified title, message, and type.
		/// </summary>
		/// <param name="title">The title text of the toast.</param>
		/// <param name="message">The message text of the toast.</param>
		/// <param name="type">The type of toast (determines styling).</param>
		/// <param name="actionButtonText">Optional text for the action button; shown only when action is set.</param>
		/// <param name="action">Optional action to run when the action button is clicked.</param>
		public void ShowToast(string title, string message, ToastType type, string actionButtonText = null, ToastAction action = null)
		{
			TitleBlock.Text = title;
			MessageBlock.Text = message;
			_action = action;
			// Falls back to "Open", but the button shows only when both an action and non-empty
			// text are given.
			OpenButton.Content = actionButtonText ?? "Open";
			OpenButton.Visibility = (action != null && !string.IsNullOrEmpty(actionButtonText)) ? Visibility.Visible : Visibility.Collapsed;

			switch (type)
			{
				case ToastType.Success:
					IconBlock.Kind = PackIconKind.CheckCircle;
					ToastBorder.Background = new SolidColorBrush(Color.FromRgb(236, 255, 236));
					IconBlock.Foreground = new SolidColorBrush(Color.FromRgb(0, 128, 0));
					break;
				case ToastType.Warning:
					IconBlock.Kind = PackIconKind.Warning;
					ToastBorder.Background = new SolidColorBrush(Color.FromRgb(255, 253, 236));
					IconBlock.Foreground = new SolidColorBrush(Color.FromRgb(255, 128, 0));
					break;
				case ToastType.Error:
					IconBlock.Kind = PackIconKind.CloseCircle;
					ToastBorder.Background = new SolidColorBrush(Color.FromRgb(255, 236, 236));
					IconBlock.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
					break;
				default:
					IconBlock.Kind = PackIconKind.Info;
					ToastBorder.Background = new SolidColorBrush(Color.FromRgb(236, 246, 255));
					IconBlock.Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 215));
					break;
			}

			// The accent and action button reuse the icon's brush so all coloured parts match the
			// kind.
			LeftAccent.Background = IconBlock.Foreground;
			if (action != null && !string.IsNullOrEmpty(actionButtonText))
			{
				OpenButton.Foreground = IconBlock.Foreground;
			}

			// Fade in only when hidden or fading out; a toast already showing just swaps its
			// content and restarts the countdown.
			if (this.Visibility != Visibility.Visible || _fadingOut)
			{
				_fadingOut = false;
				this.Visibility = Visibility.Visible;
				// Set Opacity to 0 before the storyboard starts so no frame is drawn at full
				// opacity.
				this.Opacity = 0;
				var storyboard = (Storyboard)this.FindResource("FadeIn");
				storyboard.Begin(this);
			}

			// Stopping before starting resets the countdown, so every show gets the full seven
			// seconds.
			_timer.Stop();
			_timer.Start();
		}
		/// <summary>
		/// Hides the toast notification with a fade-out animation and stops the auto-dismiss timer.
		/// </summary>
		public void HideToast()
		{
			var storyboard = (Storyboard)this.FindResource("FadeOut");
			_fadingOut = true;
			storyboard.Begin(this);
			_timer.Stop();
		}

		/// <summary>
		/// Close button click event handler that immediately hides the toast.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			HideToast();
		}

		private void OpenButton_Click(object sender, RoutedEventArgs e)
		{
			if (_action != null)
			{
				// Exceptions from the action are discarded so the toast still hides.
				try { _action(); }
				catch (Exception) { }
				HideToast();
			}
		}
	}
}
