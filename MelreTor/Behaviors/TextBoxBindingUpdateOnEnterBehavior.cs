/*
 * Pushes a TextBox's Text binding to its source when Enter is pressed, by subscribing to KeyDown
 * on attach and unsubscribing on detach.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace MelreTor.Behaviors
{
	/// <summary>
	/// Behavior that updates TextBox binding when Enter key is pressed.
	/// </summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public class TextBoxBindingUpdateOnEnterBehavior : Behavior<TextBox>
	{
		protected override void OnAttached()
		{
			base.AssociatedObject.KeyDown += OnTextBoxKeyDown;
		}

		protected override void OnDetaching()
		{
			// Removing the handler here stops a detached TextBox from still triggering updates.
			base.AssociatedObject.KeyDown -= OnTextBoxKeyDown;
		}

		private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			// Any other key leaves the binding's own update trigger in charge.
			if (e.Key == Key.Enter)
			{
				(sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
			}
		}
	}
}
