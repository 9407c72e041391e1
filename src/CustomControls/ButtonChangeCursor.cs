/*
 * Exposes a Button's protected ProtectedCursor so outside code can set the pointer cursor shown
 * over it.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Dalvetra.CustomControls
{
    public class ButtonChangeCursor : Button
    {
        public void ChangeCursor(InputCursor cursor)
        {
            this.ProtectedCursor = cursor;
        }
    }
}
