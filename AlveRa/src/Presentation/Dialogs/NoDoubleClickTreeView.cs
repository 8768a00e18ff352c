/*
 * A TreeView that swallows the left-button double-click message and passes every other message to
 * the base class.
 */
using System;
using System.Windows.Forms;

namespace AlveRa.Presentation.Dialogs
{
    internal class NoDoubleClickTreeView : TreeView
    {

        protected override void WndProc(ref Message m)
        {

            //Suppress WM_LBUTTONDBLCLK
            if (m.Msg == 0x203)
            {
                m.Result = IntPtr.Zero;
            }
            else
                base.WndProc(ref m);

        }
    }
}
