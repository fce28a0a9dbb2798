using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace AIStudio.ToolWindows
{
    /// <summary>
    /// The chat tool window; the package creates it with itself as the argument, which the chat
    /// control needs for its services.
    /// </summary>
    [Guid("8881238a-756a-483c-9b5d-1de4ca3d01ee")]
    public class AIChatWindow : ToolWindowPane
    {
        public AIChatWindow(AIStudioPackage package) : base(null)
        {
            Caption = "AI Chat";
            Content = new AIChatWindowControl(package);
        }

        protected override void Dispose(bool disposing)
        {
            // The control leaves the static configuration event, which would keep it alive.
            if (disposing)
            {
                (Content as IDisposable)?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
