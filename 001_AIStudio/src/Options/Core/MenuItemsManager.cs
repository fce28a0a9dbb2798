/*
 * A static, process-wide event that any code can raise to announce menu item changes; the sender
 * passed is always null.
 */
using System;
using Microsoft.VisualStudio.Shell;

namespace AIStudio.Options.Core
{
    public static class MenuItemsManager
    {
        public static event EventHandler MenuItemsChanged;

        public static void NotifyMenuItemsChanged()
        {
            MenuItemsChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
