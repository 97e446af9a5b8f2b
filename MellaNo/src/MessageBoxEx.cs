/*
 * Message boxes owned by the given window, so that they open over it.
 */
using System.Windows;

namespace MellaNo {
	public static class MessageBoxEx
	{
		public static MessageBoxResult Show(Window owner, string text, string caption)
		{
			return MessageBox.Show(owner, text, caption);
		}

		public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			return MessageBox.Show(owner, text, caption, button, icon);
		}
	}
}
