/*
 * Forces an element to finish pending rendering by synchronously invoking an empty delegate on its
 * dispatcher at Render priority.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MellaNo {
	public static class ExtensionMethods
    {
		private static Action EmptyDelegate = delegate() { };

        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
}
